// Stand-in for the Unity engine the game runs on: plain objects with only the members the bridge,
// the Portal Peek stand-in and the example use. There is no scene, frame loop or renderer; the
// game's part calls a component's Update itself, and AddComponent calls Awake as the engine does.
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Unity's objects also count as false once destroyed; nothing is destroyed here.
        public static implicit operator bool(Object obj)
        {
            return obj is not null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            awake?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        // Seconds since start.
        public static float time
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }
}
