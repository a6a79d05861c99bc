/*
 * Registers a confirmation-gated write tool that adds cell-value conditional formats to a range,
 * and runs it. Register passes the definition and a handler to the executor. Add checks the
 * arguments on the calling thread, then hands the Excel work to Run, which queues it as a macro so
 * the range is resolved and FormatConditions are changed on Excel's thread. Each rule is
 * normalised through numFrom, MapOp and GetNullableBool. A rule that fails a check is skipped, and
 * the call fails only when no rule was applied or the queued work throws.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    /// <summary>
    /// Formato condicional nativo de Excel sobre un rango, mediante Range.FormatConditions.
    /// </summary>
    public static class ConditionalFormatTools
    {
        /// <summary>
        /// The JSON schema is only what the assistant is shown; Add re-checks every field itself,
        /// since the schema is not enforced here.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            exec.AddTool(new ToolDefinition
            {
                Name = "kairon_add_conditional_format",
                Description =
                    "Aplica formato condicional a un rango usando FormatConditions nativo de Excel " +
                    "(nivel de celda, no de fila). Cada regla just-in-time pinta las celdas de un color " +
                    "y/o las pone en negrita cuando se cumple una condición sobre el valor de la celda. " +
                    "Usa esto para amarillo/rojo/verde automático según reglas del negocio (p.ej. 'muestra " +
                    "en amarillo cualquier celda entre 0 y 100'). Reemplaza las reglas existentes salvo " +
                    "append=true. Operadores: lt, le, gt, ge, eq, ne (mayor/menor que valor literal) o " +
                    "between (range; requiere value Y value2). Colores en #RRGGBB.",
                Parameters = JObject.Parse(@"{
  ""type"":""object"",
  ""properties"":{
    ""range"":{""type"":""string"",""description"":""A1, Sheet!A1:C3, o [Sheet]A1:C3.""},
    ""rules"":{""type"":""array"",""items"":{""type"":""object"",""properties"":{
         ""op"":{""type"":""string"",""description"":""lt|le|gt|ge|eq|ne (con value) o between (con value y value2)""},
         ""value"":{""type"":""number""},
         ""value2"":{""type"":""number"",""description"":""segundo límite, solo si op=between""},
         ""fillColor"":{""type"":""string"",""description"":""#RRGGBB o AARRGGBB""},
         ""fontColor"":{""type"":""string"",""description"":""#RRGGBB o AARRGGBB""},
         ""fontBold"":{""type"":""boolean"",""default"":false}},
      ""required"":[""op"",""value""]}},
    ""append"":{""type"":""boolean"",""default"":false,""description"":""true=añade a las reglas existentes; false (defecto)=borra las que ya había antes de añadir las nuevas""}
  },
  ""required"":[""range"",""rules""]}"),
                RequiresConfirmation = true,
                Category = "write",
                HumanLabel = "Formatea condicionalmente"
            }, d => Add(d.Arguments));
        }

        private static Task<ToolResult> Add(JObject a)
        {
            string range = (string)a["range"];
            // An absent, null or unparseable append counts as true here, and that value decides
            // whether existing formats are deleted.
            bool clearExisting = !(GetNullableBool(a, "append") ?? false);
            JArray rules = a["rules"] as JArray;

            // These checks return a completed task before anything is queued to Excel, so a call
            // missing range or rules never touches the workbook.
            if (string.IsNullOrEmpty(range))
                return Task.FromResult(ToolResult.Fail("Debes indicar el rango ('range')."));
            if (rules == null || rules.Count == 0)
                return Task.FromResult(ToolResult.Fail("Debes indicar al menos una regla en 'rules'."));

            return Run(() =>
            {
                // Resolution happens inside the queued work because it reads the active workbook
                // and sheet; an unknown sheet throws, and Run turns that into a failed result.
                var target = ResolveRange(ExcelToolExecutor.GetExcelApplication(), range);

                // Delete runs before any new rule is added, so a later rule failure cannot restore
                // the deleted formats.
                if (clearExisting)
                    target.FormatConditions.Delete();

                var applied = 0;
                foreach (var rtok in rules)
                {
                    // Array items that are not objects, or that lack op or a numeric value, are
                    // skipped silently and simply not counted in applied.
                    var r = rtok as JObject;
                    if (r == null) continue;

                    var opStr = ((string)r["op"])?.Trim().ToLowerInvariant();
                    var val = numFrom(r, "value");
                    if (opStr == null || val == null) continue;

                    // An unrecognised op also skips the rule; MapOp's out values are then ignored.
                    if (!MapOp(opStr, out var op, out var isBetween)) continue;
                    // Invariant culture keeps the decimal point, so 0.5 becomes "0.5" regardless
                    // of the machine's number format.
                    var formulaStr = val.Value.ToString(CultureInfo.InvariantCulture);

                    FormatCondition fc;
                    // A between rule without a readable value2 is skipped, even though value was
                    // valid.
                    if (isBetween)
                    {
                        var val2 = numFrom(r, "value2");
                        if (val2 == null) continue;
                        fc = (FormatCondition)target.FormatConditions.Add(
                            Type: XlFormatConditionType.xlCellValue,
                            Operator: op,
                            Formula1: formulaStr,
                            Formula2: val2.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        fc = (FormatCondition)target.FormatConditions.Add(
                            Type: XlFormatConditionType.xlCellValue,
                            Operator: op,
                            Formula1: formulaStr);
                    }

                    // Colours are optional; a missing or unparseable string leaves that part of
                    // the format unset rather than failing the rule.
                    if (FormatTools.TryParseOleColor((string)r["fillColor"], out var fillOle))
                        fc.Interior.Color = fillOle;
                    if (FormatTools.TryParseOleColor((string)r["fontColor"], out var fontOle))
                        fc.Font.Color = fontOle;
                    // Bold is only ever set to true; false or absent leaves the font weight
                    // untouched.
                    if (GetNullableBool(r, "fontBold") ?? false)
                        fc.Font.Bold = true;

                    applied++;
                }

                // Reaching zero means every rule was skipped; any formats deleted above stay
                // deleted.
                if (applied == 0)
                    return ToolResult.Fail("Ninguna regla fue válida. Recuerda: op en {lt|le|gt|ge|eq|ne|between} necesita 'value'; between necesita además 'value2'.");

                return ToolResult.Ok($"Aplicadas {applied} regla(s) de formato condicional a {Address(target)}." + Pelbedex.TM1.AI.Tools.MdxForm.MdxFormLocator.LostOnRebuildNote(target));
            });
        }

        /// <summary>
        /// Traduce un operador suelto al XlFormatConditionOperator de Excel + si es rango.
        /// lt → xlLess, etc. Devuelve false si el op no se reconoce.
        /// </summary>
        private static bool MapOp(string s, out XlFormatConditionOperator op, out bool isBetween)
        {
            isBetween = false;
            switch (s)
            {
                case "lt":
                    op = XlFormatConditionOperator.xlLess; return true;
                case "le":
                    op = XlFormatConditionOperator.xlLessEqual; return true;
                case "gt":
                    op = XlFormatConditionOperator.xlGreater; return true;
                case "ge":
                    op = XlFormatConditionOperator.xlGreaterEqual; return true;
                case "eq":
                    op = XlFormatConditionOperator.xlEqual; return true;
                case "ne":
                    op = XlFormatConditionOperator.xlNotEqual; return true;
                case "between":
                    op = XlFormatConditionOperator.xlBetween; isBetween = true; return true;
                // The out parameter must be assigned on every path, so xlEqual is a placeholder;
                // the false return is what callers act on.
                default:
                    op = XlFormatConditionOperator.xlEqual;
                    return false;
            }
        }

        /// <summary>
        /// With no sheet name the active sheet is used; if the active sheet is not a worksheet, the
        /// as cast gives null and the call fails.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range ResolveRange(Microsoft.Office.Interop.Excel.Application app, string rangeArg)
        {
            WriteTools.SplitSheetAndLocal(rangeArg, out var sheetName, out var local);
            Microsoft.Office.Interop.Excel.Worksheet sheet;
            if (sheetName == null)
            {
                sheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet ??
                        throw new Exception("No hay una hoja activa.");
            }
            else
            {
                sheet = FindWorksheet(app, sheetName);
                if (sheet == null)
                    throw new Exception($"No encuentro la hoja '{sheetName}'.");
            }
            return sheet.Range[local];
        }

        /// <summary>
        /// Only the active workbook is searched, and names match ignoring case, so "sheet1" finds
        /// "Sheet1"; the first match wins.
        /// </summary>
        private static Worksheet FindWorksheet(Application app, string name)
        {
            var wb = app.ActiveWorkbook;
            if (wb == null) return null;
            foreach (Worksheet sh in wb.Worksheets)
                if (string.Equals(sh.Name, name, StringComparison.OrdinalIgnoreCase))
                    return sh;
            return null;
        }

        private static string Address(Microsoft.Office.Interop.Excel.Range r)
        {
            // Passing false, false gives a relative address such as "Hoja1!A1:C3"; if that fails,
            // the plain absolute address is returned without the sheet name.
            try { return $"{r.Worksheet.Name}!{r.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1)}"; }
            catch { return r.get_Address(); }
        }

        /// <summary>
        /// Returns null rather than false for missing or unreadable input, so each caller picks its
        /// own default with ??.
        /// </summary>
        private static bool? GetNullableBool(JObject a, string key)
        {
            var t = a[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            // Text is accepted too: "true" or "False" parse, while "yes" or "1" give null.
            return bool.TryParse(t.ToString(), out var b) ? b : (bool?)null;
        }

        /// <summary>
        /// Acepta un número JSON o un texto numérico ("5").
        /// </summary>
        private static double? numFrom(JObject a, string key)
        {
            var t = a[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            // JSON numbers convert directly; strings go through TryParse with NumberStyles.Any and
            // invariant culture, so "5" gives 5 and "1,000" gives 1000.
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) return (double)t;
            return double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }

        /// <summary>
        /// The returned task only ever completes with a result: exceptions from work become a
        /// failed ToolResult instead of a faulted task.
        /// </summary>
        private static Task<ToolResult> Run(Func<ToolResult> work)
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            // QueueAsMacro runs the delegate later on Excel's main thread in a macro context,
            // which is where object-model changes are allowed.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(work()); }
                catch (Exception ex) { tcs.SetResult(ToolResult.Fail("Error: " + ex.Message)); }
            });
            return tcs.Task;
        }
    }
}
