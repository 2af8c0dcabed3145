// Stand-in-only frame driver for the stand-in Unity host: it plays the engine's player loop (time, Update
// calls, main-thread continuations) and resets the scene; the real engine has no such class.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine;

public static class EngineLoop
{
    private static MainThreadContext context = new MainThreadContext();

    /// <summary>
    /// Advances Time.unscaledTime, calls Update on every live MonoBehaviour that is enabled and active
    /// in the hierarchy, then runs the async continuations posted to the main thread.
    /// </summary>
    public static void Step(float seconds)
    {
        SynchronizationContext.SetSynchronizationContext(context);
        Time.unscaledTime += seconds;
        foreach (Object obj in Object.Live.ToArray())
        {
            if (obj is MonoBehaviour behaviour && behaviour.IsAlive && behaviour.enabled &&
                behaviour.gameObject.activeInHierarchy)
            {
                behaviour.RunMessage("Update");
            }
        }

        context.RunPending();
    }

    /// <summary>
    /// Runs frames of frameSeconds each until seconds of game time have passed, sleeping the real time
    /// that each frame stands for when realTime is set.
    /// </summary>
    public static void Run(float seconds, float frameSeconds = 0.05f, bool realTime = false)
    {
        for (float elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += frameSeconds)
        {
            if (realTime)
            {
                Thread.Sleep(TimeSpan.FromSeconds(frameSeconds));
            }

            Step(frameSeconds);
        }
    }

    /// <summary>
    /// Destroys every live object and abandons the continuations of the old frames, as a quit does; time
    /// keeps running forward.
    /// </summary>
    public static void Reset()
    {
        foreach (Object obj in Object.Live.ToArray())
        {
            if (obj is GameObject gameObject && gameObject.IsAlive && gameObject.transform.parent == null)
            {
                Object.Destroy(gameObject);
            }
        }

        foreach (Object obj in Object.Live.ToArray())
        {
            Object.Destroy(obj);
        }

        context = new MainThreadContext();
    }

    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback Callback, object State)> pending =
            new Queue<(SendOrPostCallback Callback, object State)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (pending)
            {
                pending.Enqueue((d, state));
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public void RunPending()
        {
            (SendOrPostCallback Callback, object State)[] batch;
            lock (pending)
            {
                batch = pending.ToArray();
                pending.Clear();
            }

            foreach ((SendOrPostCallback callback, object state) in batch)
            {
                callback(state);
            }
        }

    }
}
