/*
 * Reads worksheet formulas of the TM1 functions: the argument texts of a call, the arguments as
 * Excel evaluates them (cached per formula in AddIn.DBParametersCached), and the cube-cell request
 * (DBFormula) that a DBR/DBRW or DBH/DBHW call names: its first argument is "instance:cube", then
 * one element per cube dimension (DBR) or dimension/element pairs (DBH).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.DB;
using Pelbedex.TM1.UDF;

namespace Pelbedex.TM1
{
    public static class FunctionHelper
    {
        private static readonly Localization.ResourceText texts = new Localization.ResourceText("Pelbedex.TM1.FunctionHelper");

        /// <summary>The text a TM1 function answers when its server is not connected; from a resource that is not in this repository (null).</summary>
        public static string ErrorConnect() => texts.Read(nameof(ErrorConnect));

        /// <summary>The cell whose worksheet function is computing.</summary>
        public static ExcelCell CallingCell()
        {
            Range cell = (Range)((Application)ExcelDnaUtil.Application).Caller;
            return new ExcelCell { WorksheetName = cell.Worksheet.Name, Address = cell.Address[false, false], Row = cell.Row, Column = cell.Column };
        }

        /// <summary>The argument texts of the formula's outer call; a quoted text loses its quotes.</summary>
        public static List<string> ExtractFormulaParameters(string formula)
        {
            return RawArguments(formula).ConvertAll(Unquote);
        }

        /// <summary>The arguments as Excel evaluates them.</summary>
        public static List<string> ExtractFormulaParameters(Application app, string formula)
        {
            return ExtractFormulaParametersEvaluated(app, formula);
        }

        /// <summary>
        /// Each argument evaluated by Excel: a text or number as written, a reference as the
        /// value of its cell, an error as ExcelError.ExcelErrorValue's name.
        /// </summary>
        public static List<string> ExtractFormulaParametersEvaluated(Application app, string formula)
        {
            var raw = ExtractFormulaParameters(formula);
            var texts = RawArguments(formula);
            var result = new List<string>();
            for (int i = 0; i < texts.Count; i++)
            {
                string text = texts[i].Trim();
                if (text.StartsWith("\"") || text == "" || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    result.Add(raw[i]);
                    continue;
                }
                object value = app.Evaluate(text);
                if (value is Range range)
                {
                    value = range.Value2;
                }
                result.Add(value is int ? ExcelError.ExcelErrorValue.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return result;
        }

        public static List<string> ExtractFormulaParametersEvaluatedCache(Application app, string formula)
        {
            if (!AddIn.DBParametersCached.TryGetValue(formula, out List<string> parameters))
            {
                parameters = ExtractFormulaParametersEvaluated(app, formula);
                AddIn.DBParametersCached[formula] = parameters;
            }
            return parameters;
        }

        public static DBFormula BuildDBFormula(FunctionType type, List<string> parameters, object value)
        {
            int colon = parameters[0].IndexOf(':');
            string instance = parameters[0].Substring(0, colon);
            string cube = parameters[0].Substring(colon + 1);
            string[] elements = parameters.GetRange(1, parameters.Count - 1).ToArray();
            DBFormula formula = type == FunctionType.DBH || type == FunctionType.DBHW
                ? DBFormula.FromDBH(instance, cube, elements)
                : DBFormula.FromDBR(instance, cube, elements);
            formula.Value = value;
            return formula;
        }

        /// <summary>A set of elements in braces, {a, b}, names several members; any other text one.</summary>
        public static IEnumerable<string> SplitMembers(string element)
        {
            string text = element.Trim();
            if (text.StartsWith("{") && text.EndsWith("}"))
            {
                foreach (string member in text.Substring(1, text.Length - 2).Split(','))
                {
                    yield return member.Trim();
                }
            }
            else
            {
                yield return element;
            }
        }

        /// <summary>"hierarchy:element" gives both parts; a plain element name one.</summary>
        public static string[] SplitHierarchyElement(string member)
        {
            return member.Split(new[] { ':' }, 2);
        }

        /// <summary>A virtual consolidation body such as "a + b - c": its members and the operators between them.</summary>
        public static VirtualConsolidation SplitConsolidation(string text)
        {
            string[] parts = Regex.Split(text, @"\s*([+\-*/])\s*");
            var consolidation = new VirtualConsolidation { Members = new List<string>(), Separators = new List<string>() };
            for (int i = 0; i < parts.Length; i++)
            {
                (i % 2 == 0 ? consolidation.Members : consolidation.Separators).Add(parts[i].Trim());
            }
            return consolidation;
        }

        /// <summary>A range's values (a 2-D array) as CSV: a line per row; a field with a comma, quote or line break is quoted.</summary>
        public static string ConvertExcelArrayToCSV(object values)
        {
            var array = (Array)values;
            var lines = new List<string>();
            for (int row = array.GetLowerBound(0); row <= array.GetUpperBound(0); row++)
            {
                var fields = new List<string>();
                for (int column = array.GetLowerBound(1); column <= array.GetUpperBound(1); column++)
                {
                    string text = Convert.ToString(array.GetValue(row, column), CultureInfo.InvariantCulture);
                    fields.Add(text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"");
                }
                lines.Add(string.Join(",", fields));
            }
            return string.Join("\n", lines);
        }

        private static List<string> RawArguments(string formula)
        {
            var texts = new List<string>();
            int open = formula.IndexOf('(');
            int close = formula.LastIndexOf(')');
            if (open < 0 || close < open)
            {
                return texts;
            }
            string arguments = formula.Substring(open + 1, close - open - 1);
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < arguments.Length; i++)
            {
                char c = arguments[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && (c == '(' || c == '{')) depth++;
                else if (!quoted && (c == ')' || c == '}')) depth--;
                else if (!quoted && depth == 0 && c == ',') { texts.Add(arguments.Substring(start, i - start)); start = i + 1; }
            }
            if (arguments.Trim().Length > 0 || texts.Count > 0)
            {
                texts.Add(arguments.Substring(start));
            }
            return texts;
        }

        private static string Unquote(string text)
        {
            text = text.Trim();
            return text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2).Replace("\"\"", "\"") : text;
        }

        /// <summary>Empties the per-formula cache of evaluated arguments, so the next read evaluates them again.</summary>
        public static void ClearArgumentEvaluationCache()
        {
            AddIn.DBParametersCached.Clear();
        }

        /// <summary>The kind of the TM1 function that the formula (or a call fragment without "=") starts with; NONE for any other.</summary>
        public static FunctionType CheckFormulaType(string formula)
        {
            string text = (formula ?? "").TrimStart('=', ' ');
            int open = text.IndexOf('(');
            return open > 0 && Enum.TryParse(text.Substring(0, open).Trim(), true, out FunctionType type) && type.ToString() == text.Substring(0, open).Trim().ToUpperInvariant() ? type : FunctionType.NONE;
        }

        /// <summary>The members of a virtual consolidation body without their brackets: "[a] + [b]" gives a, b.</summary>
        public static IList<string> SplitConsolidationTrimBrackets(string text)
        {
            return SplitConsolidation(text).Members.ConvertAll(member => member.Trim('[', ']'));
        }

        /// <summary>Logs that the server could not be reached and gives the connect error value.</summary>
        public static string ErrorConnect(string instance)
        {
            AddIn.Error("Could not connect to the TM1 server '{0}'", instance);
            return ErrorConnect();
        }
    }
}
