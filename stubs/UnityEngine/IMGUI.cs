// Stand-in for Unity's immediate-mode GUI (UnityEngine): each frame records the labels, buttons,
// toggles and sliders drawn with their screen rects, and a pending click goes to the first control
// drawn under it. Scroll views offset and clip what is drawn inside them, and a pending mouse wheel
// turn scrolls the first view drawn under it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        MiddleLeft,
        MiddleCenter
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public static GUIContent none { get; } = new GUIContent(string.Empty);

        public string text { get; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>
        /// One control drawn in a frame: its kind, its text and its rect on screen.
        /// </summary>
        public readonly struct Drawn
        {
            public readonly string Kind;
            public readonly string Text;
            public readonly Rect Rect;

            public Drawn(string kind, string text, Rect rect)
            {
                Kind = kind;
                Text = text;
                Rect = rect;
            }

            public override string ToString() => $"{Kind} {Rect} \"{Text}\"";
        }

        private static readonly List<Drawn> Current = new List<Drawn>();
        private static readonly Stack<(Vector2 offset, Rect clip)> Scrolls = new Stack<(Vector2, Rect)>();
        private static Vector2? _pendingClick;
        private static (Vector2 at, float delta)? _pendingScroll;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// What the last frame drew, in drawing order. Controls clipped out of a scroll view are left
        /// out.
        /// </summary>
        public static IReadOnlyList<Drawn> LastFrame { get; private set; } = new List<Drawn>();

        /// <summary>
        /// A mouse click at screen pixel (x, y) from the top-left, delivered in the next frame.
        /// </summary>
        public static void Click(float x, float y) => _pendingClick = new Vector2(x, y);

        /// <summary>
        /// The mouse wheel turns by delta pixels (down is positive) over screen pixel (x, y), in the
        /// next frame.
        /// </summary>
        public static void Scroll(float x, float y, float delta) => _pendingScroll = (new Vector2(x, y), delta);

        internal static void ClearPending() => (_pendingClick, _pendingScroll) = (null, null);

        internal static void BeginFrame()
        {
            Current.Clear();
            Scrolls.Clear();
        }

        internal static void EndFrame() => LastFrame = new List<Drawn>(Current);

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Record("button", text, position) && TakeClick(position, out _);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content.text, style);

        public static bool Toggle(Rect position, bool value, string text)
        {
            return Record("toggle", (value ? "[x]" : "[ ]") + text, position) && TakeClick(position, out _) ? !value : value;
        }

        /// <summary>
        /// A click on the slider sets the value at the clicked point.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (!Record("slider", value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), position) || !TakeClick(position, out Vector2 click)) return value;
            Rect screen = ToScreen(position);
            return Mathf.Lerp(leftValue, rightValue, (click.x - screen.x) / Mathf.Max(1f, screen.width));
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Rect screen = ToScreen(position);
            Rect clip = Scrolls.Count > 0 ? Intersect(Scrolls.Peek().clip, screen) : screen;
            if (_pendingScroll is var (at, delta) && clip.Contains(at))
            {
                // The view scrolls between 0 and the content height less its own height.
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + delta, 0f, Mathf.Max(0f, viewRect.height - position.height));
                _pendingScroll = null;
            }

            Scrolls.Push((new Vector2(screen.x - scrollPosition.x, screen.y - scrollPosition.y), clip));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (Scrolls.Count > 0) Scrolls.Pop();
        }

        private static Rect ToScreen(Rect r)
        {
            if (Scrolls.Count == 0) return r;
            Vector2 offset = Scrolls.Peek().offset;
            return new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x);
            float y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        /// <summary>
        /// Records the control when any of it is visible, and says whether it is.
        /// </summary>
        private static bool Record(string kind, string text, Rect position)
        {
            Rect screen = ToScreen(position);
            if (Scrolls.Count > 0)
            {
                Rect visible = Intersect(Scrolls.Peek().clip, screen);
                if (visible.width <= 0f || visible.height <= 0f) return false;
            }

            Current.Add(new Drawn(kind, text, screen));
            return true;
        }

        private static bool TakeClick(Rect position, out Vector2 click)
        {
            click = _pendingClick ?? default;
            if (_pendingClick == null || !ToScreen(position).Contains(click)) return false;
            if (Scrolls.Count > 0 && !Scrolls.Peek().clip.Contains(click)) return false;
            _pendingClick = null;
            return true;
        }
    }
}
