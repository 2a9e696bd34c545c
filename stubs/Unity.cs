// Stand-in for the Unity engine (UnityEngine and UnityEngine.SceneManagement): only the members that
// the plugin calls, plus the setters that the host's part (example/ and tests/) drives them with.
// GUI.Label and GUI.DrawTexture record what they draw in GUI.drawn: that list is the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }

        public int GetInstanceID() { return id; }

        public static implicit operator bool(Object exists) { return exists != null && !exists.destroyed; }

        /// <summary>
        /// Here an object is marked destroyed at once and no OnDestroy runs. Unity delays
        /// destruction until the end of the frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.Components.ToArray()) Destroy(component);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return Live.OfType<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeSelf).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; scene = SceneManager.GetActiveScene(); }

        public Scene scene { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// This only flips the flag. Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>
        /// Only Awake runs here, right away. Unity also calls OnEnable on an active object, and
        /// Start before the first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component { return Components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return includeInactive || activeSelf ? Components.OfType<T>().ToArray() : new T[0];
        }

        /// <summary>
        /// This reaches only parameterless methods and stays silent when nothing receives the
        /// message. Unity by default logs an error when there is no receiver.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToArray()) component.Call(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal void Call(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }
    }

    public class MonoBehaviour : Component { }

    public static class Time
    {
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }

    public enum KeyCode { PageUp = 280, PageDown = 281, F6 = 287 }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> PressedAt = new Dictionary<KeyCode, int>();

        /// <summary>The host's part: the key goes down in the current frame.</summary>
        public static void Press(KeyCode key) { PressedAt[key] = Time.frameCount; }

        public static bool GetKeyDown(KeyCode key) { return PressedAt.TryGetValue(key, out var frame) && frame == Time.frameCount; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>Only the scale part of a matrix, which is all the plugin sets.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22;

        public static Matrix4x4 Scale(Vector3 vector) { return new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z }; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) { return new Font { name = fontNames[0] }; }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            padding = other.padding;
            alignment = other.alignment;
            clipping = other.clipping;
        }

        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; } = 13;
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }

        /// <summary>A plain estimate: each character about 0.6 of the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2((content.text ?? "").Length * fontSize * 0.6f + padding.left + padding.right,
                fontSize * 1.3f + padding.top + padding.bottom);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>One thing drawn: a label's text, or null for a texture.</summary>
        public sealed class Drawing
        {
            public Rect rect;
            public Color color;
            public string text;
        }

        /// <summary>The screen: what Label and DrawTexture drew, for the host's part to read and clear.</summary>
        public static readonly List<Drawing> drawn = new List<Drawing>();

        public static Color color { get; set; } = new Color(1f, 1f, 1f);
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The call is recorded from anywhere and the style is ignored. Unity draws with the style
        /// and accepts GUI calls only inside OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Draw(position, text ?? ""); }

        public static void DrawTexture(Rect position, Texture image) { Draw(position, null); }

        private static void Draw(Rect position, string text)
        {
            var m = matrix;
            drawn.Add(new Drawing
            {
                rect = new Rect(position.x * m.m00, position.y * m.m11, position.width * m.m00, position.height * m.m11),
                color = color,
                text = text,
            });
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int handle;

        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public string name { get; }
        public bool isLoaded => handle != 0 && handle == SceneManager.GetActiveScene().handle;

        public bool IsValid() { return handle != 0; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene(1, "Main");

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return active; }

        /// <summary>Makes a new scene the active one and raises activeSceneChanged.</summary>
        public static void LoadScene(string sceneName)
        {
            var old = active;
            // The scene switch and the event happen at once here, and sceneLoaded and
            // sceneUnloaded are never raised. Unity loads the scene in a later frame.
            active = new Scene(old.handle + 1, sceneName);
            activeSceneChanged?.Invoke(old, active);
        }
    }
}
