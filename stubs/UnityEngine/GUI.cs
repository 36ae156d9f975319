// Part of the stand-in for the Unity engine (not rebuilt; only the members the project calls, plus the driving part a host uses).
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class GUIContent
    {
        public GUIContent(Texture image)
        {
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        private static readonly GUIStyle _none = new GUIStyle();

        public GUIStyle()
        {
        }

        /// <summary>Copies every field, with a copy of normal.</summary>
        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            contentOffset = other.contentOffset;
            alignment = other.alignment;
        }

        public static GUIStyle none => _none;

        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public Vector2 contentOffset { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>Immediate mode without a renderer: nothing is drawn; buttons only report clicks.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>True in the frame where a touch ends, or mouse button 0 is released, inside
        /// position (GUI space: y down from the top of the screen).</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            foreach (var touch in Input.touches)
            {
                if (touch.phase == TouchPhase.Ended && position.Contains(toGui(touch.position)))
                {
                    return true;
                }
            }
            return Input.GetMouseButtonUp(0) && position.Contains(toGui(Input.mousePosition));
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        private static Vector2 toGui(Vector2 screen)
        {
            return new Vector2(screen.x, Screen.height - screen.y);
        }
    }
}
