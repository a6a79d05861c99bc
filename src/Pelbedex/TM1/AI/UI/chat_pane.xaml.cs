/*
 * Code-behind for a WPF chat control whose DataContext serves as its ChatViewModel. Enter in the
 * input runs the view model's SendCommand, and a takeaway button passes its Tag text to
 * ChooseAsync.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pelbedex.TM1.AI.UI
{
    public partial class ChatPane : System.Windows.Controls.UserControl
    {
        public ChatPane()
        {
            InitializeComponent();
        }
        public ChatViewModel ViewModel
        {
            // Null whenever DataContext holds anything other than a ChatViewModel, which the ?.
            // and is checks below allow for.
            get => DataContext as ChatViewModel;
            set => DataContext = value;
        }

        // ENTER → send, Shift+ENTER → newline
        private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Handled is set so the Return key never reaches the text box and types no
                // newline.
                e.Handled = true;
                ViewModel?.SendCommand.Execute(null);
            }
        }

        private async void Takeaway_Click(object sender, RoutedEventArgs e)
        {
            // A button without a non-empty string Tag, or no ChatViewModel set, makes the click do
            // nothing.
            if (sender is Button btn &&
                btn.Tag is string question &&
                !string.IsNullOrEmpty(question) &&
                ViewModel is ChatViewModel vm)
            {
                await vm.ChooseAsync(question);
            }
        }
    }
}
