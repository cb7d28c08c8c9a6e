// Stand-in for the Unity engine (UnityEngine, Unity.Collections): objects, components, coroutines and time, as the plugin uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object obj)
        {
            return !(obj is null) && !obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = a;
            bool bAlive = b;
            return aAlive || bAlive ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// In this stub the object is marked destroyed at once, whereas Unity destroys it at the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components)
                    component.destroyed = true;
            }
            obj.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.all.SelectMany(x => x.components).OfType<T>().Where(x => x).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        /// <summary>Adds the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { name = name };
            component.gameObject = this;
            components.Add(component);
            // In this stub only Awake is called; Unity also calls OnEnable, and Start before the
            // first Update, which this stub never calls.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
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
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        /// <summary>Runs the routine to its first yield at once; StepFrame runs the rest.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // In this stub the routine is not tied to this behaviour, so it keeps running after
            // its object is destroyed, unlike Unity.
            if (routine.MoveNext())
                running.Add(routine);
        }

        /// <summary>Host side: one frame passes, time moves on and each waiting coroutine takes a step.</summary>
        public static void StepFrame(float deltaTime = 0.1f)
        {
            Time.time += deltaTime;
            foreach (IEnumerator routine in running.ToList())
            {
                if (routine.Current is WaitForSeconds wait && Time.time < wait.until)
                    continue;
                if (!routine.MoveNext())
                    running.Remove(routine);
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class WaitForSeconds
    {
        internal readonly float until;

        public WaitForSeconds(float seconds)
        {
            // In this stub the wait counts from when the object is constructed; Unity counts it
            // from when the coroutine yields it.
            until = Time.time + seconds;
        }
    }

    public class WaitForSecondsRealtime : WaitForSeconds
    {
        /// <summary>
        /// In this stub the wait counts game time, whereas Unity's realtime wait uses unscaled real
        /// time.
        /// </summary>
        public WaitForSecondsRealtime(float seconds)
            : base(seconds)
        {
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Pow(float f, float p)
        {
            return (float)Math.Pow(f, p);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>A whole number from minInclusive up to but not including maxExclusive.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return minInclusive < maxExclusive ? random.Next(minInclusive, maxExclusive) : minInclusive;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = ".";
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}
