// Stand-in for Unity's engine (UnityEngine, SceneManagement, the Input System): only the members
// that the plug-in and its host call. No renderer, no layout engine: GUI keeps what a frame drew,
// and Frames is the small frame loop that the host drives.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public record struct Vector2(float x, float y) { public static Vector2 zero => default; }
    public record struct Vector3(float x, float y, float z);
    public record struct Vector3Int(int x, int y, int z);
    public record struct Rect(float x, float y, float width, float height);
    public record struct Color(float r, float g, float b, float a = 1f) { public static Color white => new(1, 1, 1); }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }
    public enum KeyCode { None, Backspace, Return, KeypadEnter, Escape }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Both values simply mirror the scaled ones here, with no time scale at all; in Unity they
        /// ignore Time.timeScale and can differ from the scaled values.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, unlike Unity, which reports the window's current
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>The game's save folder; the host points it where it likes.</summary>
        public static string persistentDataPath { get; set; } = Path.GetFullPath("save");
    }

    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// The behaviour stops getting Update and OnGUI at once in this stub, while Unity delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => MonoBehaviour.Live.Remove(obj as MonoBehaviour);
    }

    public class Transform { public Vector3 position; }

    public class Texture2D : Object
    {
        /// <summary>
        /// The size is ignored and SetPixel and Apply do nothing here, unlike Unity, which stores
        /// and uploads the pixels.
        /// </summary>
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new();
        public Transform transform { get; } = new();
        public MonoBehaviour() => Live.Add(this);
        public MonoBehaviour(IntPtr pointer) : base(pointer) => Live.Add(this);
    }

    public class GUIStyleState { public Texture2D background; }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public GUIStyleState normal = new();
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition, delta;
        public int button;
        public KeyCode keyCode;
        public char character;
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        private static readonly Stack<Vector2> Groups = new();

        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which uses it for font, alignment and
        /// background.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style = null) => Draw(position, text);
        public static void Label(Rect position, string text, GUIStyle style = null) => Draw(position, text);
        /// <summary>
        /// A texture is recorded with empty text, which Draw drops, so textures never appear in
        /// Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) => Draw(position, "");

        public static void BeginGroup(Rect position)
        {
            var o = Groups.Count > 0 ? Groups.Peek() : Vector2.zero;
            Groups.Push(new Vector2(o.x + position.x, o.y + position.y));
        }

        public static void EndGroup() => Groups.Pop();

        /// <summary>What the repaint pass drew, in screen coordinates, with its alpha.</summary>
        private static void Draw(Rect r, string text)
        {
            if (Event.current?.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var o = Groups.Count > 0 ? Groups.Peek() : Vector2.zero;
            Frames.Drawn.Add((new Rect(r.x + o.x, r.y + o.y, r.width, r.height), text, color.a));
        }
    }

    /// <summary>
    /// The host's frame loop: advances Time, calls Update on each live behaviour, then OnGUI once
    /// per event (the events sent for this frame, then a repaint).
    /// </summary>
    public static class Frames
    {
        public static readonly List<(Rect rect, string text, float alpha)> Drawn = new();
        private static readonly List<Event> Pending = new();

        public static void Send(Event e) => Pending.Add(e);

        public static void Press(InputSystem.Key key) => InputSystem.Keyboard.current.Pressed.Add(key);

        public static void Run(int count = 1, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < count; i++)
            {
                Time.deltaTime = deltaTime;
                Time.unscaledTime += deltaTime;
                Call("Update");
                InputSystem.Keyboard.current.Pressed.Clear();
                Drawn.Clear();
                Pending.Add(new Event { type = EventType.Repaint });
                foreach (var e in Pending.ToArray())
                {
                    Event.current = e;
                    Call("OnGUI");
                }
                Pending.Clear();
            }
        }

        private static void Call(string name)
        {
            foreach (var b in MonoBehaviour.Live.ToArray())
                b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(b, null);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }

    public static class SceneManager
    {
        private static Scene _active = new() { name = "Menu" };
        public static Scene GetActiveScene() => _active;
        /// <summary>
        /// The active scene changes at once here, while Unity finishes loading in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class KeyControl { public bool wasPressedThisFrame; }

    public class Keyboard
    {
        public static Keyboard current { get; } = new();
        internal readonly HashSet<Key> Pressed = new();
        public KeyControl this[Key key] => new() { wasPressedThisFrame = Pressed.Contains(key) };
    }
}
