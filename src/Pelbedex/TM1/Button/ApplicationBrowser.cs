/*
 * The button editor's browser of a TM1 server's Applications tree: a tree of the folders and
 * documents; OK keeps the chosen entry's path (the names from the root, joined by the path
 * separator the editor splits on) in applicationPath.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.Button
{
    public class ApplicationBrowser : Window
    {
        public string applicationPath;

        private readonly TreeView tree = new TreeView();

        public ApplicationBrowser(Content content)
        {
            Title = content.Name;
            Width = 400;
            Height = 500;
            foreach (Content child in content.Contents)
                tree.Items.Add(Node(child, new List<string>()));

            var ok = new System.Windows.Controls.Button { Content = "OK", IsDefault = true, Width = 80 };
            ok.Click += (s, e) =>
            {
                if (tree.SelectedItem is TreeViewItem item)
                {
                    applicationPath = (string)item.Tag;
                    DialogResult = true;
                }
            };
            var cancel = new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true, Width = 80 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(tree);
            Content = panel;
        }

        private static TreeViewItem Node(Content content, List<string> parents)
        {
            var names = new List<string>(parents) { content.Name };
            var item = new TreeViewItem { Header = content.Name, Tag = string.Join(Utils.GetPathSeperator(), names) };
            foreach (Content child in content.Contents)
                item.Items.Add(Node(child, names));
            return item;
        }
    }
}
