// Stand-in for the parts of Unity (UnityEngine) that PiggyBank, the example and the tests call; the engine can't be
// had here. Objects live in memory; the host drives Awake, Start and Update through SendMessage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public HideFlags hideFlags;
    public virtual string name { get; set; }

    // As in Unity, a destroyed object compares equal to null.
    private static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var copy = Instantiate(original);
        if (copy is GameObject go)
            (go.transform.localPosition, go.transform.localRotation) = (position, rotation);
        return copy;
    }

    public static void DestroyImmediate(Object obj)
    {
        obj.destroyed = true;
        if (obj is Component component)
            component.gameObject.components.Remove(component);
        if (obj is not GameObject go)
            return;
        go.transform.SetParent(null, false);
        foreach (var c in go.GetComponentsInChildren<Component>(true))
            c.destroyed = c.gameObject.destroyed = true;
    }

    public static void DontDestroyOnLoad(Object target) { }    // no scene is ever unloaded here

    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.all.Where(go => go != null && go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();

    private static Object Copy(Object original, Transform parent)
    {
        Object copy;
        if (original is GameObject go)
            copy = CopyTree(go, parent);
        else
            CopyFields(original, copy = (Object)Activator.CreateInstance(original.GetType()));
        copy.name = original.name + "(Clone)";
        return copy;
    }

    private static GameObject CopyTree(GameObject original, Transform parent)
    {
        var go = new GameObject(original.name) { layer = original.layer };
        go.SetActive(original.activeSelf);
        var (from, to) = (original.transform, go.transform);
        to.SetParent(parent, false);
        (to.localPosition, to.localRotation, to.localScale) = (from.localPosition, from.localRotation, from.localScale);
        foreach (var c in original.components.Skip(1))
            CopyFields(c, go.AddComponent(c.GetType()));
        foreach (var child in from.children)
            CopyTree(child.gameObject, to);
        return go;
    }

    // Fields are copied as Unity serialises them: [Serializable] plain classes by value, Unity objects shared.
    private static void CopyFields(object from, object to)
    {
        // Every instance field is copied, private ones included. A reference that is neither a
        // Unity object nor a [Serializable] class with a parameterless constructor is shared with
        // the original. Unity's Instantiate copies only serialised fields and leaves the rest at
        // their defaults.
        for (var t = from.GetType(); t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = f.GetValue(from);
                var type = value?.GetType();
                if (value is not Object && type != null && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null)
                    CopyFields(value, value = Activator.CreateInstance(type));
                f.SetValue(to, value);
            }
    }
}

