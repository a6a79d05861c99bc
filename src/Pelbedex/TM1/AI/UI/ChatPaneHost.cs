/*
 * The chat pane as Excel's task panes take it: a COM-visible Windows Forms control, made from its
 * type, that holds the WPF chat pane through an ElementHost.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace Pelbedex.TM1.AI.UI
{
    [ComVisible(true)]
    public class ChatPaneHost : UserControl
    {
        public readonly ChatPane Pane = new ChatPane();

        public ChatPaneHost()
        {
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = Pane });
        }
    }
}
