/*
 * Stand-in for the Unity engine's object model: objects, components with their Awake, OnEnable, Start
 * and OnDisable calls, transforms and the few value types the plugin uses. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    public string name { get; set; }

    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => this == other as Object;
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Copies the original's object with its components, field by field, and its children under
    /// parent, keeping the active state.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original is GameObject gameObject)
            return (T)(Object)gameObject.Copy(parent);
        Component component = (Component)(Object)original;
        GameObject copy = component.gameObject.Copy(parent);
        return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
    }

    /// <summary>
    /// This stub destroys only GameObjects, and at once; Unity also destroys components and other
    /// objects, and it defers the destruction to the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is not GameObject gameObject || !gameObject)
            return;
        if (gameObject.activeInHierarchy)
            gameObject.Propagate(false);
        gameObject.transform.SetParent(null);
        gameObject.Kill();
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    /// <summary>
    /// The transform is a RectTransform when components names that type, as for UI objects.
    /// </summary>
    public GameObject(string name, params Type[] components)
        : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
    {
    }

    private GameObject(string name, Transform transform)
    {
        this.name = name;
        this.transform = transform;
        Attach(transform);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// The active ones, in hierarchy order.
    /// </summary>
    public T[] GetComponentsInChildren<T>() => activeInHierarchy
        ? components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray()
        : new T[0];

    public void SetActive(bool value)
    {
        bool before = activeInHierarchy;
        activeSelf = value;
        if (activeInHierarchy != before)
            Propagate(!before);
    }

    private Component Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        if (activeInHierarchy && component is Behaviour behaviour)
            behaviour.Activate();
        return component;
    }

    internal void Propagate(bool active)
    {
        foreach (Behaviour behaviour in components.OfType<Behaviour>().ToArray())
            if (active)
                behaviour.Activate();
            else
                behaviour.Deactivate();
        foreach (Transform child in transform.children.ToArray())
            if (child.gameObject.activeSelf)
                child.gameObject.Propagate(active);
    }

    internal T Find<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy)
            return default;
        T own = GetComponent<T>();
        if (own is not null)
            return own;
        return transform.children.Select(child => child.gameObject.Find<T>(includeInactive)).FirstOrDefault(found => found is not null);
    }

    internal GameObject Copy(Transform parent)
    {
        GameObject copy = new(name, (Transform)transform.Copy()) { activeSelf = false };
        // MemberwiseClone copies reference fields as they are, so a field pointing into the
        // original hierarchy still points there, whereas Unity's Instantiate remaps such
        // references to the copies.
        foreach (Component component in components.Skip(1))
            copy.Attach(component.Copy());
        copy.transform.SetParent(parent);
        foreach (Transform child in transform.children)
            child.gameObject.Copy(copy.transform);
        copy.SetActive(activeSelf);
        return copy;
    }

    internal void Kill()
    {
        destroyed = true;
        foreach (Component component in components)
            component.destroyed = true;
        foreach (Transform child in transform.children)
            child.gameObject.Kill();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.Find<T>(includeInactive);

    internal virtual Component Copy() => (Component)MemberwiseClone();
}

public class Behaviour : Component
{
    private bool awoken;
    private bool started;
    private bool enabledNow;

    public bool isActiveAndEnabled => enabledNow;

    internal void Activate()
    {
        if (!awoken)
        {
            awoken = true;
            Call("Awake");
        }
        if (enabledNow || !gameObject.activeInHierarchy)
            return;
        enabledNow = true;
        Call("OnEnable");
        if (started)
            return;
        started = true;
        // In this stub, Start runs right after the first OnEnable, while Unity defers it until
        // just before the object's first Update.
        Call("Start");
    }

    internal void Deactivate()
    {
        if (!enabledNow)
            return;
        enabledNow = false;
        Call("OnDisable");
    }

    internal override Component Copy()
    {
        Behaviour copy = (Behaviour)base.Copy();
        copy.awoken = copy.started = copy.enabledNow = false;
        return copy;
    }

    private void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    internal List<Transform> children = new();

    public Transform parent { get; private set; }

    internal virtual Vector3 WorldPosition => parent is null ? default : parent.WorldPosition;

    public void SetParent(Transform parent)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }

    public int GetSiblingIndex() => parent.children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        parent.children.Remove(this);
        parent.children.Insert(index, this);
    }

    /// <summary>
    /// This stub applies only the summed anchored offsets, while Unity's InverseTransformPoint also
    /// undoes rotation and scale.
    /// </summary>
    public Vector3 InverseTransformPoint(Vector3 position) => position - WorldPosition;

    internal override Component Copy()
    {
        Transform copy = (Transform)base.Copy();
        copy.children = new();
        copy.parent = null;
        return copy;
    }
}

/// <summary>
/// Its world position is the parent's plus anchoredPosition; the rect follows sizeDelta and pivot.
/// </summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchoredPosition;
    public Vector2 sizeDelta;
    public Vector2 anchorMin = new(.5f, .5f);
    public Vector2 anchorMax = new(.5f, .5f);
    public Vector2 pivot = new(.5f, .5f);

    public enum Axis { Horizontal, Vertical }

    /// <summary>
    /// The rect comes from sizeDelta alone, and WorldPosition ignores anchors, unlike Unity, where
    /// anchors that are spread apart add to the size and anchors move the position.
    /// </summary>
    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

    internal override Vector3 WorldPosition => base.WorldPosition + (Vector3)anchoredPosition;

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        if (axis == Axis.Horizontal)
            sizeDelta.x = size;
        else
            sizeDelta.y = size;
    }

    /// <summary>
    /// Bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    public void GetWorldCorners(Vector3[] corners)
    {
        Rect area = rect;
        Vector3 origin = WorldPosition;
        corners[0] = origin + new Vector3(area.x, area.y, 0);
        corners[1] = origin + new Vector3(area.x, area.y + area.height, 0);
        corners[2] = origin + new Vector3(area.x + area.width, area.y + area.height, 0);
        corners[3] = origin + new Vector3(area.x + area.width, area.y, 0);
    }
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public override string ToString() => $"({x}, {y})";
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public Vector2 size => new(width, height);
    public Vector2 center => new(x + width / 2, y + height / 2);
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
}
