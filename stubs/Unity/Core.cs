// Stand-in for the Unity engine's value types and services (Time, Mathf, Vector2, Color, Texture2D, Sprite,
// Font, Application, Resources, scenes): plain versions that let the plug-in's code run; not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;

        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sign(float value) => value >= 0f ? 1f : -1f;

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => Mathf.Sqrt((x * x) + (y * y));

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        /// <summary>
        /// Drops trailing zeros, giving (1, 2) where Unity prints fixed decimals such as (1.00,
        /// 2.00).
        /// </summary>
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    /// <summary>
    /// Keeps the Euler angles it was made from.
    /// </summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;

        public static Quaternion identity => new Quaternion();

        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion { x = x, y = y, z = z };
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color color && Equals(color);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>
        /// Compares the channels exactly. Unity's Color == also counts two colours as equal when
        /// they differ by less than a small epsilon.
        /// </summary>
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        /// <summary>
        /// Prints RGBA(1, 0, 0, 1) where Unity prints RGBA(1.000, 0.000, 0.000, 1.000).
        /// </summary>
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        internal static byte ToByte(float channel) => (byte)Math.Round(Mathf.Clamp(channel, 0f, 1f) * 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    /// <summary>
    /// Keeps its pixels in memory, rows from the bottom up.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++)
                    {
                        white.pixels[i] = new Color32(255, 255, 255, 255);
                    }
                }

                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[(y * width) + x] = color;
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        /// <summary>
        /// Does nothing here, unlike Unity's Apply, which uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // Ignores every argument and returns an empty sprite, unlike Unity, which makes a
            // sprite showing that part of the texture.
            return new Sprite();
        }
    }

    /// <summary>
    /// A font made from an installed OS font; the stand-in holds only its name.
    /// </summary>
    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname };
        }
    }

    public static class Application
    {
        /// <summary>
        /// Prints the URL on standard output; nothing is opened.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("Open URL: " + url);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object obj in Object.Live)
            {
                if (obj is T match)
                {
                    result.Add(match);
                }
            }

            return result.ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Every live object of the stand-in host lives in one loaded scene.
    /// </summary>
    public struct Scene
    {
        private readonly bool loaded;

        internal Scene(bool loaded)
        {
            this.loaded = loaded;
        }

        public bool isLoaded => loaded;

        public bool IsValid() => loaded;
    }
}
