/*
 * Connects the chat view model to the pane's controls. It watches the view model's Messages
 * collection to keep the log scrolled to the end, turns Enter in the input box into a send, passes
 * dropped files to the view model as attachments, and sends the key of a clicked choice button
 * back to it. Auto-scroll stays on only while the user is within 24 DIU of the bottom.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelbedex.TM1.AI.Chat;

namespace Pelbedex.TM1.AI.UI
{
	/// <summary>
	/// The conversation with the assistant: the message log, the multi-line input box,
	/// files dropped onto the pane as attachments, and the confirmation buttons.
	/// </summary>
	public partial class ChatPane : UserControl
	{
		private const double ScrollEdge = 24;

		private ChatViewModel viewModel;

		// Follows new content while the log is at its end.
		private bool stickToBottom = true;

		public ChatPane()
		{
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (viewModel != null)
			{
				// Unhooks from the old view model so its messages no longer scroll this pane.
				viewModel.Messages.CollectionChanged -= OnMessagesChanged;
			}

			viewModel = e.NewValue as ChatViewModel;

			if (viewModel != null)
			{
				viewModel.Messages.CollectionChanged += OnMessagesChanged;
			}

			stickToBottom = true;
		}

		private void OnMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Reset
				|| (e.NewItems != null && e.NewItems.OfType<ChatMessageVm>().Any(message => message.Role == ChatRole.User)))
			{
				stickToBottom = true;

				// A question the user just asked always opens at the end of the log.
				scrollViewer.ScrollToEnd();
			}
		}

		private void OnLogScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
			{
				// Only the offset moved: the user scrolled, so stick only while near the end.
				stickToBottom = scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - ScrollEdge;

				return;
			}

			if (stickToBottom)
			{
				// The extent or viewport changed, as when messages grow or the pane resizes, so
				// the log follows to the end only while sticking.
				scrollViewer.ScrollToEnd();
			}
		}

		public ChatViewModel ViewModel
		{
			get
			{
				return DataContext as ChatViewModel;
			}
			set
			{
				DataContext = value;
			}
		}

		private void OnInputKeyDown(object sender, KeyEventArgs e)
		{
			// Shift+Enter falls through to the box, which inserts a line break because it accepts
			// returns; plain Enter is marked handled so no line break is added.
			if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
			{
				e.Handled = true;

				ChatViewModel view = ViewModel;
				if (view != null)
				{
					view.SendCommand.Execute(null);
				}
			}
		}

		private void OnInputDragOver(object sender, DragEventArgs e)
		{
			// Drags that carry no files are left unhandled, so they keep their default behaviour.
			if (Droppable(e).Length == 0)
			{
				return;
			}

			e.Effects = DragDropEffects.Copy;
			e.Handled = true;
		}

		private void OnInputDrop(object sender, DragEventArgs e)
		{
			string[] paths = Droppable(e);

			if (paths.Length == 0)
			{
				return;
			}

			e.Handled = true;

			ChatViewModel view = ViewModel;
			if (view != null)
			{
				view.AddAttachments(paths);
			}
		}

		private static string[] Droppable(DragEventArgs e)
		{
			if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				return new string[0];
			}

			// Only an array of path strings is taken; anything else counts as nothing to drop.
			return e.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0];
		}

		private async void OnConfirmClick(object sender, RoutedEventArgs e)
		{
			if (!(sender is System.Windows.Controls.Button button))
			{
				return;
			}

			// The Tag holds the choice's Key, as bound in the button template.
			string key = button.Tag as string;
			ChatViewModel view = ViewModel;

			if (view != null && !string.IsNullOrEmpty(key))
			{
				await view.ChooseAsync(key);
			}
		}
	}
}
