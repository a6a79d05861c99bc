// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: shapes (text boxes) and their formats.
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Shapes
    {
        readonly List<Shape> items = new List<Shape>();
        public int Count => items.Count;

        // double rather than float: callers pass Range positions (double) through dynamic, which Excel coerces.
        public Shape AddTextbox(MsoTextOrientation Orientation, double Left, double Top, double Width, double Height)
        {
            var shape = new Shape { Name = "TextBox " + (items.Count + 1) };
            items.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        internal string Text = "";
        internal Shape() { TextFrame = new TextFrame(this); }
        public string Name { get; set; }
        public string OnAction { get; set; }
        public TextFrame TextFrame { get; }
        public TextFrame2 TextFrame2 { get; } = new TextFrame2();
        public LineFormat Line { get; } = new LineFormat();
        public FillFormat Fill { get; } = new FillFormat();
    }

    public class ShapeRange
    {
        public LineFormat Line { get; } = new LineFormat();
    }

    public class TextFrame
    {
        readonly Shape shape;
        internal TextFrame(Shape shape) { this.shape = shape; }
        public Characters Characters(object Start = null, object Length = null) => new Characters(shape, Refs.Int(Start, 1), Refs.Missing(Length) ? (int?)null : Convert.ToInt32(Length));
    }

    // Length characters of the shape's text from Start (1-based); all of it by default.
    public class Characters
    {
        readonly Shape shape;
        readonly int start;
        readonly int? length;
        internal Characters(Shape shape, int start, int? length) { this.shape = shape; this.start = start; this.length = length; }

        public string Text
        {
            set
            {
                int from = Math.Min(start - 1, shape.Text.Length);
                shape.Text = shape.Text.Remove(from, Math.Min(length ?? shape.Text.Length, shape.Text.Length - from)).Insert(from, value);
            }
        }
    }

    public class FillFormat
    {
        internal string Picture;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public void UserPicture(string PictureFile) => Picture = PictureFile;
    }

    public class LineFormat
    {
        public float Weight { get; set; } = 0.75f;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public ColorFormat BackColor { get; } = new ColorFormat();
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }
}