public enum HideFlags { None, HideAndDontSave = 61 }

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    public int layer;

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
        all.Add(this);
    }

    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => activeSelf = value;

    public Component AddComponent(Type type)
    {
        // No Awake or OnEnable runs on the new component here. Unity calls Awake at once when the
        // object is active; here the host sends Awake itself.
        var c = (Component)Activator.CreateInstance(type);
        c.gameObject = this;
        components.Add(c);
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    /// <summary>Components of this object, then of its children, depth first.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        (includeInactive || activeInHierarchy ? GetComponents<T>() : [])
            .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    /// <summary>Calls the named method on each MonoBehaviour, as the engine calls Awake, Start and Update.</summary>
    public void SendMessage(string methodName)
    {
        // A behaviour that lacks the method is skipped in silence, whereas Unity's default
        // SendMessage logs an error when no component has the method.
        foreach (var b in GetComponents<MonoBehaviour>())
            b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Transform parent { get; private set; }
    public int childCount => children.Count;

    // World placement through the parents' positions and rotations (their scale left out).
    public Quaternion rotation => parent is null ? localRotation : parent.rotation * localRotation;
    public Vector3 position => parent is null ? localPosition : parent.position + parent.rotation * localPosition;
    public Vector3 forward => rotation * Vector3.forward;

    /// <summary>
    /// worldPositionStays is ignored: the local values always stay, so the world placement follows
    /// the new parent. Unity, given true, adjusts the local values to keep the world placement.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public class MonoBehaviour : Component
{
    // Runs the coroutine through at once: each wait (a physics step, a frame) passes straight away here.
    public void StartCoroutine(IEnumerator routine)
    {
        while (routine.MoveNext()) { }
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only the constructor runs here; Unity's CreateInstance also calls the object's Awake and
    /// OnEnable.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}

public class WaitForFixedUpdate { }

public class Renderer : Component
{
    public Material sharedMaterial;
    public ShadowCastingMode shadowCastingMode;
    public bool receiveShadows;
}

public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { }
public class MeshFilter : Component { public Mesh sharedMesh; }
public class Light : Component { }
public class Animator : Component { }
public class Collider : Component { public bool isTrigger; }
public class BoxCollider : Collider { public Vector3 center, size; }

public class Rigidbody : Component
{
    public bool isKinematic;
    public Vector3 velocity, angularVelocity;
}

public class Mesh : Object { public Bounds bounds; }
public class Texture : Object { }
public class Texture2D : Texture { }
public class AudioClip : Object { }

public class Shader : Object
{
    internal readonly string[] properties;

    public Shader(string name, params string[] properties) => (this.name, this.properties) = (name, properties);

    public static Shader Find(string name) => new(name);    // no shader library here: one with no properties
    public int GetPropertyCount() => properties.Length;
    public string GetPropertyName(int index) => properties[index];
}

public class Material : Object
{
    private readonly Dictionary<string, object> values = new();

    public Material(Shader shader) => this.shader = shader;

    public Shader shader { get; }
    public bool HasProperty(string name) => shader.properties.Contains(name);
    public void SetTexture(string name, Texture value) => values[name] = value;
    public Texture GetTexture(string name) => values.GetValueOrDefault(name) as Texture;
    public void SetColor(string name, Color value) => values[name] = value;
    public void SetFloat(string name, float value) => values[name] = value;
    public void EnableKeyword(string keyword) { }    // shader variants: there are none here
}

/// <summary>A bundle here is a text file: its first line names the format, then one asset a line,
/// "Type name", a mesh followed by its bounds' size.</summary>
public class AssetBundle : Object
{
    private readonly List<Object> assets = new();

    public static AssetBundle LoadFromFile(string path)
    {
        var lines = File.ReadAllLines(path);
        if (lines.FirstOrDefault() != "placeholder-assetbundle 1")
            return null;
        var bundle = new AssetBundle();
        foreach (var line in lines.Skip(1))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var asset = (Object)Activator.CreateInstance(typeof(Object).Assembly.GetType("UnityEngine." + f[0]));
            asset.name = f[1];
            if (asset is Mesh mesh)
                mesh.bounds = new(Vector3.zero, new(float.Parse(f[2]), float.Parse(f[3]), float.Parse(f[4])));
            bundle.assets.Add(asset);
        }
        return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
    public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
}

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => default;
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public Vector3 normalized => sqrMagnitude > 1e-10f ? this * (1f / MathF.Sqrt(sqrMagnitude)) : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public record struct Bounds(Vector3 center, Vector3 size);

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
}

public record struct GradientColorKey(Color color, float time);
public record struct GradientAlphaKey(float alpha, float time);

public class Gradient
{
    public GradientColorKey[] colorKeys;
    public GradientAlphaKey[] alphaKeys;
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) => (this.colorKeys, this.alphaKeys) = (colorKeys, alphaKeys);
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Abs(float f) => Math.Abs(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);    // halves to even, as in Unity
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}

public static class Random
{
    private static System.Random rng = new();

    public static void InitState(int seed) => rng = new(seed);
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
    /// <summary>
    /// The result never reaches max, since NextDouble stays below 1, while Unity's float Range can
    /// return max itself.
    /// </summary>
    public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

    public static Vector3 insideUnitSphere
    {
        get
        {
            Vector3 v;
            do v = new(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
            while (v.sqrMagnitude > 1f);
            return v;
        }
    }

    // Uniform over all rotations (Shoemake's method).
    public static Quaternion rotation
    {
        get
        {
            float u = Range(0f, 1f), a = Range(0f, 2f * MathF.PI), b = Range(0f, 2f * MathF.PI);
            float s = MathF.Sqrt(1f - u), t = MathF.Sqrt(u);
            return new(s * MathF.Sin(a), s * MathF.Cos(a), t * MathF.Sin(b), t * MathF.Cos(b));
        }
    }
}

public static class Time
{
    public static int frameCount;    // set by the host
}

public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

public static class Input
{
    public static KeyCode keyDown;    // set by the host: the key pressed in this frame

    public static bool GetKeyDown(KeyCode key) => key == keyDown;
}
