/*
 * Defines cell and border style records whose unset fields are null, and lets one cell style be
 * layered over another. MergeWith builds a new CellStyle where each set field of the overlay wins,
 * and borders are combined by name.
 */
using System;
using System.Collections.Generic;
using Ex = Microsoft.Office.Interop.Excel;


// ReSharper disable once CheckNamespace
// ReSharper disable once InconsistentNaming
// ReSharper disable StringLiteralTypo


namespace App
{
    namespace ButtonMigration
    {
        #region Supporting

        internal sealed class CellStyle
        {
            #region Additional

            public CellStyle MergeWith(CellStyle other)
            {
                if (other == null)
                {
                    // The same instance comes back rather than a copy, so later edits to the
                    // result also change this style.
                    return this;
                }

                // A null field in other falls back to this one, e.g. FontSize 10 merged with null
                // gives 10.
                CellStyle result = new CellStyle
                {
                    FontSize = other.FontSize ?? FontSize,
                    FontWeight = other.FontWeight ?? FontWeight,
                    FontName = other.FontName ?? FontName,
                    LineSpacing = other.LineSpacing ?? LineSpacing,
                    Bold = other.Bold ?? Bold,
                    Italic = other.Italic ?? Italic,
                };

                foreach (KeyValuePair<string, BorderStyle> pair in Borders)
                {
                    // The BorderStyle objects themselves are shared between styles, not cloned.
                    result.Borders[pair.Key] = pair.Value;
                }
                // This loop runs second, so other's border "Left" replaces this style's "left"
                // entry.
                foreach (KeyValuePair<string, BorderStyle> pair in other.Borders)
                {
                    result.Borders[pair.Key] = pair.Value;
                }
                return result;
            }

            #endregion

            #region Properties

            public int? FontSize;
            public int? FontWeight;
            public string FontName;
            public double? LineSpacing;
            public bool? Bold;
            public bool? Italic;
            /// <summary>
            /// Border names match regardless of case.
            /// </summary>
            public Dictionary<string, BorderStyle> Borders = new Dictionary<string, BorderStyle>(StringComparer.OrdinalIgnoreCase);

            #endregion
        }

        internal sealed class BorderStyle
        {
            #region Properties

            public Ex.XlLineStyle LineStyle;
            public Ex.XlBorderWeight Weight;
            public int? ColorIndex;

            #endregion
        }

        #endregion
    }
}
