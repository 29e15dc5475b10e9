// Stand-in for the Unity engine (UnityEngine), which can't run here: only the members that the
// plugin and the example host use, plus Engine, a small frame loop in place of Unity's player loop.
// Vectors and rotations do real math through System.Numerics, with Unity's conventions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>
        /// Destroys at once and runs OnDestroy during this call, unlike Unity, which delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) { return; }
            if (obj is GameObject gameObject) { Engine.DestroyGameObject(gameObject); }
            else if (obj is Component component) { Engine.DestroyComponent(component); }
            else { obj.destroyed = true; }
        }

        /// <summary>
        /// The clones get no Awake call here, unlike Unity, which calls Awake on the components of
        /// an active clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = original.Clone(map);
            clone.name = original.name + "(Clone)";
            // References between the cloned objects point at the clones, as in Unity.
            foreach (Object copy in map.Values)
            {
                for (Type type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(copy) is Object target && map.TryGetValue(target, out Object mapped)) { field.SetValue(copy, mapped); }
                    }
                }
            }
            clone.transform.SetParent(parent, instantiateInWorldSpace);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        private List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Engine.GameObjects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) { AddComponent(type); }
            }
        }

        public Transform transform { get; private set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets a flag and calls no OnEnable or OnDisable, unlike Unity's SetActive.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public Component AddComponent(Type componentType)
        {
            // Runs Awake at once, even on an inactive object, and never calls OnEnable or Start.
            // Unity instead waits for the object to be active before Awake, then calls OnEnable,
            // and calls Start before the first Update.
            Component component = Attach((Component)Activator.CreateInstance(componentType, true));
            Engine.Call(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(_components.OfType<T>());
                foreach (Transform child in transform.children) { found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive)); }
            }
            return found.ToArray();
        }

        internal IEnumerable<Component> Components => _components;

        internal void Remove(Component component) => _components.Remove(component);

        private Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour) { Engine.Behaviours.Add(behaviour); }
            return component;
        }

        internal GameObject Clone(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)MemberwiseClone();
            copy._components = new List<Component>();
            map[this] = copy;
            Engine.GameObjects.Add(copy);
            foreach (Component component in _components)
            {
                Component componentCopy = copy.Attach(component.CloneFor(copy));
                map[component] = componentCopy;
            }
            copy.transform = (Transform)map[transform];
            foreach (Transform child in transform.children) { child.gameObject.Clone(map).transform.SetParent(copy.transform, false); }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class CanvasRenderer : Component
    {
    }

    public class Material : Object
    {
    }

    public class Transform : Component
    {
        private List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }

        // World position and rotation; a child does not follow its parent in this stand-in.
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 right => rotation * Vector3.right;

        public IReadOnlyList<Transform> children => _children;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child's exact name, unlike Unity's Find, which also takes a path
        /// such as a/b.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(child => child.gameObject.name == childName);

        public void SetAsLastSibling()
        {
            parent?._children.Remove(this);
            parent?._children.Add(this);
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Transform)base.CloneFor(owner);
            copy._children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        // Layout is not run here: the rect is the size given by sizeDelta, around the pivot.
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public Vector2 normalized
        {
            get
            {
                float length = (float)Math.Sqrt(x * x + y * y);
                return length > 1e-5f ? new Vector2(x / length, y / length) : zero;
            }
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a.ToNumerics(), b.ToNumerics());

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        private Quaternion(N.Quaternion q) : this(q.X, q.Y, q.Z, q.W) { }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: roll about z, then pitch about x, then yaw about y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(
            N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitY, y * Mathf.Deg2Rad) *
            N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitX, x * Mathf.Deg2Rad) *
            N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitZ, z * Mathf.Deg2Rad));

        public Vector3 eulerAngles
        {
            get
            {
                float pitch = (float)Math.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                float yaw = (float)Math.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float roll = (float)Math.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        private static float Degrees(float radians)
        {
            float degrees = radians * Mathf.Rad2Deg % 360f;
            return degrees < 0f ? degrees + 360f : degrees;
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            N.Vector3 v = N.Vector3.Transform(point.ToNumerics(), new N.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w));
            return new Vector3(v.X, v.Y, v.Z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        // Row 0 is the bottom row, as in Unity.
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        /// <summary>
        /// Does nothing here, whereas Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Keeps only the texture and drops rect, pivot and pixelsPerUnit, which a Unity sprite
        /// keeps.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 center { get; }
        public Vector3 size { get; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }

        // The world-space box around the rotated collider, as Unity's Collider.bounds gives it.
        public override Bounds bounds
        {
            get
            {
                N.Vector3 min = new N.Vector3(float.MaxValue), max = new N.Vector3(float.MinValue);
                for (int corner = 0; corner < 8; corner++)
                {
                    var local = new Vector3(
                        center.x + size.x * ((corner & 1) == 0 ? -0.5f : 0.5f),
                        center.y + size.y * ((corner & 2) == 0 ? -0.5f : 0.5f),
                        center.z + size.z * ((corner & 4) == 0 ? -0.5f : 0.5f));
                    N.Vector3 world = (transform.position + transform.rotation * local).ToNumerics();
                    min = N.Vector3.Min(min, world);
                    max = N.Vector3.Max(max, world);
                }
                N.Vector3 middle = (min + max) * 0.5f, extent = max - min;
                return new Bounds(new Vector3(middle.X, middle.Y, middle.Z), new Vector3(extent.X, extent.Y, extent.Z));
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 × 1080, unlike Unity, which reports the current window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static int depth { get; set; }

        /// <summary>
        /// Only records the text for Engine.DrawnLabels and draws nothing. The position and style
        /// are ignored.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Engine.DrawnLabels.Add(text);
    }

    /// <summary>
    /// Not part of Unity: the host's side of this stand-in. It runs frames as Unity's player loop
    /// does (Update, then LateUpdate, then OnGUI on every live behaviour), feeds keys to Input,
    /// and destroys everything when the game closes.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The texts that GUI.Label drew in the last frame.</summary>
        public static List<string> DrawnLabels { get; } = new List<string>();

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
            DrawnLabels.Clear();
            // Unlike Unity's player loop, there is no Start, FixedUpdate, coroutine or OnEnable
            // step. Each message goes to a snapshot of the behaviours taken when that message's
            // pass begins.
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy) { Call(behaviour, message); }
                }
            }
            Input.Down.Clear();
            Input.Up.Clear();
        }

        /// <summary>Holds a key down, or lets it go; the change shows in the next frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && Input.Held.Add(key)) { Input.Down.Add(key); }
            if (!held && Input.Held.Remove(key)) { Input.Up.Add(key); }
        }

        /// <summary>Destroys every object that is left and lets every key go.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                if (gameObject != null && gameObject.transform.parent == null) { Object.Destroy(gameObject); }
            }
            Input.Held.Clear();
            Input.Down.Clear();
            Input.Up.Clear();
        }

        internal static void Call(Component component, string message)
        {
            Type type = component.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; method == null && current != null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException exception)
            {
                // As Unity does, an exception is logged and the frame goes on.
                System.Console.WriteLine($"[Error  :Unity] {type.Name}.{message}: {exception.InnerException}");
            }
        }

        internal static void DestroyGameObject(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) { DestroyGameObject(child.gameObject); }
            foreach (Component component in gameObject.Components.ToArray()) { DestroyComponent(component); }
            gameObject.transform.SetParent(null, false);
            gameObject.destroyed = true;
            GameObjects.Remove(gameObject);
        }

        internal static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Behaviours.Remove(behaviour);
                Call(behaviour, "OnDestroy");
            }
            component.gameObject.Remove(component);
            component.destroyed = true;
        }
    }
}
