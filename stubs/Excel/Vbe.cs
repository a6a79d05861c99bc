// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: the VBA project types it uses (Microsoft.Vbe.Interop, stdole).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType { vbext_ct_Document = 100 }

    public class VBProject
    {
        readonly Workbook book;
        internal VBProject(Workbook book) { this.book = book; }
        public VBComponents VBComponents => new VBComponents(book);
    }

    // The document modules: ThisWorkbook, then one per worksheet under its code name.
    public class VBComponents : IEnumerable
    {
        readonly List<VBComponent> items;

        internal VBComponents(Workbook book)
        {
            items = new List<VBComponent> { new VBComponent(book, "ThisWorkbook", () => book.Name) };
            items.AddRange(book.Items.OfType<Worksheet>().Select(ws => new VBComponent(book, ws.CodeName, () => ws.Name)));
        }

        public VBComponent Item(object index) => index is string name ? items.First(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) : items[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class VBComponent
    {
        internal VBComponent(Workbook book, string name, Func<string> objectName)
        {
            Name = name;
            if (!book.Modules.TryGetValue(name, out var module)) book.Modules[name] = module = new CodeModule(name);
            CodeModule = module;
            Properties = new Properties(new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase) { { "Name", () => objectName() }, { "CodeName", () => name } });
        }

        public string Name { get; }
        public vbext_ComponentType Type => vbext_ComponentType.vbext_ct_Document;
        public CodeModule CodeModule { get; }
        public Properties Properties { get; }
    }

    // The properties of the document a component stands for: its Name and CodeName.
    public class Properties
    {
        readonly Dictionary<string, Func<object>> items;
        internal Properties(Dictionary<string, Func<object>> items) { this.items = items; }
        public Property Item(object index) => new Property { Value = items[Convert.ToString(index)]() };
    }

    public class Property
    {
        public dynamic Value { get; internal set; }
    }

    public class CodeModule
    {
        internal string Code = "";
        internal CodeModule(string name) { Name = name; }
        public string Name { get; }
        public void AddFromString(string String) => Code += String + Environment.NewLine;
    }
}

namespace stdole
{
    public interface IPictureDisp
    {
        int Handle { get; }
    }
}
