// Stand-in for the Unity engine: a scene of game objects, its frame, and the services the plug-in calls.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;

    /// <summary>
    /// Keeps the name as is, where Unity adds (Clone), and ignores rotation and parent. Each
    /// component is cloned shallowly, so apart from gameObject, which Add resets, its reference
    /// fields still point at the original's objects.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
    {
        var copy = new GameObject { name = original.name };
        copy.transform.position = position;
        original.components.ForEach(c => copy.Add((Component)c.MemberwiseClone()));
        return copy;
    }

    /// <summary>
    /// Removes the object at once, where Unity destroys it later in the frame; a component passed
    /// in is left in place, where Unity would remove it.
    /// </summary>
    public static void Destroy(Object o) => Scene.objects.Remove(o as GameObject);
}

public class GameObject : Object
{
    public readonly Transform transform = new();
    internal readonly List<Component> components = new();

    public GameObject() => Scene.objects.Add(this);
    // A prefab: not in the scene, so its scripts never run.
    internal GameObject(bool prefab) { }

    internal T Add<T>(T c) where T : Component
    {
        (c.gameObject = this).components.Add(c);
        (c as MonoBehaviour)?.Send("Awake");
        return c;
    }
    public T AddComponent<T>() where T : Component, new() => Add(new T());
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component
{
    internal bool started;
    public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) Scene.routines.Add(routine); }
    internal void Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

// The engine's loop, one frame a call.
public static class Scene
{
    public static readonly List<GameObject> objects = new();
    public static readonly List<IEnumerator> routines = new();

    public static void Frame()
    {
        var all = objects.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
        foreach (var b in all.Where(b => !b.started))
        {
            b.started = true;
            b.Send("Start");
        }
        all.ForEach(b => b.Send("Update"));
        routines.RemoveAll(r => !r.MoveNext());
        Time.time += Time.deltaTime;
    }
}

public class Transform { public Vector3 position; }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float Distance(Vector3 a, Vector3 b) => System.Numerics.Vector3.Distance(new(a.x, a.y, a.z), new(b.x, b.y, b.z));
}

public struct Quaternion { public static Quaternion identity; }
public static class Time { public static float time, deltaTime; }

public class AssetBundle
{
    private string[] names;
    public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new() { names = File.ReadAllLines(path) } : null;
    public T LoadAsset<T>(string name) where T : Object, new() => names.Contains(name) ? new() { name = name } : null;
}

public class AudioClip : Object { }
public enum AudioType { MPEG }
// No sound device: it prints the clip's name.
public class AudioSource { public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => Console.WriteLine("[sound] " + clip.name); }

public class Animator
{
    public void SetBool(string name, bool value) { }
    public void SetTrigger(string name) { }
    public void ResetTrigger(string name) { }
}

public class Collider { }
public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
