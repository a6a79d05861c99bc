/*
 * One bubble of the chat pane: who speaks, the text as it streams in, the live status while the
 * reply is pending, a chart image with its caption, and the choice buttons under an answer. Text
 * is what the pane shows: the content, else the status, else the caption.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Pelbedex.TM1.AI.Chat;

namespace Pelbedex.TM1.AI.UI
{
    public class ChatMessageVm : INotifyPropertyChanged
    {
        private string content;
        private string status;
        private List<ChatChoice> choices;

        public event PropertyChangedEventHandler PropertyChanged;

        public ChatRole Role { get; set; }

        public string Content { get { return content; } set { content = value; Raise(nameof(Content)); Raise(nameof(Text)); } }

        public string Status { get { return status; } set { status = value; Raise(nameof(Status)); Raise(nameof(Text)); } }

        public string ImagePath { get; set; }

        public string Caption { get; set; }

        public string Text { get { return content ?? status ?? Caption; } }

        public List<ChatChoice> Choices { get { return choices; } set { choices = value; Raise(nameof(Choices)); } }

        private void Raise(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>A choice button: its text, and the key sent back as the next message.</summary>
    public class ChatChoice
    {
        public string Label { get; set; }
        public string Key { get; set; }
    }
}
