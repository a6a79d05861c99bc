using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Schema → resolved CfPlan for the ConditionalFormatWorksheet tool.
    /// Walks operators case-insensitively, resolves colours against a fixed palette or hex codes, and
    /// validates the value-operator pairing.
    /// </summary>
    public static class ConditionalFormat
    {
        public class CfParseException : System.Exception
        {
            public CfParseException(string message) : base(message) { }
        }

        public class CfFormat
        {
            /// <summary>
            /// Null means the attribute is left unchanged, which is different from setting it to 0
            /// (black).
            /// </summary>
            public int? FillColor;    // BGR (Excel arg order)
            public int? FontColor;    // BGR
            public bool? Bold;
            public bool? Italic;

            /// <summary>
            /// An explicit false for Bold or Italic counts as a setting, so a format holding only
            /// "bold": false is not empty.
            /// </summary>
            public bool IsEmpty { get { return FillColor == null && FontColor == null && Bold == null && Italic == null; } }
        }

        public class CfRule
        {
            public int Operator;      // XlFormatConditionOperator
            public string Value1;     // first literal (or null)
            public string Value2;     // second literal (only for xlBetween / xlNotBetween, or null)
            public CfFormat Format;
        }

        public class CfPlan
        {
            public List<CfRule> Rules = new List<CfRule>();
            /// <summary>
            /// Else is only set when it has at least one formatting entry.
            /// </summary>
            public CfFormat Else;     // null if no else branch
        }

        /// <summary>Map a lower-cased operator name to its XlFormatConditionOperator integer.</summary>
        public static int MapOperator(string op)
        {
            if (string.IsNullOrWhiteSpace(op)) throw new CfParseException("operator is required");
            // Trimming and invariant lower-casing let "GreaterThan", " > " and "GREATER_THAN" all
            // map to the same code.
            string normalised = op.Trim().ToLowerInvariant();
            switch (normalised)
            {
                case "greaterthan":         case "greater_than":            case ">":   return 5; // xlGreater
                case "lessthan":            case "less_than":               case "<":   return 6; // xlLess
                case "between":                                                          return 1; // xlBetween
                case "notbetween":          case "not_between":                          return 2; // xlNotBetween
                case "equal":               case "==":  case "equals":      case "=":   return 3; // xlEqual
                case "notequal":            case "!=":  case "not_equal":               return 4; // xlNotEqual
                case "greaterthanorequal":  case "greater_than_or_equal":   case ">=":  return 7; // xlGreaterEqual
                case "lessthanorequal":     case "less_than_or_equal":      case "<=":  return 8; // xlLessEqual
                default:
                    throw new CfParseException("Unknown conditional-format operator: " + op);
            }
        }

        /// <summary>Resolve a colour name or six-digit hex into a BGR value for Excel. Empty or unknown input
        /// returns null.</summary>
        public static int? ResolveColor(string nameOrHex)
        {
            if (string.IsNullOrWhiteSpace(nameOrHex)) return null;

            string s = nameOrHex.Trim();
            // Only a single leading '#' is removed. Three-digit shorthand such as "#abc" fails the
            // length test, matches no name and returns null.
            if (s.StartsWith("#")) s = s.Substring(1);

            // Hex literal: 6 chars, all hex digits.
            if (s.Length == 6 && IsHex(s))
            {
                int r = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                int g = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                int b = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return Bgr(r, g, b);
            }

            // Named colours — case-insensitive match.
            string lower = s.ToLowerInvariant();
            switch (lower)
            {
                case "red":      return Bgr(255,   0,   0);
                case "green":    return Bgr(  0, 176,  80);
                case "blue":     return Bgr(  0, 112, 192);
                case "yellow":   return Bgr(255, 255,   0);
                case "orange":   return Bgr(255, 153,   0);
                case "gray":
                case "grey":     return Bgr(166, 166, 166);
                case "white":    return Bgr(255, 255, 255);
                case "black":    return Bgr(  0,   0,   0);
                case "purple":   return Bgr(112,  48, 160);
                // Null lets each caller report the colour with its own field and context.
                default:         return null; // unknown → caller surfaces as a validation error
            }
        }

        /// <summary>Parse a Claude tool-call args JObject into a CfPlan.
        /// Throws CfParseException for any validation issue (unknown operator, between/notBetween with only
        /// one value, unknown colour name, format with no entries).</summary>
        public static CfPlan Parse(JObject args)
        {
            if (args == null) throw new CfParseException("ConditionalFormatWorksheet args were null");

            var plan = new CfPlan();
            var rulesArr = args["rules"] as JArray;
            if (rulesArr != null)
            {
                foreach (var token in rulesArr)
                {
                    var obj = token as JObject;
                    // Entries that are not objects are skipped without error, so such entries
                    // contribute no rules.
                    if (obj == null) continue;

                    string opRaw = (string)obj["operator"];
                    int op = MapOperator(opRaw);
                    var rule = new CfRule { Operator = op };

                    // A missing value, an explicit null and a blank string all become null here,
                    // so the checks below treat them as absent.
                    rule.Value1 = LiteralText(obj["value1"]);
                    rule.Value2 = LiteralText(obj["value2"]);

                    // The values 1 and 2 are the xlBetween and xlNotBetween codes returned by
                    // MapOperator. These two operators need both bounds.
                    if (op == 1 /* xlBetween */ || op == 2 /* xlNotBetween */)
                    {
                        if (rule.Value1 == null || rule.Value2 == null)
                            throw new CfParseException("operator '" + opRaw + "' requires both value1 and value2");
                    }
                    else
                    {
                        if (rule.Value1 == null)
                            throw new CfParseException("operator '" + opRaw + "' requires value1");
                        // Single-value operators drop any value2 the caller sent, so a stray
                        // second literal never reaches the rule.
                        rule.Value2 = null;
                    }

                    // The context names the operator text rather than the rule's position, so two
                    // rules with the same operator give the same message.
                    rule.Format = ParseFormat(obj["format"] as JObject, "rules[" + opRaw + "].format");
                    // A rule with no format would match cells without changing their look, so it
                    // is rejected.
                    if (rule.Format.IsEmpty)
                        throw new CfParseException("rule [" + opRaw + "] must specify at least one of fillColor/fontColor/bold/italic");

                    plan.Rules.Add(rule);
                }
            }

            var elseObj = args["else"] as JObject;
            if (elseObj != null)
            {
                var elseFmt = ParseFormat(elseObj, "else");
                // An else format with no entries is dropped rather than rejected, unlike an empty
                // rule format.
                if (!elseFmt.IsEmpty) plan.Else = elseFmt;
            }

            // If both the rules and the else format are empty, the tool has nothing to apply.
            if (plan.Rules.Count == 0 && plan.Else == null)
                throw new CfParseException("at least one rule or an else format is required");

            return plan;
        }

        private static CfFormat ParseFormat(JObject fmt, string context)
        {
            var f = new CfFormat();
            if (fmt == null) return f;

            string fill = (string)fmt["fillColor"];
            // A blank colour string counts as not given, not as an unknown colour.
            if (!string.IsNullOrWhiteSpace(fill))
            {
                var c = ResolveColor(fill);
                if (c == null) throw new CfParseException("unknown fill color '" + fill + "' in " + context);
                f.FillColor = c;
            }
            string font = (string)fmt["fontColor"];
            if (!string.IsNullOrWhiteSpace(font))
            {
                var c = ResolveColor(font);
                if (c == null) throw new CfParseException("unknown font color '" + font + "' in " + context);
                f.FontColor = c;
            }
            if (fmt["bold"] != null) f.Bold = (bool?)fmt["bold"];
            if (fmt["italic"] != null) f.Italic = (bool?)fmt["italic"];

            return f;
        }

        // Numbers, strings, and booleans are accepted as literals: numbers go through ToString(invariant);
        // bools are unusual in conditional-format comparisons but are still accepted as text.
        private static string LiteralText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Integers and floats both pass through double and invariant formatting. The literal 5
            // becomes "5" and 1.5 becomes "1.5" whatever the machine's culture.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                return ((double)token).ToString(CultureInfo.InvariantCulture);
            string s = (string)token;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        // BGR = R + (G << 8) + (B << 16) — Excel's COM colour layout.
        private static int Bgr(int r, int g, int b) { return r + (g << 8) + (b << 16); }

        private static bool IsHex(string s)
        {
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
