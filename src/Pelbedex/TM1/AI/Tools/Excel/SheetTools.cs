/*
 * Implements sheet-management tools for the active Excel workbook. Register adds seven tool
 * definitions to an ExcelToolExecutor, and each one is wired to a handler that Invoke queues on
 * Excel's macro thread and turns into a Task<ToolResult>. Any exception thrown inside a handler
 * becomes a failed result. Each handler reads its arguments from a JObject through Arg and
 * resolves sheets by case-insensitive name. Every handler except ActivateSheet first refuses a
 * workbook whose structure is protected. TryReadPlacement turns the before, after and position
 * arguments into Excel anchor objects, and ValidateSheetName checks new names against the
 * workbook's current sheet names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Messages = Localization.Messages;

    public static class SheetTools
    {
        /// <summary>
        /// Upper bound used by ValidateSheetName: a 31-character name passes, while a 32-character
        /// name fails and the message reports its length.
        /// </summary>
        public const int MaxSheetNameLength = 31;
        private const string PlacementParameters = "\"before\":{\"type\":\"string\",\"description\":\"place it before this sheet\"},\"after\":{\"type\":\"string\",\"description\":\"place it after this sheet\"},\"position\":{\"type\":\"string\",\"enum\":[\"start\",\"end\"],\"description\":\"place it first or last in the workbook\"}";
        /// <summary>
        /// Characters ValidateSheetName rejects anywhere in a name; the first one found by
        /// IndexOfAny is the one named in the error.
        /// </summary>
        private static readonly char[] InvalidSheetNameChars = { ':', '\\', '/', '?', '*', '[', ']' };
        /// <summary>
        /// The active workbook is looked up inside the queued action, so each call acts on
        /// whichever workbook is active when it runs. If no workbook is open, the call ends as a
        /// failed result. Every tool except ActivateSheet has RequiresConfirmation set.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yJ(),
                Description = Messages.yj(),
                Parameters = JObject.Parse(Messages.yK()),
                RequiresConfirmation = true,
                Category = Messages.xZ(),
                HumanLabel = Messages.yk()
            }, call => Invoke(() => AddSheets(ActiveWorkbook(), call.Arguments)));
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yL(),
                Description = Messages.yl(),
                Parameters = JObject.Parse(Messages.yM()),
                RequiresConfirmation = true,
                Category = Messages.xZ(),
                HumanLabel = Messages.ym()
            }, call => Invoke(() => RenameSheet(ActiveWorkbook(), call.Arguments)));
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yN(),
                Description = Messages.yn(),
                Parameters = JObject.Parse(Messages.yO()),
                RequiresConfirmation = true,
                Category = Messages.xZ(),
                HumanLabel = Messages.yo()
            }, call => Invoke(() => CopySheet(ActiveWorkbook(), call.Arguments)));
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yP(),
                Description = Messages.yp(),
                Parameters = JObject.Parse(Messages.yQ()),
                RequiresConfirmation = true,
                Category = Messages.xZ(),
                HumanLabel = Messages.yq()
            }, call => Invoke(() => MoveSheet(ActiveWorkbook(), call.Arguments)));
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yR(),
                Description = Messages.yr(),
                Parameters = JObject.Parse(Messages.yS()),
                RequiresConfirmation = true,
                Category = Messages.xZ(),
                HumanLabel = Messages.ys()
            }, call => Invoke(() => DeleteSheet(ActiveWorkbook(), call.Arguments)));
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yT(),
                Description = Messages.yt(),
                Parameters = JObject.Parse(Messages.yU()),
                RequiresConfirmation = true,
                Category = Messages.xZ(),
                HumanLabel = Messages.yu()
            }, call => Invoke(() => SetSheetVisibility(ActiveWorkbook(), call.Arguments)));
            exec.AddTool(new ToolDefinition
            {
                Name = Messages.yV(),
                Description = Messages.yv(),
                Parameters = JObject.Parse(Messages.yW()),
                RequiresConfirmation = false,
                Category = Messages.xZ(),
                HumanLabel = Messages.yw()
            }, call => Invoke(() => ActivateSheet(ActiveWorkbook(), call.Arguments)));
        }
        /// <summary>
        /// Adds one sheet per requested name, or one sheet with Excel's default name when none are
        /// given, since count is at least 1. All names are checked before anything is created. Each
        /// name is compared with the existing names plus the names already accepted, so a request
        /// like ["Q1", "q1"] fails without adding a sheet.
        /// </summary>
        public static ToolResult AddSheets(Excel.Workbook workbook, JObject args)
        {
            EnsureStructureUnprotected(workbook);
            var requested = RequestedNames(args);
            var existing = ExistingNames(workbook);
            foreach (var name in requested)
            {
                var reason = ValidateSheetName(name, existing);
                if (reason != null) return ToolResult.Fail(reason);
                existing.Add(name);
            }
            object before = null, after = null;
            string placementLabel;
            // Without placement arguments, new sheets go after the last sheet in the workbook.
            if (!TryReadPlacement(workbook, args, out before, out after, out placementLabel))
            {
                after = workbook.Sheets[workbook.Sheets.Count];
                placementLabel = Messages.yX();
            }
            // Captured before adding because adding a sheet makes it active; it is restored when
            // activation is not wanted.
            var previousActive = workbook.ActiveSheet;
            var added = new List<Excel.Worksheet>();
            var count = Math.Max(1, requested.Count);
            for (var i = 0; i < count; i++)
            {
                // After the first sheet, before is cleared and after becomes the sheet just added,
                // so requested names keep their order. For example, adding A, B, C after Sheet1
                // gives Sheet1, A, B, C.
                var sheet = (Excel.Worksheet)workbook.Worksheets.Add(before ?? Type.Missing, after ?? Type.Missing, Type.Missing, Type.Missing);
                if (i < requested.Count) sheet.Name = requested[i];
                added.Add(sheet);
                before = null;
                after = sheet;
            }
            // Only an explicit false keeps the previously active sheet; a missing or null value
            // activates the first added sheet.
            var activate = args?.Value<bool?>(Messages.yx()) != false;
            if (activate) added[0].Activate();
            else RestoreActiveSheet(previousActive);
            return ToolResult.Ok($"{Messages.uL()}{Names(added.Select(sheet => sheet.Name))}{Messages.du()}{placementLabel}{(activate ? $"{Messages.pD()}{Quote(added[0].Name)}{Messages.yy()}" : Messages.Io())}");
        }
        /// <summary>
        /// Renames the named sheet, or the active worksheet when no name is given. The sheet's own
        /// current name is skipped in the duplicate check, so changing only the case, such as
        /// "sales" to "Sales", is allowed.
        /// </summary>
        public static ToolResult RenameSheet(Excel.Workbook workbook, JObject args)
        {
            EnsureStructureUnprotected(workbook);
            var sheet = ResolveRequiredSheet(workbook, args);
            var newName = Arg(args, Messages.yZ());
            var oldName = sheet.Name;
            var reason = ValidateSheetName(newName, ExistingNames(workbook), oldName);
            if (reason != null) return ToolResult.Fail(reason);
            sheet.Name = newName;
            return ToolResult.Ok($"{Messages.yz()}{Quote(oldName)}{Messages.Tk()}{Quote(sheet.Name)}{Messages.Io()}");
        }
        /// <summary>
        /// Copies the source sheet, placing the copy directly after it by default. An optional new
        /// name is validated before copying, so an invalid name creates nothing.
        /// </summary>
        public static ToolResult CopySheet(Excel.Workbook workbook, JObject args)
        {
            EnsureStructureUnprotected(workbook);
            var source = ResolveRequiredSheet(workbook, args);
            var newName = Arg(args, Messages.yZ());
            if (newName.Length > 0)
            {
                var nameReason = ValidateSheetName(newName, ExistingNames(workbook));
                if (nameReason != null) return ToolResult.Fail(nameReason);
            }
            object before = null, after = null;
            string placementLabel;
            if (!TryReadPlacement(workbook, args, out before, out after, out placementLabel))
            {
                after = source;
                placementLabel = Messages.ZA() + Quote(source.Name);
            }
            // The copy is found afterwards as the first worksheet whose name was not present
            // before. Names are compared case-insensitively, as Excel compares sheet names.
            var namesBefore = new HashSet<string>(ExistingNames(workbook), StringComparer.OrdinalIgnoreCase);
            source.Copy(before ?? Type.Missing, after ?? Type.Missing);
            Excel.Worksheet copy = null;
            foreach (Excel.Worksheet candidate in workbook.Worksheets)
            {
                if (namesBefore.Contains(candidate.Name)) continue;
                copy = candidate;
                break;
            }
            // Fails when every worksheet name already existed before the copy.
            if (copy == null) return ToolResult.Fail(Messages.Za() + Quote(source.Name) + Messages.ZB());
            if (newName.Length > 0) copy.Name = newName;
            // Only a visible copy is activated, and the closing text differs by the copy's
            // visibility.
            if (IsVisibleWorksheet(copy)) copy.Activate();
            return ToolResult.Ok($"{Messages.Zb()}{Quote(source.Name)}{Messages.Tk()}{Quote(copy.Name)}{Messages.du()}{placementLabel}{(IsVisibleWorksheet(copy) ? Messages.Zc() : Messages.ZC())}");
        }
        /// <summary>
        /// Unlike add and copy, a move has no default place, so it fails when no placement
        /// arguments are given.
        /// </summary>
        public static ToolResult MoveSheet(Excel.Workbook workbook, JObject args)
        {
            EnsureStructureUnprotected(workbook);
            var target = ResolveRequiredSheet(workbook, args);
            object before, after;
            string placementLabel;
            if (!TryReadPlacement(workbook, args, out before, out after, out placementLabel))
                return ToolResult.Fail(Messages.ZD() + Quote(target.Name) + Messages.Zd());
            // Using the sheet itself as the anchor is refused, checked both by reference and by
            // case-insensitive name.
            if (ReferenceEquals(before, target) || ReferenceEquals(after, target) || NameEquals(before, target) || NameEquals(after, target))
                return ToolResult.Fail(Messages.ZE());
            target.Move(before ?? Type.Missing, after ?? Type.Missing);
            return ToolResult.Ok($"{Messages.uX()}{Quote(target.Name)}{Messages.du()}{placementLabel.Replace(Messages.Ze(), Messages.ZF())}{Messages.Io()}");
        }
        /// <summary>
        /// Deletes only an explicitly named sheet; unlike rename, copy and move, it never falls
        /// back to the active sheet.
        /// </summary>
        public static ToolResult DeleteSheet(Excel.Workbook workbook, JObject args)
        {
            EnsureStructureUnprotected(workbook);
            var name = Arg(args, Messages.hZ());
            if (name.Length == 0) return ToolResult.Fail(Messages.Zf());
            var target = ResolveSheet(workbook, name);
            // VisibleSheetCount also counts chart sheets, so one visible worksheet plus one
            // visible chart sheet still allows the delete. A hidden target can always be deleted.
            if (IsVisibleWorksheet(target) && VisibleSheetCount(workbook) <= 1)
                return ToolResult.Fail(Quote(target.Name) + Messages.ZG());
            // The name is read before Delete so the result can still report it.
            var deleted = target.Name;
            var excel = workbook.Application;
            // Excel's delete confirmation is turned off so the call does not wait on a dialog. The
            // finally block restores the previous setting even when Delete throws.
            var oldAlerts = excel.DisplayAlerts;
            excel.DisplayAlerts = false;
            try { target.Delete(); }
            finally { excel.DisplayAlerts = oldAlerts; }
            return ToolResult.Ok($"{Messages.Zg()}{Quote(deleted)}{Messages.Io()}");
        }
        /// <summary>
        /// Shows or hides a named worksheet, and the visible flag is required. When the sheet is
        /// already in the requested state, the request succeeds without changing anything.
        /// </summary>
        public static ToolResult SetSheetVisibility(Excel.Workbook workbook, JObject args)
        {
            EnsureStructureUnprotected(workbook);
            // ResolveSheet throws for an empty or unknown name, and Invoke reports that as a
            // failure.
            var target = ResolveSheet(workbook, Arg(args, Messages.hZ()));
            // Value<bool?> yields null when the argument is absent, which leads to the failure
            // below.
            var visible = args?.Value<bool?>(Messages.ZH());
            if (!visible.HasValue) return ToolResult.Fail(Messages.Zh());
            if (visible.Value)
            {
                // Both hidden and very hidden differ from xlSheetVisible, so showing sets either
                // state back to visible.
                if (IsVisibleWorksheet(target)) return ToolResult.Ok($"{Quote(target.Name)}{Messages.ZI()}");
                target.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                return ToolResult.Ok($"{Messages.Zi()}{Quote(target.Name)}{Messages.Io()}");
            }
            if (!IsVisibleWorksheet(target)) return ToolResult.Ok($"{Quote(target.Name)}{Messages.ZJ()}");
            // Hiding is refused when the target is the only visible sheet, counting chart sheets,
            // since Excel requires one visible sheet.
            if (VisibleSheetCount(workbook) <= 1)
                return ToolResult.Fail(Quote(target.Name) + Messages.ZG());
            // Sets xlSheetHidden rather than very hidden, so the sheet can still be unhidden from
            // Excel's own interface.
            target.Visible = Excel.XlSheetVisibility.xlSheetHidden;
            return ToolResult.Ok($"{Messages.Zj()}{Quote(target.Name)}{Messages.Io()}");
        }
        /// <summary>
        /// Only switches the active sheet, so unlike the other tools it does not check workbook
        /// protection. Hidden and very hidden worksheets are refused.
        /// </summary>
        public static ToolResult ActivateSheet(Excel.Workbook workbook, JObject args)
        {
            var target = ResolveSheet(workbook, Arg(args, Messages.hZ()));
            if (!IsVisibleWorksheet(target))
                return ToolResult.Fail(Quote(target.Name) + Messages.ZK());
            target.Activate();
            return ToolResult.Ok($"{Quote(target.Name)}{Messages.yy()}");
        }
        /// <summary>
        /// Returns null when the name is acceptable, otherwise the message of the first rule that
        /// fails. The checks run in this order: blank, too long, forbidden character, starting or
        /// ending with the string Quote wraps names in, equal to Messages.Zn() ignoring case, then
        /// a case-insensitive clash with existingNames.
        /// </summary>
        public static string ValidateSheetName(string name, IEnumerable<string> existingNames, string renamingFrom = null)
        {
            if (string.IsNullOrWhiteSpace(name)) return Messages.Zk();
            if (name.Length > MaxSheetNameLength)
                return Quote(name) + Messages.ZL() + name.Length + Messages.Zl() + MaxSheetNameLength + Messages.Io();
            var invalidCharacter = name.IndexOfAny(InvalidSheetNameChars);
            if (invalidCharacter >= 0) return $"{Quote(name)}{Messages.ZM()}{name[invalidCharacter]}{Messages.Zm()}";
            if (name.StartsWith(Messages.gC(), StringComparison.Ordinal) || name.EndsWith(Messages.gC(), StringComparison.Ordinal))
                return Quote(name) + Messages.ZN();
            if (string.Equals(name, Messages.Zn(), StringComparison.OrdinalIgnoreCase)) return Messages.ZO();
            // A null existingNames counts as empty. An exact match to renamingFrom is skipped, so
            // a sheet being renamed never clashes with itself.
            foreach (var existing in existingNames ?? Enumerable.Empty<string>())
            {
                if (renamingFrom != null && string.Equals(existing, renamingFrom, StringComparison.Ordinal)) continue;
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                    return Messages.Zo() + Quote(existing) + Messages.ZP();
            }
            return null;
        }
        /// <summary>
        /// Collects trimmed names from an array argument in order; a value that is not a JSON array
        /// is ignored. A non-empty single-name argument is then put first, so single "A" with array
        /// ["B", " C "] gives [A, B, C]. Elements that trim to empty are kept, so they fail
        /// validation instead of being dropped.
        /// </summary>
        public static List<string> RequestedNames(JObject args)
        {
            var names = new List<string>();
            if (args?[Messages.Zp()] is JArray arr) names.AddRange(arr.Select(token => (token == null ? Messages.Z() : token.ToString()).Trim()));
            var single = Arg(args, Messages.y());
            if (single.Length > 0) names.Insert(0, single);
            return names;
        }
        /// <summary>
        /// Throws when no workbook is active, and Invoke turns this into a failed result.
        /// </summary>
        private static Excel.Workbook ActiveWorkbook()
        {
            var workbook = ExcelToolExecutor.GetExcelApplication().ActiveWorkbook;
            if (workbook == null) throw new InvalidOperationException(Messages.ZQ());
            return workbook;
        }
        /// <summary>
        /// Throws instead of returning a failure, so every caller stops before changing the
        /// workbook.
        /// </summary>
        private static void EnsureStructureUnprotected(Excel.Workbook workbook)
        {
            if (workbook.ProtectStructure) throw new InvalidOperationException(Messages.Zq() + Quote(workbook.Name) + Messages.ZR());
        }
        /// <summary>
        /// Names of worksheets and chart sheets alike, since they share one set of names in a
        /// workbook; other sheet types are skipped.
        /// </summary>
        private static List<string> ExistingNames(Excel.Workbook workbook)
        {
            var names = new List<string>();
            foreach (object sheet in workbook.Sheets)
            {
                var name = SheetName(sheet);
                if (name != null) names.Add(name);
            }
            return names;
        }
        /// <summary>
        /// Searches worksheets only, so a chart sheet name never resolves here even though it
        /// counts for duplicates. The first case-insensitive match wins.
        /// </summary>
        private static Excel.Worksheet FindSheet(Excel.Workbook workbook, string name)
        {
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase)) return sheet;
            return null;
        }
        /// <summary>
        /// Throws for an empty or unknown name. The not-found message lists every existing sheet
        /// name, chart sheets included.
        /// </summary>
        private static Excel.Worksheet ResolveSheet(Excel.Workbook workbook, string name)
        {
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException(Messages.Zr());
            var sheet = FindSheet(workbook, name);
            if (sheet == null) throw new InvalidOperationException(Messages.ZS() + Quote(name) + Messages.Zs() + Names(ExistingNames(workbook)) + Messages.Io());
            return sheet;
        }
        /// <summary>
        /// An active chart sheet fails the Worksheet cast and raises an error instead of being
        /// used.
        /// </summary>
        private static Excel.Worksheet ResolveRequiredSheet(Excel.Workbook workbook, JObject args)
        {
            var name = Arg(args, Messages.hZ());
            if (name.Length > 0) return ResolveSheet(workbook, name);
            var active = workbook.ActiveSheet as Excel.Worksheet;
            if (active == null) throw new InvalidOperationException(Messages.ZT());
            return active;
        }
        /// <summary>
        /// Checks before, then after, then position, and stops at the first one given, so supplying
        /// both before and after uses only before. Returns false only when all three are empty; an
        /// unrecognised position throws. On success exactly one of before and after is set.
        /// </summary>
        private static bool TryReadPlacement(Excel.Workbook workbook, JObject args, out object before, out object after, out string label)
        {
            before = null;
            after = null;
            label = null;
            var beforeName = Arg(args, Messages.Zt());
            var afterName = Arg(args, Messages.ZU());
            // Lower-cased with the invariant culture, then compared ordinally with Messages.Zv()
            // and Messages.Zw().
            var position = Arg(args, Messages.Zu()).ToLowerInvariant();
            if (beforeName.Length > 0)
            {
                var sheet = ResolveSheet(workbook, beforeName);
                before = sheet;
                label = Messages.ZV() + Quote(sheet.Name);
                return true;
            }
            if (afterName.Length > 0)
            {
                var sheet = ResolveSheet(workbook, afterName);
                after = sheet;
                label = Messages.ZA() + Quote(sheet.Name);
                return true;
            }
            if (position == Messages.Zv())
            {
                // Sheets is 1-based and includes chart sheets, so index 1 is the first sheet of
                // any kind and Count is the last.
                before = workbook.Sheets[1];
                label = Messages.ZW();
                return true;
            }
            if (position == Messages.Zw())
            {
                after = workbook.Sheets[workbook.Sheets.Count];
                label = Messages.yX();
                return true;
            }
            if (position.Length > 0)
                throw new InvalidOperationException(Messages.ZX() + Quote(position) + Messages.Io());
            return false;
        }
        /// <summary>
        /// False for null or an object that is neither a worksheet nor a chart sheet, so an unset
        /// anchor never matches.
        /// </summary>
        private static bool NameEquals(object reference, Excel.Worksheet sheet)
        {
            var name = SheetName(reference);
            return name != null && string.Equals(name, sheet.Name, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Counts visible worksheets and chart sheets, excluding both hidden and very hidden ones.
        /// Callers use it to keep at least one sheet visible.
        /// </summary>
        private static int VisibleSheetCount(Excel.Workbook workbook)
        {
            var count = 0;
            foreach (object sheet in workbook.Sheets)
            {
                var worksheet = sheet as Excel.Worksheet;
                var chart = sheet as Excel.Chart;
                if ((worksheet != null && IsVisibleWorksheet(worksheet)) ||
                    (chart != null && chart.Visible == Excel.XlSheetVisibility.xlSheetVisible))
                    count++;
            }
            return count;
        }
        private static bool IsVisibleWorksheet(Excel.Worksheet sheet) => sheet.Visible == Excel.XlSheetVisibility.xlSheetVisible;
        /// <summary>
        /// Returns null for anything that is neither a worksheet nor a chart sheet.
        /// </summary>
        private static string SheetName(object sheet)
        {
            var worksheet = sheet as Excel.Worksheet;
            if (worksheet != null) return worksheet.Name;
            var chart = sheet as Excel.Chart;
            return chart == null ? null : chart.Name;
        }
        /// <summary>
        /// Any failure to reactivate is ignored, so an add that has already finished still reports
        /// success.
        /// </summary>
        private static void RestoreActiveSheet(object sheet)
        {
            try
            {
                var worksheet = sheet as Excel.Worksheet;
                if (worksheet != null) worksheet.Activate();
                var chart = sheet as Excel.Chart;
                if (chart != null) chart.Activate();
            }
            catch { }
        }
        /// <summary>
        /// Missing or JSON-null arguments yield Messages.Z(). Any other token is converted with
        /// ToString and trimmed, so a numeric argument becomes its text.
        /// </summary>
        private static string Arg(JObject args, string name)
        {
            var token = args?[name];
            return token == null || token.Type == JTokenType.Null ? Messages.Z() : token.ToString().Trim();
        }
        private static string Quote(string name) => Messages.gC() + name + Messages.gC();
        /// <summary>
        /// Joins the quoted names with Messages.CX() between them.
        /// </summary>
        private static string Names(IEnumerable<string> names) => string.Join(Messages.CX(), names.Select(Quote));
        /// <summary>
        /// Runs the action later on Excel's macro thread through QueueAsMacro, where interop calls
        /// are allowed, and completes the returned task with its result. The task never faults: an
        /// exception becomes a failed ToolResult carrying its message. This is how the
        /// InvalidOperationExceptions thrown by the helpers reach the caller.
        /// </summary>
        private static Task<ToolResult> Invoke(Func<ToolResult> action)
        {
            var completion = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { completion.SetResult(action()); }
                catch (Exception ex) { completion.SetResult(ToolResult.Fail(Messages.akB() + ex.Message)); }
            });
            return completion.Task;
        }
    }
}
