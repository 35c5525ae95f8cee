// Stand-in for Unity's IMGUI (GUI, Event), uGUI's Button, TextMeshPro and the Input System.
// IMGUI calls are recorded so the console's `screen` can show what was drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using IronNest;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        internal static readonly List<(string kind, Rect rect, string text)> Drawn = new();
        public static void Box(Rect r, string text) => Drawn.Add(("box", r, text));
        public static void Label(Rect r, string text) => Drawn.Add(("label", r, text));
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Which pointer button clicked is ignored here, while uGUI's Button reacts only to a left
        /// click.
        /// </summary>
        public void OnPointerClick(EventSystems.PointerEventData eventData)
        {
            if (interactable && isActiveAndEnabled) onClick?.Invoke();
        }

        public void OnSubmit(EventSystems.BaseEventData eventData)
        {
            if (interactable && isActiveAndEnabled) onClick?.Invoke();
        }
    }
}

namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool richText { get; set; } = true;
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift,
        LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow,
        UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen,
        ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        internal Func<bool> down, pressedNow;
        public bool isPressed => down();
        public bool wasPressedThisFrame => pressedNow();
    }

    public class KeyControl : ButtonControl { }
    public class AnyKeyControl : ButtonControl { }

    /// <summary>Keys held (hold/lift) and keys pressed for one frame (key), fed by the console.</summary>
    public class Keyboard
    {
        internal static readonly HashSet<Key> Held = new();
        internal static readonly HashSet<Key> PressedThisFrame = new();
        public static Keyboard current { get; } = new Keyboard();
        static bool Down(Key k) => Held.Contains(k) || PressedThisFrame.Contains(k);
        /// <summary>
        /// Each access builds a new control, while the Input System's keyboard returns the same
        /// KeyControl instance for a key every time.
        /// </summary>
        public KeyControl this[Key k] => new KeyControl { down = () => Down(k), pressedNow = () => PressedThisFrame.Contains(k) };
        public AnyKeyControl anyKey => new AnyKeyControl { down = () => Held.Count + PressedThisFrame.Count > 0, pressedNow = () => PressedThisFrame.Count > 0 };
        public KeyControl shiftKey => new KeyControl
        {
            down = () => Down(Key.LeftShift) || Down(Key.RightShift),
            pressedNow = () => PressedThisFrame.Contains(Key.LeftShift) || PressedThisFrame.Contains(Key.RightShift),
        };
    }

    public struct InputBinding
    {
        public string path { get; set; }
        /// <summary>
        /// Always the plain path in this stub; the Input System gives the override path instead
        /// when one is set.
        /// </summary>
        public string effectivePath => path;
    }

    public struct ReadOnlyArray<T>
    {
        readonly T[] items;
        internal ReadOnlyArray(T[] a) { items = a; }
        public int Count => items?.Length ?? 0;
        public T this[int i] => items[i];
    }

    public class InputActionMap
    {
        public string name { get; set; }
    }

    /// <summary>An action that fires `started` on the frame one of its bound keys goes down, while enabled.</summary>
    public class InputAction
    {
        internal static readonly List<InputAction> All = new();
        readonly InputBinding[] bindingList;
        public InputAction(string map, string name, params string[] paths)
        {
            actionMap = new InputActionMap { name = map };
            this.name = name;
            bindingList = paths.Select(p => new InputBinding { path = p }).ToArray();
            All.Add(this);
        }
        public string name { get; }
        public InputActionMap actionMap { get; }
        public ReadOnlyArray<InputBinding> bindings => new(bindingList);
        public bool enabled { get; private set; }
        public event Action started;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>
        /// Only keyboard bindings are read and only `started` is raised, at most once per call; the
        /// Input System also raises performed and canceled, and reads bindings of other devices.
        /// </summary>
        internal void Poll()
        {
            if (!enabled) return;
            foreach (var b in bindingList)
            {
                string p = b.effectivePath ?? "";
                if (!p.StartsWith("<Keyboard>/")) continue;
                string key = p.Substring("<Keyboard>/".Length);
                if (key == "escape") key = "Escape";
                if (Enum.TryParse<Key>(key, true, out var k) && Keyboard.PressedThisFrame.Contains(k)) { started?.Invoke(); return; }
            }
        }
    }

    public static class InputSystem
    {
        public static Il2CppSystem.Collections.Generic.List<InputAction> ListEnabledActions() => new(InputAction.All.Where(a => a.enabled));
    }
}
