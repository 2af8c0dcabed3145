// Stand-in for the BepInEx plug-in loader: the plug-in attribute, BaseUnityPlugin with its config and
// logger, in-memory config entries and a console log source; not the real loader.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Config and Logger come from the class's BepInPlugin attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(info == null ? GetType().Name : info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>
        /// Values live in memory; binding the same section and key again gives the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!entries.TryGetValue(id, out object entry))
            {
                entry = new ConfigEntry<T>(defaultValue);
                entries.Add(id, entry);
            }

            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(T defaultValue)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A set that changes the value raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    this.value = value;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level}: {SourceName}] {data}");
        }
    }
}
