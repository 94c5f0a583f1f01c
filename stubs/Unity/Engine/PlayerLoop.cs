// Stand-in for the Unity engine: the frame loop. PlayerLoop.Frame is a stand-in-only entry for the host program.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only (no such type in Unity): the host program calls <see cref="Frame"/> to run one engine frame.
    /// It advances <see cref="Time"/>, updates input edges, then sends Start (once),
    /// Update, LateUpdate and OnGUI to every enabled MonoBehaviour on an active GameObject, and finishes delayed destroys.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<(Object target, float at)> s_PendingDestroys = new List<(Object, float)>();

        internal static void ScheduleDestroy(Object obj, float at)
        {
            s_PendingDestroys.Add((obj, at));
        }

        /// <summary>Stand-in only: runs one frame of <paramref name="deltaTime"/> seconds (unscaled).</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            InputSystem.ButtonControl.BeginFrame();

            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour b in live)
            {
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    Lifecycle.Send(b, "Start");
                }
            }
            Send(live, "Update");
            Send(live, "LateUpdate");
            GUI.BeginOnGUI();
            Send(live, "OnGUI");
            GUI.EndOnGUI();

            for (int i = s_PendingDestroys.Count - 1; i >= 0; i--)
            {
                if (s_PendingDestroys[i].at <= Time.time)
                {
                    Object target = s_PendingDestroys[i].target;
                    s_PendingDestroys.RemoveAt(i);
                    Object.DestroyNow(target);
                }
            }
        }

        private static void Send(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour b in live)
            {
                if (b.m_Started && b.isActiveAndEnabled)
                {
                    Lifecycle.Send(b, message);
                }
            }
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.Snapshot())
            {
                if (o is MonoBehaviour b && b.isActiveAndEnabled)
                {
                    list.Add(b);
                }
            }
            return list;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum LogType
    {
        Error = 0,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        private static void Write(LogType type, string text)
        {
            Console.Out.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Application.Raise(text, type == LogType.Exception ? Environment.StackTrace : "", type);
        }
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
    }
}
