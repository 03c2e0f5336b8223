// Stand-in for Unity's IMGUI (not Unity): each OnGUI pass records what it draws, and input given between
// frames (a click, typed text, a slider value, Return) is applied in the next pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        Repaint,
        KeyDown,
        Used,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter,
    }

    public enum TextClipping
    {
        Overflow,
        Clip,
    }

    public sealed class Event
    {
        public static Event current { get; private set; } = new Event();

        public EventType type { get; set; }

        public KeyCode keyCode { get; set; }

        public bool shift { get; set; }

        public void Use() => type = EventType.Used;

        internal static void Begin(bool returnKey) =>
            current = new Event { type = returnKey ? EventType.KeyDown : EventType.Repaint, keyCode = returnKey ? KeyCode.Return : KeyCode.None };
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) => this.text = text;

        public string text { get; }
    }

    public sealed class RectOffset
    {
        /// <summary>
        /// The four values are dropped in this stub, unlike Unity, whose RectOffset keeps them as
        /// left, right, top and bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// This constructor is internal in this stub, so code outside the assembly cannot create a
        /// blank style, unlike Unity, where new GUIStyle() is public.
        /// </summary>
        internal GUIStyle()
        {
        }

        /// <summary>
        /// Only font size, font style, word wrap, alignment, clipping and the normal text color are
        /// copied here, unlike Unity, which copies the whole style, including the hover, active and
        /// focused states.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool wordWrap { get; set; }

        public TextAnchor alignment { get; set; }

        public TextClipping clipping { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyleState hover { get; } = new GUIStyleState();

        public GUIStyleState active { get; } = new GUIStyleState();

        public GUIStyleState focused { get; } = new GUIStyleState();

        /// <summary>
        /// Padding, margin and border can only be set here, and each value is discarded, unlike
        /// Unity, where these properties can also be read and keep what was set.
        /// </summary>
        public RectOffset padding { set { } }

        public RectOffset margin { set { } }

        public RectOffset border { set { } }

        /// <summary>A plain estimate: about half the font size a character, wrapped to the width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var size = fontSize > 0 ? fontSize : 13;
            var perLine = Math.Max(1, (int)(width / (size * 0.5f)));
            var lines = (content.text ?? string.Empty).Split('\n').Sum(l => 1 + (wordWrap ? l.Length / perLine : 0));
            return lines * (size + 4f) + 4f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();

        public GUIStyle button { get; } = new GUIStyle();

        public GUIStyle textArea { get; } = new GUIStyle { wordWrap = true };
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; internal set; }

        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class GUI
    {
        internal static string clickRequest;
        internal static (int control, string text)? typeRequest;
        internal static (int control, float value)? slideRequest;
        internal static bool enterRequest;
        internal static IReadOnlyList<string> lastScreen = Array.Empty<string>();

        private static readonly List<Drawn> Pass = new List<Drawn>();
        private static List<Drawn> _lastPass = new List<Drawn>();
        private static string _clickTarget;
        private static string _nextControlName;
        private static string _focusedName;

        public static GUISkin skin { get; } = new GUISkin();

        public static bool enabled { get; set; } = true;

        public static Color color { get; set; } = new Color(1f, 1f, 1f);

        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f);

        public static void Label(Rect position, string text) => Draw("Label", text);

        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which draws the label with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Draw("Label", text);

        public static void Box(Rect position, string text) => Draw("Box", text);

        public static bool Button(Rect position, string text) => Draw("Button", text).clicked;

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);

        public static bool Toggle(Rect position, bool value, string text) =>
            Draw("Toggle", (value ? "[x] " : "[ ] ") + text, text).clicked ? !value : value;

        public static string TextField(Rect position, string text) => TextField(position, text, int.MaxValue);

        public static string TextField(Rect position, string text, int maxLength)
        {
            var typed = Draw("TextField", text).typed;
            return typed == null || typed.Length <= maxLength ? typed ?? text : typed.Substring(0, maxLength);
        }

        public static string TextArea(Rect position, string text) => Draw("TextArea", text).typed ?? text;

        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            Math.Clamp(Draw("Slider", value.ToString("0.00")).slid ?? value, leftValue, rightValue);

        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount)
        {
            var cells = texts.Select((t, i) => (i == selected ? "(*) " : "( ) ") + t);
            var drawn = Draw("Grid", string.Join(" | ", cells), cells: texts);
            var picked = _clickTarget == null ? -1 : Array.IndexOf(texts, _clickTarget);
            if (!drawn.enabled || picked < 0)
            {
                return selected;
            }

            _clickTarget = null;
            return picked;
        }

        /// <summary>
        /// The scroll position is returned unchanged here, unlike Unity, which returns it updated
        /// by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void SetNextControlName(string name) => _nextControlName = name;

        public static string GetNameOfFocusedControl() => _focusedName ?? string.Empty;

        public static void FocusControl(string name)
        {
            _focusedName = name;
            // Keyboard control becomes 1 for any name and 0 for null here, unlike Unity, where it
            // holds the named control's id.
            GUIUtility.keyboardControl = name == null ? 0 : 1;
        }

        internal static void BeginPass()
        {
            Pass.Clear();
            _clickTarget = null;
            if (clickRequest != null)
            {
                var clickable = _lastPass.Where(d => d.kind == "Button" || d.kind == "Toggle" || d.kind == "Grid").SelectMany(d => d.kind == "Grid" ? d.cells : new[] { d.clickText }).ToList();
                _clickTarget = clickable.FirstOrDefault(t => t == clickRequest)
                    ?? clickable.FirstOrDefault(t => t.StartsWith(clickRequest, StringComparison.Ordinal))
                    ?? clickRequest;
                clickRequest = null;
            }

            Event.Begin(enterRequest);
            enterRequest = false;
        }

        internal static void EndPass()
        {
            typeRequest = null;
            slideRequest = null;
            _lastPass = Pass.ToList();
            lastScreen = Pass.Select((d, i) => (i + 1) + ". " + d.kind + " " + Quote(d.text) + (d.enabled ? string.Empty : " (disabled)")).ToList();
        }

        private static string Quote(string text) => "\"" + (text ?? string.Empty).Replace("\n", "\\n") + "\"";

        private static Drawn Draw(string kind, string text, string clickText = null, string[] cells = null)
        {
            var drawn = new Drawn { kind = kind, text = text, clickText = clickText ?? text, cells = cells, enabled = enabled, name = _nextControlName };
            _nextControlName = null;
            Pass.Add(drawn);

            var number = Pass.Count;
            if (!drawn.enabled)
            {
                return drawn;
            }

            if ((kind == "Button" || kind == "Toggle") && _clickTarget != null && drawn.clickText == _clickTarget)
            {
                drawn.clicked = true;
                _clickTarget = null;
            }

            if (typeRequest?.control == number && (kind == "TextField" || kind == "TextArea"))
            {
                drawn.typed = typeRequest.Value.text;
                FocusControl(drawn.name ?? kind + number);
            }

            if (slideRequest?.control == number && kind == "Slider")
            {
                drawn.slid = slideRequest.Value.value;
            }

            return drawn;
        }

        private sealed class Drawn
        {
            public string kind, text, clickText, name, typed;
            public string[] cells;
            public bool enabled, clicked;
            public float? slid;
        }
    }
}
