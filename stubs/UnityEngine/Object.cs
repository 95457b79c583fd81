// Stand-in for the Unity engine's object model (Object, GameObject, components), written from the
// mod's calls. EngineHost is the host side: it runs the frames the engine would run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_Destroyed;

        public string name { get; set; }

        // Like Unity, a destroyed object counts as false and equals null.
        public static implicit operator bool(Object o) => !(o is null) && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (o is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components)
                {
                    EngineHost.Call(component, "OnDisable");
                    component.m_Destroyed = true;
                }
                EngineHost.Live.Remove(gameObject);
            }
            o.m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o)
        {
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject()
        {
            EngineHost.Live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            EngineHost.Call(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Host side: the live objects and one frame of the engine.</summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();

        public static void Reset()
        {
            Live.Clear();
            Camera.main = new Camera();
        }

        /// <summary>Sets Time.deltaTime, calls Update on every live component, then repaints.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (Component component in Live.SelectMany(o => o.Components).ToList())
                Call(component, "Update");
            Repaint();
            Input.Hold();
        }

        /// <summary>Calls OnGUI on every live component, drawing the "overlay" screen; Unity may do so more than once a frame.</summary>
        public static string Repaint()
        {
            GUILayout.BeginScreen("overlay");
            foreach (Component component in Live.SelectMany(o => o.Components).ToList())
                Call(component, "OnGUI");
            GUILayout.EndScreen();
            return GUILayout.Screens["overlay"];
        }

        /// <summary>Calls a message method by name, private ones too; like Unity, an exception is logged and the frame goes on.</summary>
        internal static void Call(Component component, string message)
        {
            if (!component)
                return;
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Unity] " + e.InnerException);
            }
        }
    }
}
