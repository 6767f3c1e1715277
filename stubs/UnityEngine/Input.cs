// Stand-in for the Unity engine (UnityEngine): input set by the host, screen, cursor, physics without colliders, layers and IMGUI that draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

/// <summary>
/// The host sets held keys, mouse buttons, axes and the mouse position (SetKey / SetMouseButton / SetAxisRaw /
/// SetMousePosition, stand-in only); Down / Up compare with what was held in the previous frame.
/// </summary>
public static class Input
{
    static readonly HashSet<KeyCode> s_held = new(), s_previous = new();
    static readonly Dictionary<string, float> s_axes = new();

    /// <summary>Screen pixels, origin bottom-left.</summary>
    public static Vector3 mousePosition { get; private set; }
    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_previous.Contains(key);
    public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && s_previous.Contains(key);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    /// <summary>
    /// An axis the host never set reads 0 here. Unity instead throws an ArgumentException for an
    /// axis name that is not set up in the project's input settings.
    /// </summary>
    public static float GetAxisRaw(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;

    public static void SetKey(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }
    public static void SetMouseButton(int button, bool held) => SetKey(KeyCode.Mouse0 + button, held);
    public static void SetAxisRaw(string axis, float value) => s_axes[axis] = value;
    public static void SetMousePosition(Vector3 position) => mousePosition = position;
    internal static void EndFrame() { s_previous.Clear(); s_previous.UnionWith(s_held); }
}

public static class Screen
{
    /// <summary>
    /// Width and height stay at 1920 by 1080 in this stub. In Unity they follow the size of the
    /// current window or screen.
    /// </summary>
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
}

public enum CursorLockMode { None, Locked, Confined }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
}

/// <summary>The stand-in world has no colliders: casts hit nothing.</summary>
public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { hitInfo = default; return false; }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => false;
}

/// <summary>Unity's built-in layer names, then each new name gets the next free number (8, 9, ...).</summary>
public struct LayerMask
{
    static readonly List<string> s_layers = new() { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null };
    public int value { get; set; }
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };
    /// <summary>
    /// Unity returns -1 for a name that is not a defined layer. This stub instead registers the
    /// name while fewer than 32 are listed, so it gives -1 only for a null or empty name or when
    /// the list is full.
    /// </summary>
    public static int NameToLayer(string layerName)
    {
        if (string.IsNullOrEmpty(layerName)) return -1;
        if (!s_layers.Contains(layerName) && s_layers.Count < 32) s_layers.Add(layerName);
        return s_layers.IndexOf(layerName);
    }
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
}

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextClipping { Overflow, Clip }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

/// <summary>
/// The IMGUI event of the current OnGUI pass: a Repaint event, or a mouse click the host queued with
/// QueueMouseDown (stand-in only; GUI coordinates, origin top-left).
/// </summary>
public sealed class Event
{
    static readonly Queue<Event> s_queue = new();
    public static Event current { get; set; }
    public EventType type { get; set; }
    public int button { get; set; }
    public Vector2 mousePosition { get; set; }
    public bool shift { get; set; }
    public void Use() => type = EventType.Used;

    public static void QueueMouseDown(Vector2 guiPosition, int button) =>
        s_queue.Enqueue(new Event { type = EventType.MouseDown, mousePosition = guiPosition, button = button, shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) });
    internal static Event Next() => s_queue.Count > 0 ? s_queue.Dequeue() : new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
}

public sealed class GUIStyleState { public Color textColor { get; set; } = Color.black; }

public sealed class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        (alignment, fontSize, fontStyle, wordWrap, clipping, font) = (other.alignment, other.fontSize, other.fontStyle, other.wordWrap, other.clipping, other.font);
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }
    public TextAnchor alignment { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public bool wordWrap { get; set; }
    public TextClipping clipping { get; set; }
    public Font font { get; set; }
    public GUIStyleState normal { get; set; } = new();
}

public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label { get; set; } = new() { wordWrap = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    public GUIStyle box { get; set; } = new() { alignment = TextAnchor.UpperCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
}

/// <summary>Immediate-mode GUI calls accept their arguments and draw nothing.</summary>
public static class GUI
{
    static GUISkin s_skin;
    public static GUISkin skin { get => s_skin ? s_skin : s_skin = ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
    public static Color color { get; set; } = Color.white;
    public static int depth { get; set; }
    public static void Label(Rect position, string text) { }
    public static void Label(Rect position, string text, GUIStyle style) { }
    public static void Box(Rect position, string text) { }
    public static void Box(Rect position, string text, GUIStyle style) { }
    /// <summary>
    /// Buttons always return false here. In Unity, Button returns true in the pass that handles a
    /// click on it, so code behind a GUI button never runs in this stub.
    /// </summary>
    public static bool Button(Rect position, string text) => false;
    public static bool Button(Rect position, string text, GUIStyle style) => false;
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) { }
    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }
}
