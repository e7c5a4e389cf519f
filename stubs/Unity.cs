// Stand-in for the Unity engine, TextMeshPro and InControl: objects in a parent/child hierarchy
// with position and scale, components, and a frame loop (PlayerLoop.Run) that calls Update on
// every live MonoBehaviour. Nothing is drawn; text is measured by character count.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.x * s, a.y * s, a.z * s);
        internal static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Bounds
    {
        public Vector3 m_Center, m_Extents;
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced }
    public enum KeyCode { Tab = 9, Escape = 27, Alpha1 = 49, Alpha2, Alpha3, E = 101, F = 102, Q = 113, Keypad1 = 257, Keypad2, Keypad3, PageUp = 280, PageDown = 281 }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        public static float unscaledTime;
        public static int frameCount;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    /// The host's input for the current frame: set by whoever plays the game, cleared after each frame.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Down = new();
        public static bool MouseHeld, MouseDown;
        public static Vector2 mouseScrollDelta;
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool anyKeyDown => Down.Count > 0;
        /// <summary>
        /// The button argument is ignored in this stub, so every button reads the same flag. Unity
        /// reports each mouse button separately.
        /// </summary>
        public static bool GetMouseButton(int button) => MouseHeld;
        public static bool GetMouseButtonDown(int button) => MouseDown;
    }

    /// The engine's frame loop: the host calls Run to play frames.
    public static class PlayerLoop
    {
        public static void Run(int frames = 1, float seconds = 1f / 60f)
        {
            for (int f = 0; f < frames; f++)
            {
                Time.frameCount++;
                Time.unscaledTime += seconds;
                foreach (var b in MonoBehaviour.Live.ToList())
                    if (b != null && b.gameObject.activeInHierarchy)
                        b.GetType().GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(b, null);
                Input.Down.Clear();
                Input.MouseDown = false;
                Input.mouseScrollDelta = default;
            }
        }
    }

    public class Object : Il2CppSystem.Object
    {
        internal bool Destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)(Object)((GameObject)(Object)original).Clone(parent);
        public static void Destroy(Object o)
        {
            // Destruction here is immediate. Unity defers Destroy to the end of the current frame.
            if (o is GameObject go) go.Kill();
            else if (o is Component c) { c.Destroyed = true; c.gameObject.Components.Remove(c); }
            else if (o is not null) o.Destroyed = true;
        }
        /// <summary>
        /// Empty body, because this stub loads no scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        bool _active = true;
        public int layer;

        public GameObject(string name) { this.name = name; AddComponent<RectTransform>(); }
        GameObject() { }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub only sets the flag. Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool on) => _active = on;

        public T AddComponent<T>() where T : Component
        {
            // A type injected through ClassInjector has only the (IntPtr) constructor.
            var c = typeof(T).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? (T)Activator.CreateInstance(typeof(T), true)
                : (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer());
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.Live.Add(b);
            return c;
        }
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(Components.OfType<T>());
            foreach (var child in transform.Children.ToList()) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void Kill()
        {
            Destroyed = true;
            foreach (var c in Components) c.Destroyed = true;
            foreach (var child in transform.Children.ToList()) child.gameObject.Kill();
            transform.SetParent(null, false);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject { name = name + "(Clone)", layer = layer, _active = _active };
            foreach (var c in Components)
            {
                var cc = c.Copy();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                if (cc is MonoBehaviour b) MonoBehaviour.Live.Add(b);
            }
            copy.transform.Children.Clear();
            copy.transform.SetParent(parent, false);
            foreach (var child in transform.Children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual Component Copy() { var c = (Component)MemberwiseClone(); c.Destroyed = false; c.Pointer = NewPointer(); return c; }
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new();
        Transform _parent;
        public Vector3 localPosition;
        public Vector3 localScale = new(1f, 1f, 1f);

        internal override Component Copy() { var t = (Transform)base.Copy(); t.Children = new(); t._parent = null; return t; }
        public Transform parent => _parent;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, so localPosition never changes. Unity adjusts the
            // local values when it is true.
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public bool IsChildOf(Transform t)
        {
            for (var p = this; p != null; p = p._parent) if (ReferenceEquals(p, t)) return true;
            return false;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        /// <summary>
        /// There is no rotation in this stub: points are only scaled and offset. Unity's transforms
        /// also rotate.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localPosition + Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var inParent = _parent == null ? w : _parent.InverseTransformPoint(w);
            return Vector3.Divide(inParent - localPosition, localScale);
        }
        public Vector3 InverseTransformVector(Vector3 v) => Vector3.Divide(v, lossyScale);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new(100f, 100f);
        public Vector2 anchorMin, anchorMax;
        public Vector2 pivot = new(0.5f, 0.5f);
        /// <summary>
        /// Only sizeDelta and pivot are used, and the anchors are ignored. In Unity, stretched
        /// anchors also change the size of the rect.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Camera : Behaviour
    {
        public static Camera main;
        /// <summary>
        /// This returns only Camera.main. Unity returns every enabled camera.
        /// </summary>
        public static Camera[] allCameras => main != null ? new[] { main } : Array.Empty<Camera>();
        public int cullingMask = -1;
        public int pixelWidth = 1920, pixelHeight = 1080;
        /// Orthographic, one world unit a pixel, centred on the screen.
        public Vector3 WorldToScreenPoint(Vector3 w) => new(w.x + pixelWidth / 2f, w.y + pixelHeight / 2f, w.z);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Only this one name is found, and any other name gives null. Unity finds any shader that
        /// is included in the build.
        /// </summary>
        public static Shader Find(string name) => name == "Sprites/Default" ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        public Material(Shader shader) { Shader = shader; }
        public Shader Shader { get; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public byte[] Pixels;
        public void LoadRawTextureData(byte[] data) => Pixels = data;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Bounds bounds { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D t, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new() { texture = t, border = border, bounds = new Bounds { m_Extents = new Vector3(rect.width / pixelsPerUnit / 2f, rect.height / pixelsPerUnit / 2f, 0f) } };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingLayerID, sortingOrder;
        public Material sharedMaterial;
        /// <summary>
        /// The extents are always zero here. Unity computes them from the rendered mesh.
        /// </summary>
        public virtual Bounds bounds => new() { m_Center = transform.position };
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public SpriteDrawMode drawMode;
        public Vector2 size;
        public override Bounds bounds
        {
            get
            {
                var e = sprite != null ? sprite.bounds.m_Extents : default;
                // drawMode and size are ignored, so Sliced sprites still measure by the sprite
                // itself. Unity uses size in that mode.
                return new Bounds { m_Center = transform.position, m_Extents = Vector3.Scale(e, transform.lossyScale) };
            }
        }
    }

    public class BoxCollider2D : Behaviour
    {
        public Vector2 size = new(1f, 1f);
        public Vector2 offset;
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                return new Bounds { m_Center = transform.TransformPoint(new Vector3(offset.x, offset.y, 0f)), m_Extents = new Vector3(size.x * s.x / 2f, size.y * s.y / 2f, 0f) };
            }
        }
    }

    public static class Resources
    {
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => new(MonoBehaviour.Live.Where(b => b != null && type.Managed.IsInstanceOfType(b)).Cast<Object>().ToArray());
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent : Il2CppSystem.Object
    {
        readonly List<Action> _calls = new();
        public void AddListener(Action call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { TopLeft, Center, BottomLeft, MidlineLeft }

    public class TMP_FontAsset : Object
    {
        public readonly HashSet<char> Characters = new();
        /// <summary>
        /// The fallback and add flags are ignored. TextMeshPro searches fallback fonts when asked.
        /// </summary>
        public bool HasCharacter(char c, bool searchFallbacks, bool tryAddCharacter) => Characters.Contains(c);
    }

    public class TextMeshPro : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 10f, fontSizeMax, fontSizeMin;
        public bool enableAutoSizing, enableWordWrapping, richText;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;

        static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]*>", "");
        /// One character is 0.6 of the font size wide, a line 1.2 tall.
        public Vector2 GetPreferredValues(string s)
        {
            var lines = Plain(s).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.6f, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues(string s, float width, float height)
        {
            int rows = Plain(s).Split('\n').Sum(l => 1 + (int)(l.Length * fontSize * 0.6f / Math.Max(width, 1f)));
            return new Vector2(width, rows * fontSize * 1.2f);
        }
    }
}

namespace InControl
{
    public enum InputControlType { Action1 = 19, Action2, Action3, Action4 }

    public class InputControl
    {
        public bool IsPressed, WasPressed;
        public float Value;
    }

    public class InputDevice : Il2CppSystem.Object
    {
        public string Name = "";
        public bool AnyButtonWasPressed;
        public InputControl Action1 = new(), Action2 = new(), Action3 = new(), Action4 = new();
        public InputControl LeftBumper = new(), RightBumper = new(), LeftTrigger = new(), RightTrigger = new();
        public InputControl LeftStickX = new(), LeftStickY = new();
    }

    public static class InputManager
    {
        public static readonly Il2CppSystem.Collections.Generic.List<InputDevice> Devices = new();
    }
}
