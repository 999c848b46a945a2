/*
 * Plain stand-in for the Unity engine, which can't be had here. This file covers Object (null rule,
 * Destroy, Instantiate with hierarchy copy and reference remapping), GameObject, Component,
 * Transform, Behaviour, MonoBehaviour with its lifecycle (Awake, Start, Update, LateUpdate,
 * OnDestroy, coroutines) stepped by MonoBehaviour.StepFrame, Time and the attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine;

public class Object
{
    static int nextId;
    [NonSerialized] string objectName = "";
    [NonSerialized] readonly int id = Interlocked.Increment(ref nextId);
    [NonSerialized] internal bool dead;

    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;
    static bool IsNull(Object o) => o is null || o.dead;
    /// <summary>A destroyed object equals null.</summary>
    public static bool operator ==(Object a, Object b) => a is null || b is null ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);
    public override bool Equals(object o) => (o is null || o is Object) && this == (Object)o;
    public override int GetHashCode() => id;

    /// <summary>
    /// Does nothing in this stub, which has no scene loading, while Unity keeps the target's root
    /// object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    /// <summary>Woken behaviours of type T that are active in the hierarchy.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        // Only woken MonoBehaviours are searched here, so other components such as Transform are
        // never returned, while Unity returns any loaded, active object of type T.
        lock (MonoBehaviour.live) return MonoBehaviour.live.Where(b => b.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }
    public static void DestroyImmediate(Object obj) => Destroy(obj);
    /// <summary>Immediate. A GameObject takes its children and components along and leaves its parent.</summary>
    public static void Destroy(Object obj)
    {
        // Unity delays Destroy to the end of the frame and refuses a Transform with a logged
        // error, while this stub destroys at once and skips a Transform without a word.
        if (IsNull(obj) || obj is Transform) return;
        if (obj is GameObject g) g.Kill();
        else if (obj is Component c) { c.gameObject.components.Remove(c); c.Kill(); }
        else obj.dead = true;
    }

    static Transform Source(Object o) => IsNull(o) ? throw new ArgumentException("The Object you want to instantiate is null.")
        : o is Component c ? c.transform : o is GameObject g ? g.transform
        : throw new NotSupportedException("This stand-in clones only GameObjects and Components.");
    public static T Instantiate<T>(T original) where T : Object =>
        Clone(original, null, false, Source(original).position, Source(original).rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, false, position, rotation);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var t = Source(original);
        return worldPositionStays ? Clone(original, parent, true, t.position, t.rotation) : Clone(original, parent, false, t.localPosition, t.localRotation);
    }

    static T Clone<T>(T original, Transform parent, bool stays, Vector3 position, Quaternion rotation) where T : Object
    {
        var src = Source(original).gameObject;
        var map = new Dictionary<Object, Object>();
        var root = CopyTree(src, map);
        foreach (var pair in map)
            if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, typeof(Component), map);
        root.name = src.name + "(Clone)";
        var rt = root.transform;
        rt.localPosition = position;
        rt.localRotation = rotation;
        if (stays) rt.localScale = src.transform.lossyScale;
        if (parent != null) rt.Reparent(parent, stays);
        if (root.activeInHierarchy) GameObject.Wake(root);
        return (T)map[original];
    }

    static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
    {
        var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, activeSelf = src.activeSelf };
        Transform s = src.transform, d = g.transform;
        map[src] = g;
        map[s] = d;
        d.localPosition = s.localPosition; d.localRotation = s.localRotation; d.localScale = s.localScale;
        foreach (var c in src.components.Skip(1))
        {
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.go = g;
            g.components.Add(n);
            map[c] = n;
        }
        foreach (var child in s.children) CopyTree(child.gameObject, map).transform.Attach(d);
        return g;
    }

    static readonly object Skip = new();
    /// <summary>
    /// Copies field values as Unity's serialization would for a clone: engine types keep all their
    /// state, user types their public and [SerializeField] fields; objects in the copy are remapped.
    /// </summary>
    static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
    {
        for (var t = from.GetType(); t != stop && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsNotSerialized && (t.Assembly == typeof(Object).Assembly || f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                {
                    var v = Copy(f.GetValue(from), map, 0);
                    if (v != Skip) f.SetValue(to, v);
                }
    }

    static object Copy(object v, Dictionary<Object, Object> map, int depth)
    {
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var t = v?.GetType();
        // A null field holding a serializable class stays null in the copy, while Unity's
        // serializer has no null for such fields and gives the clone a fresh instance.
        if (v == null || t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
        if (depth > 10) return Skip;
        if (v is IList a && (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
        {
            var r = t.IsArray ? Array.CreateInstance(t.GetElementType(), a.Count) : (IList)Activator.CreateInstance(t);
            for (int i = 0; i < a.Count; i++)
            {
                var e = Copy(a[i], map, depth + 1);
                if (e == Skip) e = null;
                if (t.IsArray) r[i] = e; else r.Add(e);
            }
            return r;
        }
        if (!t.IsValueType && (!t.IsSerializable || v is Delegate || v is IEnumerable || t.Namespace?.StartsWith("System") == true))
            return Skip;
        object n;
        try { n = Activator.CreateInstance(t, true); } catch (MissingMethodException) { n = RuntimeHelpers.GetUninitializedObject(t); }
        CopyFields(v, n, null, map);
        return n;
    }
}

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> components = new();
    public int layer;
    public string tag = "Untagged";
    public bool activeSelf { get; internal set; } = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        this.components.Add(new Transform { go = this });
        foreach (var t in components) AddComponent(t);
    }

    public Transform transform => (Transform)components[0];
    public GameObject gameObject => this;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Activation wakes pending components, but this stub never calls OnEnable or OnDisable, on
    /// activation, deactivation or destruction, as Unity does.
    /// </summary>
    public void SetActive(bool value)
    {
        bool before = activeInHierarchy;
        activeSelf = value;
        if (!before && activeInHierarchy) Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>
    /// Only Awake runs here, while Unity also calls OnEnable and adds the components named by a
    /// RequireComponent attribute.
    /// </summary>
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        components.Add(c);
        if (activeInHierarchy) { c.awoken = true; c.Wake(); }
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>Self first, then depth-first; inactive objects only with includeInactive.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        void Collect(GameObject g)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.components.OfType<T>());
            foreach (var c in g.transform.children.ToArray()) Collect(c.gameObject);
        }
        Collect(this);
        return list.ToArray();
    }

    /// <summary>Wakes the components not yet woken under root that are active in the hierarchy, by execution order then hierarchy order.</summary>
    internal static void Wake(GameObject root)
    {
        foreach (var c in root.GetComponentsInChildren<Component>().Where(c => !c.awoken)
                     .OrderBy(c => c.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0).ToList())
            if (!c.dead && !c.awoken && c.gameObject.activeInHierarchy) { c.awoken = true; c.Wake(); }
    }

    internal void Kill()
    {
        if (dead) return;
        foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
        for (int i = components.Count - 1; i >= 0; i--) components[i].Kill();
        transform.Attach(null);
        dead = true;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    [NonSerialized] internal bool awoken;
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go.name; set => go.name = value; }
    public string tag { get => go.tag; set => go.tag = value; }
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    internal virtual void Wake() { }
    internal virtual void Kill() => dead = true;
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain flag here, while setting it in Unity calls OnEnable or OnDisable.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class Transform : Component
{
    [NonSerialized] Transform parentTransform;
    [NonSerialized] internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public void SetParent(Transform parent) => SetParent(parent, true);
    /// <summary>worldPositionStays keeps the world position, rotation and scale; false keeps the local values.</summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        bool before = gameObject.activeInHierarchy;
        Reparent(parent, worldPositionStays);
        if (!before && gameObject.activeInHierarchy) GameObject.Wake(gameObject);
    }
    internal void Reparent(Transform parent, bool stays)
    {
        Vector3 p = position, s = lossyScale;
        Quaternion r = rotation;
        Attach(parent);
        if (!stays) return;
        position = p;
        rotation = r;
        var ps = parent == null ? Vector3.one : parent.lossyScale;
        localScale = new Vector3(ps.x != 0 ? s.x / ps.x : 0, ps.y != 0 ? s.y / ps.y : 0, ps.z != 0 ? s.z / ps.z : 0);
    }
    internal void Attach(Transform parent)
    {
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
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
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Matrix4x4 localToWorldMatrix =>
        parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>A direct child by name, or a path such as "a/b".</summary>
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }
    public bool IsChildOf(Transform other)
    {
        for (var t = this; t != null; t = t.parent) if (t == other) return true;
        return false;
    }
}

public sealed class Coroutine
{
    internal IEnumerator routine;
    internal int frame;
}

public class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> live = new();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    [NonSerialized] bool started;
    [NonSerialized] readonly List<Coroutine> routines = new();

    /// <summary>Calls a lifecycle method found by reflection; its exception is rethrown as is.</summary>
    object Call(string method)
    {
        MethodInfo m = null;
        lock (methods)
            if (!methods.TryGetValue((GetType(), method), out m))
            {
                for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(GetType(), method)] = m;
            }
        // Unity logs an exception from a lifecycle method and carries on, while this stub rethrows
        // it, so it leaves StepFrame, AddComponent or Instantiate and the rest of that frame or
        // wake-up is not run.
        try { return m?.Invoke(this, null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    internal override void Wake()
    {
        lock (live) live.Add(this);
        Call("Awake");
    }
    internal override void Kill()
    {
        bool woken;
        lock (live) woken = live.Remove(this);
        dead = true;
        if (woken) Call("OnDestroy");
    }

    /// <summary>Runs the routine to its first yield now, then one step per later frame.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // Unity refuses to start a coroutine on an inactive object and logs an error, while this
        // stub runs the first step whatever the object's state.
        var c = new Coroutine { routine = routine, frame = Time.frameCount };
        if (routine.MoveNext()) routines.Add(c);
        return c;
    }

    bool Running => !dead && gameObject.activeInHierarchy;
    bool Ticking => started && Running && enabled;

    /// <summary>Stand-in only: steps one frame (pending Starts, Updates, coroutines, LateUpdates, then Time.frameCount++).</summary>
    public static void StepFrame()
    {
        MonoBehaviour[] all;
        lock (live) all = live.ToArray();
        foreach (var b in all)
            if (!b.started && b.Running && b.enabled)
            {
                b.started = true;
                if (b.Call("Start") is IEnumerator e) b.StartCoroutine(e);
            }
        foreach (var b in all) if (b.Ticking) b.Call("Update");
        foreach (var b in all)
            foreach (var c in b.routines.ToArray())
                if (!b.Running || c.frame < Time.frameCount && b.routines.Contains(c) && !c.routine.MoveNext()) b.routines.Remove(c);
        foreach (var b in all) if (b.Ticking) b.Call("LateUpdate");
        Time.frameCount++;
    }
}

public static class Time
{
    public static int frameCount;
    /// <summary>
    /// Fixed at 0.02 seconds, while Unity reports how long the last frame took, and frameCount here
    /// moves only with StepFrame.
    /// </summary>
    public static float deltaTime => 0.02f;
}

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrderAttribute : Attribute
{
    public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    public int order { get; }
}
