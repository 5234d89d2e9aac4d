// Stand-in for the Unity engine: objects, components, coroutines, real time and the frame loop
// that the example runs. Not the engine: only what the mod and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Component> Live = new List<Component>();

        public string name;
        public HideFlags hideFlags;

        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) Live.RemoveAll(c => c.gameObject == go);
            else if (obj is Component c) Live.Remove(c);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        /// <summary>Creates the component and runs its Awake at once; its Start runs on the next frame.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            Live.Add(c);
            Loop.Call(c, "Awake");
            Loop.PendingStarts.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs to the first yield now, like the engine, then on the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Routine = routine };
            Loop.Coroutines.Add(co);
            Loop.Step(co);
            return co;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal float Until;
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>The engine's frame loop, as the example drives it: pending Starts, then coroutines
    /// whose wait is over, then network messages that arrived.</summary>
    public static class Loop
    {
        internal static readonly List<Component> PendingStarts = new List<Component>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void RunFrame()
        {
            var starts = PendingStarts.ToList();
            PendingStarts.Clear();
            foreach (var c in starts)
                if (Call(c, "Start") is IEnumerator routine) ((MonoBehaviour)c).StartCoroutine(routine);
            foreach (var co in Coroutines.ToList())
                if (Time.realtimeSinceStartup >= co.Until) Step(co);
            LethalNetworkAPI.Link.Deliver();
        }

        internal static void Step(Coroutine co)
        {
            if (!co.Routine.MoveNext()) { Coroutines.Remove(co); return; }
            co.Until = co.Routine.Current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.waitTime : 0f;
        }

        internal static object Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m.Invoke(target, null);
            }
            return null;
        }
    }
}
