// Stand-in for Unity's immediate-mode GUI, drawn as text. Each draw pass has a screen name and numbers
// its input controls from 1; the host presses or sets a control, which takes effect on that screen's
// next draw, and reads the last text of a screen.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public class GUILayoutOption
    {
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public Vector2 contentOffset;
        public RectOffset padding;
        public RectOffset margin;
        public TextAnchor alignment;
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// This stub does nothing here, so a window never moves; in Unity it lets the user drag the
        /// window by that area.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        private static string s_Screen;
        private static int s_Control;
        private static int s_Horizontal;
        private static readonly List<string> s_Line = new List<string>();
        private static readonly StringBuilder s_Text = new StringBuilder();
        private static readonly Dictionary<string, string> s_Pending = new Dictionary<string, string>();

        /// <summary>Host side: the last text drawn on each screen.</summary>
        public static readonly Dictionary<string, string> Screens = new Dictionary<string, string>();

        public static void BeginScreen(string screen)
        {
            s_Screen = screen;
            s_Control = 0;
            s_Horizontal = 0;
            s_Line.Clear();
            s_Text.Clear();
        }

        public static void EndScreen()
        {
            Flush();
            Screens[s_Screen] = s_Text.ToString();
        }

        /// <summary>Host side: a button returns true, a toggle flips, on the screen's next draw.</summary>
        public static void Press(string screen, int control) => s_Pending[screen + ":" + control] = null;

        /// <summary>Host side: a field, toggle or slider returns this value on the screen's next draw.</summary>
        public static void Set(string screen, int control, string value) => s_Pending[screen + ":" + control] = value;

        private static bool Next(out string value) => s_Pending.Remove(s_Screen + ":" + ++s_Control, out value);

        private static void Add(string item)
        {
            s_Line.Add(item);
            if (s_Horizontal == 0)
                Flush();
        }

        private static void Flush()
        {
            if (s_Line.Count > 0)
                s_Text.AppendLine(string.Join("  ", s_Line));
            s_Line.Clear();
        }

        public static void Label(string text, params GUILayoutOption[] options) => Add(text);

        /// <summary>
        /// This stub ignores the style.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Add(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            bool pressed = Next(out _);
            Add($"[{s_Control} {text}]");
            return pressed;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            if (Next(out string typed))
                text = typed ?? text;
            Add($"[{s_Control}: {text}]");
            return text;
        }

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            if (Next(out string typed))
                password = typed ?? password;
            Add($"[{s_Control}: {new string(maskChar, password.Length)}]");
            return password;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (Next(out string set))
                value = set == null ? !value : bool.Parse(set);
            Add($"[{s_Control}: {(value ? "x" : " ")}] {text}");
            return value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (Next(out string set) && set != null)
                value = Mathf.Clamp(float.Parse(set, CultureInfo.InvariantCulture), leftValue, rightValue);
            Add($"[{s_Control}: {value} of {leftValue}..{rightValue}]");
            return value;
        }

        public static void Space(float pixels)
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            Flush();
            s_Horizontal++;
        }

        public static void EndHorizontal()
        {
            if (--s_Horizontal == 0)
                Flush();
        }

        /// <summary>
        /// Vertical groups do nothing in this stub. Items outside a horizontal group get a line
        /// each anyway.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>
        /// The scroll position comes back unchanged, so the view never scrolls in this stub.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        /// <summary>
        /// This stub runs the window function at once and returns the rect unchanged, whereas in
        /// Unity the returned rect can move when the user drags the window.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Flush();
            s_Text.AppendLine($"== {text} == {screenRect}");
            func(id);
            Flush();
            return screenRect;
        }

        /// <summary>
        /// Layout options carry no size in this stub and change nothing in the drawn text.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }
}
