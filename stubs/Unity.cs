// Stand-in for the Unity engine, its input system and Netcode: objects that can be found, components,
// game time, the keyboard and the network manager. The engine's own part is StandIn.Engine, which runs
// the frames. Written from what the plug-in calls; not Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    /// <summary>
    /// Every object is live from its creation until Destroy, and can be found until then.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();

        public string name;
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public static T FindObjectOfType<T>() where T : Object { return Live.OfType<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Live.OfType<T>().ToArray(); }
        /// <summary>
        /// The stand-in has no scenes to unload, so every object already survives.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static void Destroy(Object target) { Live.Remove(target); }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Creates the component and calls its Awake, as Unity does.
        /// </summary>
        public MonoBehaviour AddComponent(Type type)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(type, true);
            component.name = name;
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class MonoBehaviour : Object { }

    public class ScriptableObject : Object { }

    public static class Time
    {
        public static float time { get { return (float)StandIn.Engine.Now; } }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// The host's keyboard; there is always one.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl f10Key { get; } = new KeyControl();
        public KeyControl ctrlKey { get; } = new KeyControl();
        public KeyControl shiftKey { get; } = new KeyControl();
    }

    public class KeyControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        /// <summary>
        /// Host part: a key put down counts as pressed this frame until the frame ends.
        /// </summary>
        public void Set(bool down)
        {
            wasPressedThisFrame = down && !isPressed;
            isPressed = down;
        }

        internal void EndFrame() { wasPressedThisFrame = false; }
    }
}

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; internal set; }

        public NetworkManager() { Singleton = this; }
    }
}

namespace StandIn
{
    /// <summary>
    /// The engine's frame loop: a frame advances the game time and calls Update on every live MonoBehaviour,
    /// private ones too.
    /// </summary>
    public static class Engine
    {
        internal static double Now;

        public static void Frame(float seconds)
        {
            Now += seconds;
            foreach (var behaviour in UnityEngine.Object.Live.OfType<MonoBehaviour>().ToList())
                if (UnityEngine.Object.Live.Contains(behaviour))
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            var kb = UnityEngine.InputSystem.Keyboard.current;
            kb.f10Key.EndFrame();
            kb.ctrlKey.EndFrame();
            kb.shiftKey.EndFrame();
        }
    }
}
