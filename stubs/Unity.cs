// Stand-in for the Unity engine: one scene, no rendering; Application.RunFrame runs a frame.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public string name;

    public static GameObject Instantiate(GameObject original, Transform parent = null)
    {
        var copies = new Dictionary<Object, Object>();
        var copy = Copy(original, copies);
        foreach (var (source, target) in copies.Where(pair => pair.Key is MonoBehaviour))
        {
            foreach (var field in source.GetType().GetFields(Members).Where(field => field.IsPublic || field.IsDefined(typeof(SerializeField))))
            {
                field.SetValue(target, field.GetValue(source) is Object inner ? copies.GetValueOrDefault(inner, inner) : field.GetValue(source));
            }
        }
        copy.transform.parent = parent;
        // Copies always come out active; Unity keeps the original's active state.
        copy.SetActive(true);
        copies.Values.OfType<MonoBehaviour>().ToList().ForEach(script => script.Wake());
        return copy;
    }

    static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
    {
        // The copy keeps the original's name; Unity appends (Clone).
        var copy = new GameObject(original.name);
        copy.SetActive(original.activeSelf);
        copies[original] = copy;
        copies[original.transform] = copy.transform;
        original.components.Skip(1).ToList().ForEach(component => copies[component] = copy.Add((Component)Activator.CreateInstance(component.GetType())));
        original.transform.children.ForEach(child => Copy(child.gameObject, copies).transform.parent = copy.transform);
        return copy;
    }

    public static void Destroy(Object obj)
    {
        // Removal is immediate, sends no OnDisable or OnDestroy, and only GameObjects are
        // accepted; Unity destroys at the end of the frame, sends both messages and also takes
        // components.
        var transform = ((GameObject)obj).transform;
        transform.parent = null;
        transform.children.ToList().ForEach(child => Destroy(child.gameObject));
        GameObject.Live.Remove(transform.gameObject);
    }

    public static void DontDestroyOnLoad(Object target) { }

    public static T FindFirstObjectByType<T>() => Active<T>().FirstOrDefault();

    internal static IEnumerable<T> Active<T>() => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>();

    internal void Send(string message)
    {
        try
        {
            GetType().GetMethod(message, Members)?.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
        }
    }
}

public class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        Add(new Transform());
        Live.Add(this);
    }

    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && transform.parent?.gameObject.activeInHierarchy != false;

    /// <summary>
    /// Only the flag changes: unlike Unity, no OnEnable or OnDisable is sent, and a first
    /// activation never sends Awake.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = Add(new T());
        if (activeInHierarchy) (component as MonoBehaviour)?.Wake();
        return component;
    }

    internal T Add<T>(T component) where T : Component
    {
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new();
    Transform parentTransform;

    public Transform parent
    {
        get => parentTransform;
        set
        {
            parentTransform?.children.Remove(this);
            (parentTransform = value)?.children.Add(this);
        }
    }

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}

public class MonoBehaviour : Component
{
    internal bool started;

    internal void Wake()
    {
        Send("Awake");
        Send("OnEnable");
    }
}

public class SerializeField : Attribute { }

public static class Application
{
    public static void Quit() => Object.Active<MonoBehaviour>().ToList().ForEach(script => script.Send("OnApplicationQuit"));

    public static void RunFrame()
    {
        var scripts = Object.Active<MonoBehaviour>().ToList();
        foreach (var script in scripts.Where(script => !script.started))
        {
            script.started = true;
            script.Send("Start");
        }
        scripts.ForEach(script => script.Send("Update"));
    }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine($"[{Steamworks.SteamClient.Name}] {message}");
    public static void LogWarning(object message) => Log("Warning: " + message);
    public static void LogError(object message) => Log("Error: " + message);
    public static void LogException(Exception exception) => Log($"{exception.GetType().Name}: {exception.Message}");
}

public enum TextureFormat { RGBA32 }

public class Texture2D
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);

    public int width { get; }
    public int height { get; }

    public void LoadRawTextureData(byte[] data) { }
    public void Apply() { }
}

public record struct Rect(float x, float y, float width, float height);
