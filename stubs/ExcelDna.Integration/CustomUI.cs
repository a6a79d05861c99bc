// Stand-in for Excel-DNA's ExcelDna.Integration.CustomUI namespace: ribbon and custom task pane types for the add-in's start.
using System;

namespace ExcelDna.Integration.CustomUI
{
    public abstract class ExcelRibbon
    {
        // The add-in returns its ribbon XML; the host reads it to know the buttons and their onAction callbacks.
        public virtual string GetCustomUI(string RibbonID) => null;
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    // The host makes one for the pressed button and passes it to the ribbon's callback.
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag)
        {
            Id = id;
            Tag = tag;
        }

        public string Id { get; }
        public string Tag { get; }
    }

    // Excel's task pane around the control made from the add-in's type; the host shows nothing of it.
    public class CustomTaskPane
    {
        internal CustomTaskPane(object control, string title)
        {
            ContentControl = control;
            Title = title;
        }

        public object ContentControl { get; }
        public string Title { get; }
        public bool Visible { get; set; }
    }

    public static class CustomTaskPaneFactory
    {
        public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title) =>
            new CustomTaskPane(Activator.CreateInstance(userControlType), title);
    }
}
