/*
 * The assistant's start: the tool registry that the start fills with the tool executors, the chat
 * orchestrator over the Arc client of the settings' Arc URL, and the chat pane that the ribbon
 * opens in a task pane (one pane, made on first use from its Windows Forms host, with the model's
 * name asked from Arc).
 */
using ExcelDna.Integration.CustomUI;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Llm;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.UI;

namespace Pelbedex.TM1.AI
{
    public static class Assistant
    {
        public static readonly ToolRegistry Tools = new ToolRegistry();

        private static CustomTaskPane chatPane;

        public static ChatOrchestrator CreateOrchestrator()
        {
            return new ChatOrchestrator(LlmClientFactory.Create(AddIn.Settings.UrlInUse), Tools, new ToolConfirmationPrompt());
        }

        public static void ShowChatPane()
        {
            if (chatPane == null)
            {
                var viewModel = new ChatViewModel { Orchestrator = CreateOrchestrator(), UiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher };
                ArcModelInfo.GetModelNameAsync(AddIn.Settings.UrlInUse).ContinueWith(t => viewModel.ModelName = t.Result);
                chatPane = CustomTaskPaneFactory.CreateCustomTaskPane(typeof(ChatPaneHost), "Arc Assistant");
                ((ChatPaneHost)chatPane.ContentControl).Pane.ViewModel = viewModel;
            }
            chatPane.Visible = true;
        }
    }
}
