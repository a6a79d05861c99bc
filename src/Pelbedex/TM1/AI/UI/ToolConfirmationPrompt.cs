/*
 * Asks the user before a changing tool call runs: a Yes/No message box led by the sentence the
 * model wrote about the call, then the action and the arguments worth showing.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.UI
{
    public class ToolConfirmationPrompt : IConfirmationCallback
    {
        public Task<bool> ConfirmAsync(ToolCall call, ToolDefinition def)
        {
            string text = ToolSummaries.Sentence(call, def) + "\n\n"
                + string.Join("\n", ToolSummaries.Arguments(call).Select(a => a.Key + ": " + a.Value));
            return Task.FromResult(MessageBox.Show(text, ToolSummaries.Action(call, def), MessageBoxButtons.YesNo) == DialogResult.Yes);
        }
    }
}
