// Stand-in for the Unity engine's immediate-mode GUI: it records what each OnGUI draws for the host to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum TextClipping
    {
        Overflow
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        // One thing drawn: a texture or a label, with the matrix in force.
        public sealed class DrawnItem
        {
            public string Kind;        // "texture" or "label"
            public Rect Rect;
            public string Text;
            public Texture Texture;
            public Matrix4x4 Matrix;

            // The matrix's turn about the screen's z axis, in degrees (clockwise on screen).
            public float Angle => (float)(Math.Atan2(Matrix.m10, Matrix.m00) * 180.0 / Math.PI);
        }

        private static GUISkin s_skin;

        // Host-facing: what the last OnGUI drew, in order.
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin => s_skin ??= new GUISkin();

        // Called by the engine before each frame's OnGUI.
        internal static void BeginFrame()
        {
            Drawn.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        // Clears every static.
        public static void Reset()
        {
            BeginFrame();
            s_skin = null;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Record("texture", position, null, image);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Record("texture", position, null, image);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("label", position, text, null);
        }

        private static void Record(string kind, Rect rect, string text, Texture texture)
        {
            Drawn.Add(new DrawnItem { Kind = kind, Rect = rect, Text = text, Texture = texture, Matrix = matrix });
        }
    }

    public static class GUIUtility
    {
        // Turns what is drawn next by angle degrees (clockwise on screen) about the pivot.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float rad = angle * Mathf.Deg2Rad;
            float c = (float)Math.Cos(rad);
            float s = (float)Math.Sin(rad);
            // The turn about the pivot, put in front of the matrix in force: only its first two rows change.
            float tx = pivotPoint.x - (c * pivotPoint.x) + (s * pivotPoint.y);
            float ty = pivotPoint.y - (s * pivotPoint.x) - (c * pivotPoint.y);
            Matrix4x4 m = GUI.matrix, r = m;
            r.m00 = (c * m.m00) - (s * m.m10) + (tx * m.m30);
            r.m01 = (c * m.m01) - (s * m.m11) + (tx * m.m31);
            r.m02 = (c * m.m02) - (s * m.m12) + (tx * m.m32);
            r.m03 = (c * m.m03) - (s * m.m13) + (tx * m.m33);
            r.m10 = (s * m.m00) + (c * m.m10) + (ty * m.m30);
            r.m11 = (s * m.m01) + (c * m.m11) + (ty * m.m31);
            r.m12 = (s * m.m02) + (c * m.m12) + (ty * m.m32);
            r.m13 = (s * m.m03) + (c * m.m13) + (ty * m.m33);
            GUI.matrix = r;
        }
    }
}
