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
        // One thing drawn: a texture or a label, with the colour and matrix in force.
        public sealed class DrawnItem
        {
            public string Kind;        // "texture" or "label"
            public Rect Rect;
            public string Text;
            public Texture Texture;
            public GUIStyle Style;
            public Color Color;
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
            Record("texture", position, null, image, null);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Record("texture", position, null, image, null);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("label", position, text, null, style);
        }

        private static void Record(string kind, Rect rect, string text, Texture texture, GUIStyle style)
        {
            Drawn.Add(new DrawnItem { Kind = kind, Rect = rect, Text = text, Texture = texture, Style = style, Color = color, Matrix = matrix });
        }

        internal static Matrix4x4 Multiply(Matrix4x4 a, Matrix4x4 b)
        {
            float[,] x = ToArray(a);
            float[,] y = ToArray(b);
            float[,] r = new float[4, 4];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        r[i, j] += x[i, k] * y[k, j];
                    }
                }
            }
            return new Matrix4x4
            {
                m00 = r[0, 0], m01 = r[0, 1], m02 = r[0, 2], m03 = r[0, 3],
                m10 = r[1, 0], m11 = r[1, 1], m12 = r[1, 2], m13 = r[1, 3],
                m20 = r[2, 0], m21 = r[2, 1], m22 = r[2, 2], m23 = r[2, 3],
                m30 = r[3, 0], m31 = r[3, 1], m32 = r[3, 2], m33 = r[3, 3]
            };
        }

        private static float[,] ToArray(Matrix4x4 m)
        {
            return new float[,]
            {
                { m.m00, m.m01, m.m02, m.m03 },
                { m.m10, m.m11, m.m12, m.m13 },
                { m.m20, m.m21, m.m22, m.m23 },
                { m.m30, m.m31, m.m32, m.m33 }
            };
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
            Matrix4x4 to = Matrix4x4.identity;
            to.m03 = pivotPoint.x;
            to.m13 = pivotPoint.y;
            Matrix4x4 back = Matrix4x4.identity;
            back.m03 = -pivotPoint.x;
            back.m13 = -pivotPoint.y;
            Matrix4x4 turn = Matrix4x4.identity;
            turn.m00 = c;
            turn.m01 = -s;
            turn.m10 = s;
            turn.m11 = c;
            GUI.matrix = GUI.Multiply(GUI.Multiply(GUI.Multiply(to, turn), back), GUI.matrix);
        }
    }
}
