// Stand-in for the engine's clock, input, cursor, screen and immediate-mode GUI. The host sets
// time and input; GUI calls are recorded as lines of text, and clicks, slider values and text
// queued by the host are answered by the matching control on the next GUI pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = .02f;
        /// <summary>
        /// Equal to deltaTime in this stub, unlike Unity, where the fixed step is its own setting.
        /// </summary>
        internal static float fixedDeltaTime => deltaTime;
        /// <summary>
        /// Fixed at 1 and read-only in this stub, unlike Unity, where the time scale can be set.
        /// </summary>
        public static float timeScale => 1f;
        internal static void Advance(float dt) { unscaledTime += dt; deltaTime = dt; time += dt; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, LeftShift, LeftControl, LeftAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>Keys and mouse buttons the host holds down, with this frame's presses.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) { held.Remove(k); }
        internal static void EndFrame() { down.Clear(); }
        /// <summary>Where the host put the mouse, in pixels from the screen's bottom left.</summary>
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
    }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked and hidden in this stub, unlike Unity, where it starts free and
        /// visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 in this stub, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        /// <summary>Text of every control drawn in the last GUI pass, in order.</summary>
        public static List<string> Drawn { get; private set; } = new List<string>();
        private static List<string> drawing = new List<string>();
        private static readonly List<string> clicks = new List<string>();
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal static string lastLabel = "";
        public static bool enabled { get; set; } = true;
        public static void Click(string label) { clicks.Add(label); }
        /// <summary>Queues a value for the slider or text field drawn after a label starting with key.</summary>
        public static void Set(string key, object value) { values[key] = value; }
        internal static void BeginFrame() { drawing = new List<string>(); enabled = true; }
        internal static void EndFrame() { Drawn = drawing; clicks.Clear(); }
        internal static void Record(string line) { drawing.Add((enabled ? "" : "(off) ") + line); }
        internal static bool Clicked(string label)
        {
            if (!enabled || !clicks.Contains(label)) return false;
            clicks.Remove(label); return true;
        }
        internal static bool Queued(out object value)
        {
            var key = values.Keys.FirstOrDefault(k => lastLabel.StartsWith(k)); value = null;
            if (key == null || !enabled) return false;
            value = values[key]; values.Remove(key); return true;
        }
        public delegate void WindowFunction(int id);
        public static void Box(Rect r, string text) { Record("[box] " + text); }
        public static Rect Window(int id, Rect r, WindowFunction draw, string title) { Record("[window] " + title); draw(id); return r; }
        /// <summary>
        /// Does nothing in this stub, so Window always returns its rect unchanged, unlike Unity,
        /// where dragging moves the window.
        /// </summary>
        public static void DragWindow(Rect r) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 p, params GUILayoutOption[] o) => p;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float s) { }
        public static void Label(string text, params GUILayoutOption[] o) { GUI.Record("[label] " + text); GUI.lastLabel = text; }
        public static void Box(Texture t, params GUILayoutOption[] o) { GUI.Record("[image]"); }
        public static bool Button(string text, params GUILayoutOption[] o) { GUI.Record("[button] " + text); return GUI.Clicked(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o)
        {
            GUI.Record("[toggle " + (value ? "x" : " ") + "] " + text); return GUI.Clicked(text) ? !value : value;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] o) => SelectionGrid(selected, texts, texts.Length);
        public static int SelectionGrid(int selected, string[] texts, int columns, params GUILayoutOption[] o)
        {
            GUI.Record("[choice] " + string.Join(" | ", texts.Select((t, i) => i == selected ? "*" + t : t)));
            for (int i = 0; i < texts.Length; i++) if (GUI.Clicked(texts[i])) return i;
            return selected;
        }
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o)
        {
            GUI.Record("[slider " + min + ".." + max + "] " + value.ToString("0.00"));
            return GUI.Queued(out var v) ? Mathf.Clamp(Convert.ToSingle(v), min, max) : value;
        }
        public static string TextField(string text, int max, params GUILayoutOption[] o)
        {
            GUI.Record("[text] " + text);
            if (!GUI.Queued(out var v)) return text;
            var s = Convert.ToString(v); return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }

    /// <summary>The active scene is a name; the host changes it and listeners hear the change.</summary>
    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Main Menu" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string name)
        {
            var from = active; active = new Scene { name = name };
            // Root objects survive only by a name starting with "Keep:" here, while Unity keeps
            // those marked DontDestroyOnLoad and finishes the load on the next frame rather than
            // at once.
            foreach (var g in World.Objects.ToList()) if (g.transform.parent == null && !g.name.StartsWith("Keep:")) Object.Destroy(g);
            activeSceneChanged?.Invoke(from, active);
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshTriangulation { public Vector3[] vertices; public int[] indices; }

    /// <summary>The walkable surface is the top faces of the level's floor colliders, named "Floor".</summary>
    public static class NavMesh
    {
        /// <summary>
        /// Built from the top faces of floor colliders in this stub, unlike Unity, which returns
        /// the baked navigation mesh.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation()
        {
            var v = new List<Vector3>(); var idx = new List<int>();
            foreach (var c in Object.FindObjectsOfType<Collider>().Where(c => c.name.StartsWith("Floor")))
            {
                var b = c.bounds; int n = v.Count; float y = b.max.y;
                v.Add(new Vector3(b.min.x, y, b.min.z)); v.Add(new Vector3(b.max.x, y, b.min.z));
                v.Add(new Vector3(b.max.x, y, b.max.z)); v.Add(new Vector3(b.min.x, y, b.max.z));
                idx.AddRange(new[] { n, n + 2, n + 1, n, n + 3, n + 2 });
            }
            return new NavMeshTriangulation { vertices = v.ToArray(), indices = idx.ToArray() };
        }
    }
}
