// Stand-in for the Unity engine in its IL2CPP form, with only the members that the mods call.
// It draws nothing: it keeps the objects and their state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    /// <summary>
    /// Every object not yet destroyed, in the order made.
    /// </summary>
    internal static readonly List<Object> Loaded = new List<Object>();
    private static nint _lastPointer;
    private readonly nint _pointer = ++_lastPointer;

    public Object()
    {
        Loaded.Add(this);
    }

    public string name { get; set; }

    public bool WasCollected { get; private set; }

    /// <summary>
    /// As in IL2CPP, a destroyed object's native pointer can no longer be read.
    /// </summary>
    public nint Pointer => WasCollected ? throw new InvalidOperationException("Object was garbage collected") : _pointer;

    public static void Destroy(Object obj)
    {
        obj.WasCollected = true;
        Loaded.Remove(obj);
        if (obj is GameObject gameObject)
        {
            gameObject.DestroyParts();
        }
    }

    /// <summary>
    /// Components count only while their object is active in the hierarchy.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        return Loaded.OfType<T>().Where(found => found is not Component component || component.gameObject.activeInHierarchy).ToArray();
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
}

public enum FindObjectsSortMode
{
    None,
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded.OfType<T>().ToArray();
}

public static class Time
{
    /// <summary>
    /// Advanced by the host each frame.
    /// </summary>
    public static float unscaledTime { get; set; }
}

public class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
    }

    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
    }

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        if (component is Transform replacement)
        {
            // A RectTransform takes the place of the plain Transform.
            _components.Remove(transform);
            transform = replacement;
        }
        _components.Add(component);
        return component;
    }

    public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// As in Unity, a destroyed object leaves its parent and takes its components and children.
    /// </summary>
    internal void DestroyParts()
    {
        transform.SetParent(null, false);
        foreach (Transform child in transform.Children.ToList())
        {
            Destroy(child.gameObject);
        }
        foreach (Component component in _components)
        {
            Destroy(component);
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T GetComponentInParent<T>() where T : Component
    {
        for (Transform at = transform; at != null; at = at.parent)
        {
            T found = at.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class Transform : Component
{
    private readonly List<Transform> _children = new List<Transform>();

    internal IEnumerable<Transform> Children => _children;

    public Transform parent { get; private set; }
    public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

    public Vector3 lossyScale
    {
        get
        {
            Vector3 above = parent == null ? new Vector3(1f, 1f, 1f) : parent.lossyScale;
            return new Vector3(above.x * localScale.x, above.y * localScale.y, above.z * localScale.z);
        }
    }

    /// <summary>
    /// Keeps the local values, as the mods ask with worldPositionStays false.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
    }

    /// <summary>
    /// A child by an a/b/c path of names, inactive ones included.
    /// </summary>
    public Transform Find(string path)
    {
        Transform found = this;
        foreach (string step in path.Split('/'))
        {
            found = found._children.Find(child => child.gameObject.name == step);
            if (found == null)
            {
                return null;
            }
        }
        return found;
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchoredPosition { get; set; }
}

public class Canvas : Behaviour
{
    /// <summary>
    /// The topmost canvas above this one, or this one.
    /// </summary>
    public Canvas rootCanvas
    {
        get
        {
            Canvas root = this;
            for (Transform at = transform.parent; at != null; at = at.parent)
            {
                root = at.GetComponent<Canvas>() ?? root;
            }
            return root;
        }
    }
}

public class Sprite : Object
{
    public Rect rect { get; set; }
}

public record struct Rect(float width, float height);

public record struct Vector2(float x, float y)
{
    public static Vector2 operator /(Vector2 vector, float by) => new Vector2(vector.x / by, vector.y / by);
}

public record struct Vector3(float x, float y, float z);

public static class Mathf
{
    public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
}
