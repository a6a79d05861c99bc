/*
 * Prompts with a pre-filled text field; OK copies the text into CellAddress and closes with a true
 * result.
 */
using System.Windows;

namespace Pelbedex.TM1.UI
{
    public partial class InputBox
    {
        private string _inputParam;

        /// <summary>
        /// Stays null unless the caller sets it or OK is pressed, so read it only after a true
        /// result.
        /// </summary>
        public string CellAddress
        {
            get { return _inputParam; }
            set { _inputParam = value; }
        }
        public InputBox(string message, string defaultValue)
        {
            InitializeComponent();
            inputTextBox.Text = defaultValue;
            messageText.Text = message;
        }

        /// <summary>
        /// Wired to the Cancel button, which Esc also triggers through IsCancel.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CellAddress = inputTextBox.Text;
            DialogResult = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.EnableSoftwareRendering(this);
        }
    }
}
