// Stand-in for the Unity engine, which cannot run here: its object model (GameObject, Component,
// MonoBehaviour), the frame loop that sends Awake, Update, OnGUI and OnDestroy, time, key input,
// the clipboard and URL opening. Rendering is not rebuilt: IMGUI only records what it draws (Gui.cs).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;

        /// <summary>There are no scene loads here, so every object already survives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj) { EngineLoop.Destroy(obj); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            EngineLoop.Objects.Add(this);
        }

        public bool activeSelf => _active;
        public void SetActive(bool value) { _active = value; }
        internal List<Component> Components => _components;

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>A MonoBehaviour gets its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            if (c is MonoBehaviour b)
            {
                EngineLoop.Behaviours.Add(b);
                EngineLoop.Send(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components) if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>
    /// The engine's player loop: a frame advances time, sends Update and then OnGUI to every live
    /// behaviour of an active object, in the order they were added.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void Frame(float deltaTime, KeyCode pressed = KeyCode.None)
        {
            Time.Advance(deltaTime);
            Input.Pressed = pressed;
            foreach (var b in Behaviours.ToArray())
                if (Behaviours.Contains(b) && b.gameObject.activeSelf) Send(b, "Update");
            GUI.BeginFrame();
            foreach (var b in Behaviours.ToArray())
                if (Behaviours.Contains(b) && b.gameObject.activeSelf) Send(b, "OnGUI");
            GUI.EndFrame();
            Input.Pressed = KeyCode.None;
        }

        /// <summary>Destroys a GameObject with its components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject;
            var parts = go != null ? go.Components.ToArray() : new[] { (Component)obj };
            foreach (var c in parts)
            {
                if (c is MonoBehaviour b && Behaviours.Remove(b)) Send(b, "OnDestroy");
                c.gameObject.Components.Remove(c);
            }
            if (go != null) Objects.Remove(go);
        }

        /// <summary>Destroys every object, as quitting does.</summary>
        public static void DestroyAll()
        {
            foreach (var go in Objects.ToArray()) Destroy(go);
        }

        /// <summary>Calls a message method (public or private) by name; an exception is logged, not thrown.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Engine] " + message + " of " + t.Name + " threw: " + e.InnerException); }
                return;
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float deltaTime)
        {
            unscaledTimeAsDouble += deltaTime;
            frameCount++;
        }
    }

    public static class Input
    {
        internal static KeyCode Pressed;

        /// <summary>True only in the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == Pressed; }
    }

    public static class Application
    {
        public static void OpenURL(string url) { Console.WriteLine("[Application.OpenURL] " + url); }
    }

    public static class GUIUtility
    {
        private static string _copyBuffer = "";

        public static string systemCopyBuffer
        {
            get { return _copyBuffer; }
            set { _copyBuffer = value ?? ""; Console.WriteLine("[Clipboard] " + GUI.Escape(_copyBuffer)); }
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    }
}
