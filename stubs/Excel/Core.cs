// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: the Office types it uses (Microsoft.Office.Core).
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1 }
    public enum MsoTriState { msoTrue = -1 }
    public enum MsoVerticalAnchor { msoAnchorMiddle = 3 }
    public enum MsoParagraphAlignment { msoAlignCenter = 2 }

    public class TextFrame2
    {
        public TextRange2 TextRange { get; } = new TextRange2();
        public MsoVerticalAnchor VerticalAnchor { get; set; }
    }

    public class TextRange2
    {
        public Font2 Font { get; } = new Font2();
        public ParagraphFormat2 ParagraphFormat { get; } = new ParagraphFormat2();
    }

    public class Font2
    {
        public MsoTriState Bold { get; set; }
        public MsoTriState Italic { get; set; }
        public string Name { get; set; }
        public float Size { get; set; }
        public FillFormat Fill { get; } = new FillFormat();
    }

    public class ParagraphFormat2
    {
        public MsoParagraphAlignment Alignment { get; set; }
    }

    public class FillFormat
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    // A workbook's document properties by name; reading one that is not there throws, as in Excel.
    public class DocumentProperties
    {
        internal readonly Dictionary<string, DocumentProperty> Items = new Dictionary<string, DocumentProperty>(StringComparer.OrdinalIgnoreCase);
        public DocumentProperty this[object Index] => Items[Convert.ToString(Index)];
    }

    public class DocumentProperty
    {
        public dynamic Value { get; set; }
    }
}
