// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.InputSystem, TMPro): only
// the members that the scripts, the example and the tests call, and the engine's own part, which the
// example and the tests drive (Application.RunFrame, Application.Quit). It is not Unity; there is no
// renderer, so textures only keep their pixels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// Destruction is immediate here: the object is false at once and OnDisable and OnDestroy
        /// run before this returns, unlike Unity, which destroys it after the current frame's
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
                Application.scene.Remove(gameObject);
                gameObject.transform.parent?.children.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Application.coroutines.RemoveAll(routine => routine.owner == component);
                if (component.gameObject.activeInHierarchy) Application.Send(component, "OnDisable");
                Application.Send(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object to a scene that survives loading
        /// a new one.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The rotation is ignored here, unlike Unity, which sets it on the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiate(original, null);
            copy.transform.position = position;
            return copy;
        }

        /// <summary>
        /// Copies the object with its children; as in Unity, each component is made anew and gets the
        /// serialized fields (public or [SerializeField]) of the original, then Awake and OnEnable.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy is always active here, even when the original is an inactive prefab, unlike
            // Unity, which gives the copy the original's active state.
            GameObject copy = new GameObject(original.name, parent);
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                Component added = copy.Add((Component)Activator.CreateInstance(component.GetType()));
                // Field values are copied as they are, so a field that refers to the original or
                // its children still refers to them, unlike Unity, which points such references at
                // the copies.
                for (Type type = component.GetType(); type.IsSubclassOf(typeof(MonoBehaviour)); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                            field.SetValue(added, field.GetValue(component));
                Application.Wake(added);
            }
            foreach (Transform child in original.transform.children) Instantiate(child.gameObject, copy.transform);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => Application.Live().OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; }
        internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = null, Transform parent = null)
        {
            this.name = name;
            Application.scene.Add(this);
            transform = AddComponent<Transform>();
            transform.parent = parent;
            parent?.children.Add(transform);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = (T)Add(new T());
            Application.Wake(component);
            return component;
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);

        /// <summary>
        /// An inactive object, such as a prefab, is left out of the frame loop and of FindObjectOfType.
        /// </summary>
        public void SetActive(bool value) => active = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Runs to the first yield now, then one step a frame after Update, until it ends or this
        /// behaviour is destroyed.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Application.coroutines.Add((this, routine));
        }
    }

    public class ScriptableObject : Object { }

    public class CanvasGroup : MonoBehaviour
    {
        public float alpha = 1;
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        internal byte[] pixels;

        /// <summary>
        /// Width, height, format and mipmaps are ignored here, unlike Unity, which allocates the
        /// texture with them; only the pixels given to LoadRawTextureData are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public void LoadRawTextureData(byte[] data) => pixels = data;

        // Uploads to the GPU in Unity; there is none here.
        public void Apply() { }
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 zero = new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public struct Quaternion
    {
        /// <summary>
        /// identity here is an all-zero quaternion, unlike Unity, whose identity is (0, 0, 0, 1).
        /// </summary>
        public static readonly Quaternion identity = new Quaternion();
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static readonly Color white = new Color(1, 1, 1, 1);
    }

    public enum KeyCode { T = 116 }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Console.WriteLine(message);
        public static void LogWarning(object message, Object context = null) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message, Object context = null) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode[] keysDown = { };
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Random
    {
        private static System.Random random = new System.Random();
        public static void InitState(int seed) => random = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName;
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    /// <summary>
    /// The engine's own part: the objects of the scene, the frame loop and quitting.
    /// </summary>
    public static class Application
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        internal static IEnumerable<Component> Live() => scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList();

        internal static void Send(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);

        internal static void Wake(Component component)
        {
            Send(component, "Awake");
            if (component) Send(component, "OnEnable");
        }

        /// <summary>
        /// One frame: Start once for new behaviours, then Update of each active one, then a step of
        /// each coroutine. keysDown are the keys pressed in this frame.
        /// </summary>
        public static void RunFrame(float deltaTime = 0.02f, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Input.keysDown = keysDown;
            foreach (MonoBehaviour behaviour in Live().OfType<MonoBehaviour>().Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Live().OfType<MonoBehaviour>())
                if (behaviour) Send(behaviour, "Update");
            foreach (var coroutine in coroutines.ToArray())
                if (coroutine.owner && !coroutine.routine.MoveNext()) coroutines.Remove(coroutine);
        }

        /// <summary>
        /// Sends OnApplicationQuit to the active behaviours, then destroys every object.
        /// </summary>
        public static void Quit()
        {
            foreach (Component component in Live()) Send(component, "OnApplicationQuit");
            foreach (GameObject gameObject in scene.ToArray()) Object.Destroy(gameObject);
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture;
        public Color color = Color.white;
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : MonoBehaviour
    {
        public string text;
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour { }

    public class InputAction
    {
        public struct CallbackContext
        {
            private readonly object value;
            public CallbackContext(object value) => this.value = value;
            public T ReadValue<T>() where T : struct => (T)value;
        }
    }
}
