/*
 * The cell audit window: the query's MDX and its timings (start, end, duration, process id).
 */
using System.Windows;
using System.Windows.Controls;

namespace Pelbedex.TM1.Actions
{
    public class MainWindow : Window
    {
        public TextBox MDXContent = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 300 };
        public TextBlock titleStartTime = new TextBlock();
        public TextBlock titleEndTime = new TextBlock();
        public TextBlock titleDuration = new TextBlock();
        public TextBlock titlePID = new TextBlock();
        public TimeField startTime = new TimeField();

        public MainWindow(Window owner)
        {
            Width = 700;
            SizeToContent = SizeToContent.Height;
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(MDXContent);
            foreach (var field in new[] { titleStartTime, titleEndTime, titleDuration, titlePID })
            {
                panel.Children.Add(field);
            }
            Content = panel;
        }

        public string WindowTitle
        {
            get => Title;
            set => Title = value;
        }

        /// <summary>Marks that the query's start time is known.</summary>
        public class TimeField
        {
            public bool _enabled;
        }
    }
}
