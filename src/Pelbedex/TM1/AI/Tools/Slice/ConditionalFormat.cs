/*
 * Turns the assistant's conditional formatting request JSON into a validated CfPlan of Excel
 * operator values and BGR color integers, without touching any workbook. Parse walks each
 * ruleArray object, maps its operator with MapOperator and reads its operands with ReadOperand. It
 * builds each font/fill set with ReadFormat, which resolves colors through ResolveColor and
 * BgrFromRgb. Every validation problem surfaces as a CfParseException whose message names the rule
 * or section, so one bad entry rejects the whole request instead of yielding a partial plan. An
 * optional elseFormat is kept only when it sets something.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// The conditionalFormattingTool input parser — formats cell VALUES where
    /// a condition holds. Maps operator names to Excel's condition operator
    /// values and color names or hex strings to Excel BGR integers, and
    /// validates the rules, with no Excel side effect.
    /// </summary>
    public static class ConditionalFormat
    {
        /// <summary>
        /// Thrown when the conditionalFormattingTool input is malformed.
        /// </summary>
        public class CfParseException : Exception
        {
            /// <summary>
            /// Every message raised in this class begins with "CF function:".
            /// </summary>
            public CfParseException(string message) : base(message) { }
        }

        /// <summary>
        /// A single font/fill set. Color values are already resolved to
        /// Excel BGR integers by <see cref="ResolveColor"/>.
        /// </summary>
        public class CfFormat
        {
            /// <summary>
            /// Null means the attribute is left unset, since ReadFormat assigns only the keys
            /// present in the input.
            /// </summary>
            public int? FillColor;
            public int? FontColor;
            public bool? Bold;
            public bool? Italic;

            /// <summary>
            /// True when no key was given, which Parse treats as a rule with nothing to apply.
            /// </summary>
            public bool IsEmpty => FillColor == null && FontColor == null && Bold == null && Italic == null;
        }

        public class CfRule
        {
            /// <summary>
            /// Holds the numeric XlFormatConditionOperator value returned by MapOperator, not the
            /// enum itself.
            /// </summary>
            public int Operator;
            /// <summary>First operand for comparison operators; not used otherwise.</summary>
            public string Value1;
            /// <summary>Second operand; non-null only for between/notBetween.</summary>
            public string Value2;
            /// <summary>
            /// Never empty once Parse has added the rule.
            /// </summary>
            public CfFormat Format;
        }

        /// <summary>
        /// The fully-parsed conditionalFormattingTool input — one entry per
        /// ruleArray rule, plus the optional whole-range elseFormat default.
        /// </summary>
        public class CfPlan
        {
            /// <summary>
            /// Entries keep the ruleArray order; entries that are not objects are skipped and not
            /// counted.
            /// </summary>
            public List<CfRule> Rules = new List<CfRule>();
            /// <summary>
            /// Null when elseFormat is absent or sets nothing.
            /// </summary>
            public CfFormat Else;
        }

        /// <summary>
        /// Maps an operator string (NL or symbolic, case-insensitive) to the
        /// Interop operator constant's value, or throws if unknown:
        /// greater=5, less=6, greaterEqual=7, lessEqual=8, equal=3,
        /// notEqual=4, between=1, notBetween=2.
        /// </summary>
        public static int MapOperator(string op)
        {
            // Null, empty and whitespace-only operators are rejected before the lookup.
            if (string.IsNullOrWhiteSpace(op))
            {
                throw new CfParseException("CF function: operator is empty — expected one of greater, less, equal, notEqual, greater_equal, less_equal, between, notBetween (or a symbolic form like >, <, =, !=, >=, <=)");
            }
            // Trimming and lower-casing make " GreaterEqual " match "greaterequal". Word forms
            // match only as spelled in the cases, so an underscore is accepted only in
            // "not_between".
            string key = op.Trim().ToLowerInvariant();
            switch (key)
            {
                case "greater": case ">": return (int)XlFormatConditionOperator.xlGreater;
                case "less": case "<": return (int)XlFormatConditionOperator.xlLess;
                case "equal": case "=": case "==": return (int)XlFormatConditionOperator.xlEqual;
                case "notequal": case "!=": case "<>": return (int)XlFormatConditionOperator.xlNotEqual;
                case "greaterequal": case ">=": return (int)XlFormatConditionOperator.xlGreaterEqual;
                case "lessequal": case "<=": return (int)XlFormatConditionOperator.xlLessEqual;
                case "between": return (int)XlFormatConditionOperator.xlBetween;
                // The three spellings share one value. "not between" keeps its single inner space
                // because only outer whitespace is trimmed.
                case "notbetween": case "not_between": case "not between": return (int)XlFormatConditionOperator.xlNotBetween;
                default:
                    throw new CfParseException("CF function: unknown operator '" + op + "' — expected one of greater, less, equal, notEqual, greater_equal, less_equal, between, notBetween");
            }
        }

        /// <summary>
        /// Resolves a palette color name or a "#RRGGBB" hex string (with or
        /// without the leading '#') to an Excel BGR integer. Returns null for
        /// an unrecognized color.
        /// </summary>
        public static int? ResolveColor(string nameOrHex)
        {
            // Blank input returns null, the same as an unknown color. ReadFormat tests for
            // blankness first, so there a blank color means "unset" rather than an error.
            if (string.IsNullOrWhiteSpace(nameOrHex))
            {
                return null;
            }
            string s = nameOrHex.Trim();
            // Only one leading '#' is removed, so "##FF0000" keeps a '#' and fails the hex test.
            if (s.StartsWith("#"))
            {
                s = s.Substring(1);
            }
            // Hex literal: exactly 6 hex digits.
            if (s.Length == 6 && IsHexString(s))
            {
                // Each pair is a base-16 byte in R, G, B order. For "#FF8000", r=255, g=128 and
                // b=0, and BgrFromRgb gives 255 + 128*256 = 33023. The hex test comes before the
                // name lookup, so any six-hex-digit string is read as a color code.
                int r = int.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                int g = int.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                int b = int.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                return BgrFromRgb(r, g, b);
            }
            // Names are lower-cased, hyphens become spaces and runs of spaces collapse, so
            // "Light-Green" and "light   green" both become "light green".
            string name = string.Join(" ", s.ToLowerInvariant().Replace('-', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            switch (name)
            {
                // Each name yields a BGR value; for example, light green (198, 239, 206) gives 198
                // + 239*256 + 206*65536 = 13561798.
                case "light green": case "lightgreen": return BgrFromRgb(198, 239, 206);
                case "light red": case "lightred": return BgrFromRgb(255, 199, 206);
                case "light yellow": case "lightyellow": return BgrFromRgb(255, 235, 156);
                case "light blue": case "lightblue": return BgrFromRgb(221, 235, 247);
                // Only the spaced form is listed, though "light-orange" also reaches it after
                // normalization; "lightorange" returns null.
                case "light orange": return BgrFromRgb(252, 228, 214);
                case "light gray": case "light grey": case "lightgray": case "lightgrey": return BgrFromRgb(242, 242, 242);
                case "green": return BgrFromRgb(0, 176, 80);
                case "red": return BgrFromRgb(255, 0, 0);
                case "blue": return BgrFromRgb(0, 112, 192);
                case "orange": return BgrFromRgb(255, 153, 0);
                case "purple": return BgrFromRgb(112, 48, 160);
                case "yellow": return BgrFromRgb(255, 255, 0);
                case "gray": case "grey": return BgrFromRgb(166, 166, 166);
                case "white": return BgrFromRgb(255, 255, 255);
                case "black": return BgrFromRgb(0, 0, 0);
                // Unknown names return null, which ReadFormat turns into an error naming the field
                // and context.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Fully parses and validates a conditionalFormattingTool input
        /// (ruleArray entries and an optional elseFormat) into a
        /// <see cref="CfPlan"/>, with NO Excel side effect. A missing or
        /// unknown operator, a missing operand, an unrecognized color or a
        /// rule with nothing to format throws <see cref="CfParseException"/>,
        /// as does an input with no rules and no elseFormat.
        /// </summary>
        public static CfPlan Parse(JObject args)
        {
            // A null argument object is reported as JSON that could not be parsed.
            if (args == null)
            {
                throw new CfParseException("CF function: arguments could not be parsed as valid JSON");
            }

            var plan = new CfPlan();
            // A missing or non-array ruleArray is treated as having no rules, which leaves
            // elseFormat to supply the plan.
            var ruleArray = args["ruleArray"] as JArray;
            if (ruleArray != null)
            {
                foreach (var item in ruleArray)
                {
                    var obj = item as JObject;
                    // Entries that are strings, numbers or other non-objects are skipped silently
                    // rather than rejected.
                    if (obj == null)
                    {
                        continue;
                    }
                    string opText = (string)obj["operator"];
                    // A missing operator reaches MapOperator as null and throws the empty-operator
                    // error.
                    int op = MapOperator(opText);

                    var rule = new CfRule { Operator = op };
                    // Both operands are read before the operator decides which of them are
                    // required.
                    rule.Value1 = ReadOperand(obj["value1"]);
                    rule.Value2 = ReadOperand(obj["value2"]);
                    // Range operators need two operands; for example, {operator:"between",
                    // value1:10, value2:20} keeps "10" and "20". The order of the two values is
                    // not checked.
                    if (op == (int)XlFormatConditionOperator.xlBetween || op == (int)XlFormatConditionOperator.xlNotBetween)
                    {
                        if (rule.Value1 == null || rule.Value2 == null)
                        {
                            throw new CfParseException("CF function: operator '" + opText + "' requires both value1 and value2");
                        }
                    }
                    else if (rule.Value1 == null)
                    {
                        throw new CfParseException("CF function: operator '" + opText + "' requires value1");
                    }
                    else
                    {
                        // Because of this step, only range rules ever carry a Value2.
                        rule.Value2 = null; // not used for a single-operand operator
                    }

                    // A missing format object yields an empty CfFormat, which the emptiness check
                    // below then rejects.
                    rule.Format = ReadFormat(obj["format"] as JObject, "ruleArray entry '" + opText + "'");
                    if (rule.Format.IsEmpty)
                    {
                        throw new CfParseException("CF function: rule '" + opText + "' has no format (no fillColor/fontColor/fontBold/fontItalic) — nothing to apply");
                    }

                    plan.Rules.Add(rule);
                }
            }

            // Errors in elseFormat, such as an unknown color, throw just like rule errors, but an
            // empty elseFormat is ignored instead of rejected.
            var elseObj = args["elseFormat"] as JObject;
            if (elseObj != null)
            {
                var ef = ReadFormat(elseObj, "elseFormat");
                if (!ef.IsEmpty)
                {
                    plan.Else = ef;
                }
            }

            // For example, an empty ruleArray with elseFormat {} fails here, while the same
            // ruleArray with elseFormat {fillColor:"red"} succeeds with zero rules.
            if (plan.Rules.Count == 0 && plan.Else == null)
            {
                throw new CfParseException("CF function: nothing to apply — provide at least one non-empty ruleArray entry or a non-empty elseFormat");
            }

            return plan;
        }

        private static CfFormat ReadFormat(JObject f, string context)
        {
            var fmt = new CfFormat();
            // A null format returns a CfFormat with everything unset rather than throwing, which
            // leaves the decision to the caller.
            if (f == null)
            {
                return fmt;
            }
            // Fill and font colors are validated independently, and a blank string counts as not
            // given.
            string fillText = (string)f["fillColor"];
            if (!string.IsNullOrWhiteSpace(fillText))
            {
                int? fill = ResolveColor(fillText);
                if (fill == null)
                {
                    throw new CfParseException("CF function: unrecognized fillColor '" + fillText + "' in " + context);
                }
                fmt.FillColor = fill;
            }
            string fontText = (string)f["fontColor"];
            if (!string.IsNullOrWhiteSpace(fontText))
            {
                int? font = ResolveColor(fontText);
                if (font == null)
                {
                    throw new CfParseException("CF function: unrecognized fontColor '" + fontText + "' in " + context);
                }
                fmt.FontColor = font;
            }
            // The presence of the key is what sets Bold, so fontBold:false records an explicit
            // false rather than leaving Bold unset.
            if (f["fontBold"] != null)
            {
                try { fmt.Bold = (bool)f["fontBold"]; }
                catch (Exception) { throw new CfParseException("CF function: fontBold must be true or false in " + context); }
            }
            if (f["fontItalic"] != null)
            {
                try { fmt.Italic = (bool)f["fontItalic"]; }
                catch (Exception) { throw new CfParseException("CF function: fontItalic must be true or false in " + context); }
            }
            return fmt;
        }

        /// <summary>
        /// Reads an operand token as a display string, tolerating number or
        /// string JSON. Returns null for a missing/empty value; other strings
        /// are returned trimmed.
        /// </summary>
        private static string ReadOperand(JToken t)
        {
            // A missing key and an explicit JSON null both mean there is no operand.
            if (t == null || t.Type == JTokenType.Null)
            {
                return null;
            }
            // Numbers go through double and invariant formatting, so 1000 becomes "1000" and 2.5
            // becomes "2.5" whatever the current culture's decimal separator is.
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                return ((double)t).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Other tokens are cast to string. Whitespace-only text counts as missing, so "  "
            // fails the checks that require an operand.
            string s = (string)t;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary>
        /// Packs red into the low byte and blue into the third byte; pure blue (0, 0, 255) gives
        /// 255 &lt;&lt; 16 = 16711680.
        /// </summary>
        private static int BgrFromRgb(int r, int g, int b)
        {
            return r + (g << 8) + (b << 16);
        }

        private static bool IsHexString(string s)
        {
            // Uri.IsHexDigit accepts 0-9, a-f and A-F, so both letter cases pass. The caller has
            // already required exactly six characters.
            foreach (char c in s)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
