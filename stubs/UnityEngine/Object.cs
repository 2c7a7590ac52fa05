// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour) with a host loop in EngineHost. It is not Unity: it keeps
// only the members the plug-in and the other stand-ins call, with the rules they rely on (Awake on
// AddComponent, deferred Destroy, fake null, Instantiate that remaps references inside the copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RoR2")]

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;
        internal bool destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        public static void Destroy(Object obj) => Scene.Destroy(obj);

        public static T[] FindObjectsOfType<T>() where T : Object => Scene.FindObjectsOfType<T>();

        /// <summary>The stand-in has one scene and never unloads it, so there is nothing to keep.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => Scene.Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Scene.Instantiate(original, parent);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also sends Awake and OnEnable to
        /// the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            Scene.objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes, and no Awake, OnEnable or OnDisable is sent. Components added
        /// while the object was inactive never get Awake, so EngineHost.Step, which needs Awake
        /// first, never starts or updates them. Unity sends Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.go = this;
            components.Add(component);
            if (activeInHierarchy)
                Scene.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t && c)
                    return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
                if (c is T t && c)
                    list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>The object itself first, then its children depth first in hierarchy order.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf)
                return;
            foreach (var c in go.components)
                if (c is T t && c)
                    list.Add(t);
            foreach (var child in go.transform.children)
                Collect(child.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        internal override string GetName() => go.name;
        internal override void SetName(string value) => go.name = value;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Vector3 lossyScale
        {
            get
            {
                var p = parent == null ? Vector3.one : parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        internal Vector3 TransformPoint(Vector3 point)
        {
            var s = lossyScale;
            return position + rotation * new Vector3(point.x * s.x, point.y * s.y, point.z * s.z);
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            var s = lossyScale;
            var d = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(s.x != 0f ? d.x / s.x : 0f, s.y != 0f ? d.y / s.y : 0f, s.z != 0f ? d.z / s.z : 0f);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // With worldPositionStays only position and rotation are kept and localScale is left
            // as it was, whereas Unity also adjusts it so the world scale stays about the same.
            var world = position;
            var worldRotation = rotation;
            if (this.parent != null)
                this.parent.children.Remove(this);
            this.parent = parent;
            if (parent != null)
                parent.children.Add(this);
            if (worldPositionStays)
                SetPositionAndRotation(world, worldRotation);
        }

        /// <summary>As in Unity: a direct child by name, or a '/' separated path of direct children.</summary>
        public Transform Find(string name)
        {
            var current = this;
            foreach (var part in name.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children)
                    if (child && child.name == part)
                    {
                        next = child;
                        break;
                    }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == parent)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// The host's side of the engine: it steps frames and closes the application. The example
    /// program and the tests play this part.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>One frame: Start where due, FixedUpdate, Update, then the deferred destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Each Step sends FixedUpdate exactly once whatever deltaTime is, while Unity runs it
            // on its fixed timestep, zero or more times per frame; LateUpdate is never sent here.
            foreach (var message in new[] { "Start", "FixedUpdate", "Update" })
            {
                foreach (var go in Scene.objects.ToArray())
                {
                    if (!go || !go.activeInHierarchy)
                        continue;
                    foreach (var c in go.components.ToArray())
                    {
                        if (!(c is Behaviour b) || !b || !b.enabled || !Scene.awoken.Contains(c))
                            continue;
                        if (message == "Start" ? Scene.started.Add(c) : Scene.started.Contains(c))
                            Scene.Send(c, message);
                    }
                }
            }
            EndFrame();
        }

        /// <summary>Carries out the Destroy calls made during this frame.</summary>
        public static void EndFrame()
        {
            while (Scene.pending.Count > 0)
            {
                var batch = Scene.pending.ToArray();
                Scene.pending.Clear();
                foreach (var o in batch)
                    Scene.DestroyNow(o);
            }
        }

        /// <summary>Closing the application destroys every object in the scene.</summary>
        public static void Quit()
        {
            // No OnApplicationQuit is sent before the objects are destroyed, unlike Unity.
            EndFrame();
            foreach (var go in Scene.objects.ToArray())
                if (go && go.transform.parent == null)
                    Scene.DestroyNow(go);
            Scene.pending.Clear();
        }
    }

    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly HashSet<Component> awoken = new HashSet<Component>();
        internal static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            if (message == "Awake")
                awoken.Add(target);
            if (!Messages.TryGetValue((target.GetType(), message), out var method))
            {
                for (var t = target.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(target.GetType(), message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one message is logged and the frame goes on.
                Console.Error.WriteLine("Exception in " + target.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        internal static void Destroy(Object obj)
        {
            if (obj)
                pending.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray())
                    DestroyNow(c);
                if (go.transform.parent != null)
                    go.transform.parent.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                // OnDisable is not sent before OnDestroy here, unlike Unity for an enabled
                // Behaviour on an active object.
                if (awoken.Remove(c))
                    Send(c, "OnDestroy");
                started.Remove(c);
                c.go.components.Remove(c);
            }
            obj.destroyed = true;
        }

        internal static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in objects)
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t && c)
                            list.Add(t);
            return list.ToArray();
        }

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null)
                throw new NotSupportedException("The stand-in only instantiates game objects and components.");
            var map = new Dictionary<Object, Object>();
            var copies = new List<GameObject>();
            var root = Copy(source, parent, map, copies);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, map);
            if (root.activeInHierarchy)
                foreach (var go in copies)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour)
                            Send(c, "Awake");
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map, List<GameObject> copies)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            copies.Add(copy);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || !c)
                    continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.go = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.children)
                Copy(child.gameObject, copy.transform, map, copies);
            return copy;
        }

        /// <summary>
        /// Copies what Unity serializes: public fields and fields marked [SerializeField]. Other
        /// fields start fresh, as they do in Unity.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value == null)
                return null;
            if (value is Object o)
                return map.TryGetValue(o, out var copy) ? copy : o;
            var type = value.GetType();
            if (value is Array array)
            {
                var result = Array.CreateInstance(type.GetElementType(), array.Length);
                for (var i = 0; i < array.Length; i++)
                    result.SetValue(Remap(array.GetValue(i), map), i);
                return result;
            }
            if (value is IList list && type.IsGenericType)
            {
                var result = (IList)Activator.CreateInstance(type);
                foreach (var item in list)
                    result.Add(Remap(item, map));
                return result;
            }
            // Other core library types, such as a Dictionary, come back as the same reference, so
            // original and copy share them; Unity does not serialize dictionaries and leaves such
            // a field as the copy's own initializer set it.
            if (type.IsPrimitive || type.IsEnum || type.Assembly == typeof(object).Assembly)
                return value;
            if (type.IsValueType || type.IsSerializable)
            {
                var result = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(result, Remap(f.GetValue(value), map));
                return result;
            }
            return value;
        }
    }
}
