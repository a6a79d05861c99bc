// Stand-in for Excel as the add-in's host (the host example): it loads the add-in as Excel-DNA does, then does Excel's part for each command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public class Host
    {
        public const string Commands = "new | open NAME | type CELL TEXT | select RANGE | dblclick CELL | press BUTTON | calc | print [RANGE] | names | buttons | save [NAME] | close | quit";

        public readonly Application Excel = new Application();
        readonly TextWriter output;
        readonly List<IExcelAddIn> addIns = new List<IExcelAddIn>();
        readonly Dictionary<string, Tuple<ExcelRibbon, string>> buttons = new Dictionary<string, Tuple<ExcelRibbon, string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, MethodInfo> functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        public Host(string addInPath, TextWriter output)
        {
            this.output = output;
            // Windows gives every process APPDATA; the add-in keeps its log there.
            if (Environment.GetEnvironmentVariable("APPDATA") == null)
                Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"));
            ExcelDnaUtil.Application = Excel;
            Type[] types;
            try { types = Assembly.LoadFrom(addInPath).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Types whose base cannot load here (a WPF window under Mono) are left out.
            foreach (Type type in types.Where(Loads))
            {
                if (!type.IsAbstract && typeof(IExcelAddIn).IsAssignableFrom(type))
                    addIns.Add((IExcelAddIn)Activator.CreateInstance(type));
                else if (!type.IsAbstract && typeof(ExcelRibbon).IsAssignableFrom(type))
                {
                    var ribbon = (ExcelRibbon)Activator.CreateInstance(type);
                    foreach (XElement button in XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook")).Descendants().Where(e => e.Name.LocalName == "button"))
                        buttons[(string)button.Attribute("id")] = Tuple.Create(ribbon, (string)button.Attribute("onAction"));
                }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var function = method.GetCustomAttribute<ExcelFunctionAttribute>();
                    if (function != null)
                        functions[function.Name ?? method.Name] = method;
                }
            }
            foreach (IExcelAddIn addIn in addIns)
                addIn.AutoOpen();
            ExcelAsyncUtil.RunQueuedMacros();
        }

                Worksheet Sheet => (Worksheet)Excel.ActiveSheet;

        /// <summary>Does one command; false once the command was quit.</summary>
        public bool Run(string line)
        {
            string[] words = (line ?? "quit").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1] : null;
            switch (words.Length == 0 ? "" : words[0].ToLowerInvariant())
            {
                case "": break;
                case "new":
                    if (Excel.ActiveWorkbook != null) Excel.RaiseWorkbookDeactivate(Excel.ActiveWorkbook);
                    Excel.RaiseWorkbookActivate(Excel.Workbooks.Add());
                    break;
                case "open":
                    if (Excel.ActiveWorkbook != null) Excel.RaiseWorkbookDeactivate(Excel.ActiveWorkbook);
                    Workbook book = Excel.Workbooks.Add();
                    book.SaveAs(argument);
                    Excel.RaiseWorkbookOpen(book);
                    Excel.RaiseWorkbookActivate(book);
                    break;
                case "type":
                    Range cell = Sheet.Range[argument];
                    string text = words.Length > 2 ? words[2] : "";
                    if (text.StartsWith("="))
                        cell.Formula = text;
                    else
                        cell.Value2 = double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) ? (object)number : text;
                    Excel.RaiseSheetChange(Sheet, cell);
                    break;
                case "select":
                    Range selection = Sheet.Range[argument];
                    selection.Select();
                    Excel.RaiseSheetSelectionChange(Sheet, selection);
                    break;
                case "dblclick":
                    Excel.RaiseSheetBeforeDoubleClick(Sheet, Sheet.Range[argument]);
                    break;
                case "press":
                    Tuple<ExcelRibbon, string> button = buttons[argument];
                    button.Item1.GetType().GetMethod(button.Item2).Invoke(button.Item1, new object[] { new RibbonControl(argument, null) });
                    break;
                case "calc":
                    Calculate();
                    break;
                case "print":
                    foreach (Range c in argument == null ? Sheet.UsedRange : Sheet.Range[argument])
                        if (c.Value2 != null || c.HasFormula)
                            output.WriteLine("{0}\t{1}{2}", c.Address[false, false], c.Value2, c.HasFormula ? "\t" + c.Formula : "");
                    break;
                case "names":
                    foreach (Name name in Excel.ActiveWorkbook.Names)
                        output.WriteLine("{0}\t{1}", name.Name, name.RefersTo);
                    break;
                case "buttons":
                    output.WriteLine(string.Join(" ", buttons.Keys));
                    break;
                case "save":
                    Workbook saved = Excel.ActiveWorkbook;
                    if (!Excel.RaiseWorkbookBeforeSave(saved, argument != null))
                    {
                        saved.SaveAs(argument ?? saved.FullName);
                        Excel.RaiseWorkbookAfterSave(saved, true);
                    }
                    break;
                case "close":
                    if (!Excel.RaiseWorkbookBeforeClose(Excel.ActiveWorkbook))
                        Excel.ActiveWorkbook.Close();
                    break;
                case "quit":
                    foreach (IExcelAddIn addIn in addIns)
                        addIn.AutoClose();
                    return false;
                default:
                    output.WriteLine("Commands: " + Commands);
                    break;
            }
            ExcelAsyncUtil.RunQueuedMacros();
            return true;
        }

        /// <summary>Works out each cell whose formula calls a registered worksheet function, then raises the sheets' calculate event.</summary>
        void Calculate()
        {
            foreach (Worksheet sheet in Excel.ActiveWorkbook.Worksheets)
            {
                foreach (Range cell in sheet.UsedRange)
                {
                    Match call = cell.HasFormula ? Regex.Match((string)cell.Formula, @"^=\s*([\w.]+)\((.*)\)\s*$") : Match.Empty;
                    if (call.Success && functions.TryGetValue(call.Groups[1].Value, out MethodInfo function))
                    {
                        ParameterInfo[] parameters = function.GetParameters();
                        List<string> texts = Arguments(call.Groups[2].Value);
                        object[] values = parameters.Select((p, i) => Argument(sheet, p.ParameterType, i < texts.Count ? texts[i] : "")).ToArray();
                        Excel.Caller = cell;
                        object result = function.Invoke(null, values);
                        Excel.Caller = null;
                        cell.SetCalculatedValue(result is ExcelError ? "#VALUE!" : result);
                    }
                }
                sheet.Calculate();
            }
        }

        // A type that mono cannot load (a WPF control, or a type holding one) is skipped: the add-in's WPF screens do not run here.
        static bool Loads(Type type)
        {
            try { typeof(IExcelAddIn).IsAssignableFrom(type); return true; }
            catch (TypeLoadException) { return false; }
        }

        static List<string> Arguments(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && c == ',') { parts.Add(text.Substring(start, i - start).Trim()); start = i + 1; }
            }
            if (text.Trim().Length > 0) parts.Add(text.Substring(start).Trim());
            return parts;
        }

        static object Argument(Worksheet sheet, Type type, string text)
        {
            object value;
            if (text == "") value = new ExcelMissing();
            else if (text.StartsWith("\"")) value = text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            else if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number)) value = number;
            else if (bool.TryParse(text, out bool flag)) value = flag;
            else value = sheet.Range[text].Value2;
            if (type == typeof(object)) return value;
            if (value is ExcelMissing || value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static class Program
    {
        /// <summary>ExcelHost.exe ADDIN.dll: starts the add-in, then reads one command a line from standard input.</summary>
        public static int Main(string[] args)
        {
            var host = new Host(Path.GetFullPath(args[0]), Console.Out);
            Console.WriteLine("Add-in started. Commands: " + Host.Commands);
            while (host.Run(Console.ReadLine()))
            {
            }
            return 0;
        }
    }
}
