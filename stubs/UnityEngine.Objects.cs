// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, MonoBehaviour,
// Time, Debug, AssetBundle): plain C# that lets the plug-in run outside the game. Not the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns; converts to false when null or destroyed.</summary>
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>
        /// Immediate, where the engine waits for the end of the frame: a GameObject leaves the scene
        /// with its children, a component leaves its GameObject, and each MonoBehaviour gets OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (Transform t in gameObject.GetComponentsInChildren<Transform>(true))
                {
                    GameObject.scene.Remove(t.gameObject);
                    // A copy of the list, since an OnDestroy may remove components; each is told once.
                    foreach (Component component in t.gameObject.components.ToArray())
                        if (component) Discard(component);
                    t.gameObject.destroyed = true;
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Discard(component);
            }
            else
                obj.destroyed = true;
        }

        private static void Discard(Component component)
        {
            if (component is MonoBehaviour)
                Send(component, "OnDestroy");
            component.destroyed = true;
        }

        /// <summary>Calls a message method such as Awake, declared on the type or a base class, as the engine does.</summary>
        internal static void Send(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }

        /// <summary>
        /// A deep copy in the scene: children keep their local placement, components are copied field
        /// by field and their references into the original are pointed at the copy; meshes and
        /// materials stay shared.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(null, map);
            copy.name = original.name + "(Clone)";
            foreach (Object component in map.Values)
                if (component is Component && !(component is Transform))
                    component.Rebind(map);
            return copy;
        }

        internal Object Clone() => (Object)MemberwiseClone();

        private void Rebind(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    // Arrays are copied too, so blend shape weights and material slots stay per copy.
                    if (value is Array array)
                    {
                        array = (Array)array.Clone();
                        for (int i = 0; i < array.Length; i++)
                            if (array.GetValue(i) is Object item && map.TryGetValue(item, out Object mapped))
                                array.SetValue(mapped, i);
                        field.SetValue(this, array);
                    }
                    else if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                        field.SetValue(this, mapped);
                }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject; what Physics searches.</summary>
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            scene.Add(this);
        }

        public int layer { get; set; }
        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Itself first, then its children depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(components.OfType<T>());
            foreach (Transform child in transform.children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in components.Skip(1))
            {
                var clone = (Component)component.Clone();
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>World placement comes from the parent chain; scale is stored but not applied.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays)
                return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 position
        {
            get => parent ? parent.position + parent.rotation * localPosition : localPosition;
            set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        /// <summary>True for itself too.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t; t = t.parent)
                if (ReferenceEquals(t, ancestor))
                    return true;
            return false;
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public static class Time
    {
        /// <summary>Set by the host before each frame.</summary>
        public static float deltaTime { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public sealed class AssetBundle : Object
    {
        private string[] paths;

        /// <summary>Null without a file. A stand-in bundle is the list of asset paths it holds, one a line.</summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path)
            ? new AssetBundle { name = Path.GetFileName(path), paths = File.ReadAllLines(path).Select(l => l.Trim()).ToArray() }
            : null;

        /// <summary>A new empty GameObject named after the listed file; null for a path the bundle lacks.</summary>
        public T LoadAsset<T>(string name) where T : Object =>
            paths.Contains(name) ? new GameObject(Path.GetFileNameWithoutExtension(name)) as T : null;
    }
}
