using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Pelbedex.TM1.AI.Chat;

namespace Pelbedex.TM1.AI.UI
{
    /// <summary>
    /// ViewModel for the TM1 AI Assistant's conversation pane.
    /// Owns the display-collection of chat bubbles, the persistent model history, the input draft,
    /// and the Send command. The orchestrator is set at runtime.
    /// </summary>
    public class ChatViewModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<ChatMessageVm> messages = new ObservableCollection<ChatMessageVm>();
        private readonly ChatHistory history = new ChatHistory();

        // ---- observable properties ----
        private string input;
        private bool isThinking;
        private string errorBanner;
        private ObservableCollection<string> pendingChoices = new ObservableCollection<string>();
        private ChatOrchestrator orchestrator;
        private Dispatcher uiDispatcher;
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Resolved permission mode for tool calls: "ask" | "acceptEdits" | "bypassPermissions".
        /// Updates flow through to the bound orchestrator once it's set.
        /// </summary>
        private string permissionMode = "ask";

        /// <summary>Two-axis values. The user role and the automation mode; the automation
        /// mode maps to a PermissionMode for tool-call approvals.</summary>
        private string userMode      = AssistantModes.DefaultUserRole;
        private string automationMode = AssistantModes.DefaultAutomationMode;

        // ---- source context (selection data attached to every send as markdown suffix) ----

        private readonly ObservableCollection<ContextItem> contextItems = new ObservableCollection<ContextItem>();
        private string activeFormStructure;

        /// <summary>Selectable context items attached to outgoing messages.</summary>
        public ObservableCollection<ContextItem> ContextItems { get { return contextItems; } }

        public string ActiveFormStructure
        {
            get { return activeFormStructure; }
            set { activeFormStructure = value; }
        }

        private string BuildContextSuffix()
        {
            // Null entries and unticked items are left out. When nothing is included and no form
            // structure is set, the suffix is empty and the message is sent unchanged.
            var included = contextItems.Where(ci => ci != null && ci.IsIncluded).ToList();
            bool hasForm = !string.IsNullOrEmpty(ActiveFormStructure);
            if (included.Count == 0 && !hasForm) return string.Empty;

            var sb = new System.Text.StringBuilder();
            if (included.Count > 0)
            {
                sb.Append("\n\n---\n**Active context:**\n");
                sb.Append(string.Join("\n", included.Select(ci => "- " + ci.Label + ": " + ci.Detail)));
            }
            if (hasForm)
            {
                // The separator is added only when context lines precede the form structure.
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(ActiveFormStructure);
            }
            return sb.ToString();
        }

        /// <summary>Display-side chat bubbles.</summary>
        public ObservableCollection<ChatMessageVm> Messages { get { return messages; } }

        /// <summary>Persistent model-history. Survives across Send() calls until cleared.</summary>
        public ChatHistory History { get { return history; } }

        /// <summary>Draft text the user is composing; bound to the input box.</summary>
        public string Input
        {
            get { return input; }
            set { input = value; OnPropertyChanged(nameof(Input)); }
        }

        /// <summary>True while a send is in flight.</summary>
        public bool IsThinking
        {
            get { return isThinking; }
            set { isThinking = value; OnPropertyChanged(nameof(IsThinking)); }
        }

        /// <summary>Inline error banner; cleared at Send.</summary>
        public string ErrorBanner
        {
            get { return errorBanner; }
            set { errorBanner = value; OnPropertyChanged(nameof(ErrorBanner)); }
        }

        /// <summary>Button-choice labels emitted by the most recent assistant reply.</summary>
        public ObservableCollection<string> PendingChoices { get { return pendingChoices; } }

        /// <summary>The orchestrator to call on Send.</summary>
        public ChatOrchestrator Orchestrator
        {
            get { return orchestrator; }
            set { orchestrator = value; }
        }

        /// <summary>The WPF UI dispatcher; used to marshal streamed deltas onto the UI thread.</summary>
        public Dispatcher UiDispatcher
        {
            get { return uiDispatcher; }
            set { uiDispatcher = value; }
        }

        /// <summary>
        /// Permission mode for tool calls. Setting before the orchestrator is bound only stores
        /// the value; once bound, the orchestrator is updated as well.
        /// </summary>
        public string PermissionMode
        {
            get { return permissionMode; }
            set
            {
                // Comparison ignores case, so changing only the casing is a no-op and does not
                // persist anything. Null from a non-null state falls back to "ask".
                if (string.Equals(permissionMode, value, StringComparison.OrdinalIgnoreCase)) return;
                permissionMode = value ?? "ask";
                if (Orchestrator != null)
                    Orchestrator.PermissionMode = permissionMode;

                // Persist the new mode so the next session shows the same value
                // (Settings.Chat_PermissionMode + SaveSettings).
                try
                {
                    // Persistence is skipped when settings are not loaded; the in-memory mode and
                    // the orchestrator still change.
                    if (AddIn.Settings != null)
                    {
                        AddIn.Settings.Chat_PermissionMode = permissionMode;
                        if (AddIn.SettingsManager != null)
                            AddIn.SettingsManager.SaveSettings(AddIn.Settings);
                    }
                }
                catch { /* persistence is best-effort — never let it break the UI flow */ }

                // Raised after persistence, so a failed save still notifies bindings.
                OnPropertyChanged(nameof(PermissionMode));
            }
        }

        // ---- commands ----

        /// <summary>Send command — runs SendAsync(Input).</summary>
        public ICommand SendCommand
        {
            get
            {
                if (sendCommand == null)
                    sendCommand = new RelayCommand(async _ => await SendAsync());
                return sendCommand;
            }
        }
        private ICommand sendCommand;

        /// <summary>
        /// Cancels an in-flight send: signals the shared cancellation token so the orchestrator's
        /// call terminates. The command is safe to call when nothing is in flight.
        /// </summary>
        public ICommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new RelayCommand(_ => CancelActiveSend())); }
        }
        private ICommand cancelCommand;

        /// <summary>
        /// Clears the current chat in-memory: empties the display, drops the model history,
        /// resets pending choices, any error banner and the input. Does nothing while a send is in flight.
        /// </summary>
        public ICommand ClearChatCommand
        {
            get { return clearChatCommand ?? (clearChatCommand = new RelayCommand(_ => ClearChat())); }
        }
        private ICommand clearChatCommand;

        /// <summary>Current user-role value. A null value falls back to the default role.</summary>
        public string UserMode
        {
            get { return userMode; }
            set
            {
                // Case-insensitive no-op check; null becomes the default role, and the label and
                // icon are refreshed with it.
                if (string.Equals(userMode, value, StringComparison.OrdinalIgnoreCase)) return;
                userMode = value ?? AssistantModes.DefaultUserRole;
                OnPropertyChanged(nameof(UserMode));
                OnPropertyChanged(nameof(UserModeLabel));
                OnPropertyChanged(nameof(UserModeIcon));
            }
        }

        /// <summary>Label for the user-role pill on the mode row.</summary>
        public string UserModeLabel
        {
            get
            {
                var info = AssistantModes.Lookup(AssistantModes.UserRoles, userMode);
                // Unknown values show the raw value as the label rather than failing.
                return info != null ? info.Label : userMode;
            }
        }

        /// <summary>Icon key for the user-role pill.</summary>
        public string UserModeIcon
        {
            get
            {
                var info = AssistantModes.Lookup(AssistantModes.UserRoles, userMode);
                return info != null ? info.Icon : string.Empty;
            }
        }

        /// <summary>Current automation mode. Setter translates the chosen automation mode to
        /// the PermissionMode (which persists it).</summary>
        public string AutomationMode
        {
            get { return automationMode; }
            set
            {
                if (string.Equals(automationMode, value, StringComparison.OrdinalIgnoreCase)) return;
                automationMode = value ?? AssistantModes.DefaultAutomationMode;
                // Going through the PermissionMode setter pushes the mode to the orchestrator and
                // saves it; setting permissionMode directly would do neither.
                PermissionMode = AssistantModes.PermissionModeFor(automationMode);
                OnPropertyChanged(nameof(AutomationMode));
                OnPropertyChanged(nameof(AutomationModeLabel));
                OnPropertyChanged(nameof(AutomationModeIcon));
            }
        }

        /// <summary>Label for the automation-mode pill on the mode row.</summary>
        public string AutomationModeLabel
        {
            get
            {
                var info = AssistantModes.Lookup(AssistantModes.AutomationModes, automationMode);
                return info != null ? info.Label : automationMode;
            }
        }

        /// <summary>Icon key for the automation-mode pill.</summary>
        public string AutomationModeIcon
        {
            get
            {
                var info = AssistantModes.Lookup(AssistantModes.AutomationModes, automationMode);
                return info != null ? info.Icon : string.Empty;
            }
        }

        /// <summary>Cycles the user-role pill to the next user role.</summary>
        public ICommand ToggleUserRoleCommand
        {
            get
            {
                return toggleUserRoleCommand ?? (toggleUserRoleCommand = new RelayCommand(_ =>
                {
                    var current = AssistantModes.Lookup(AssistantModes.UserRoles, userMode);
                    // An unrecognized current value resets to the default instead of cycling.
                    UserMode = current != null ? current.Next : AssistantModes.DefaultUserRole;
                }));
            }
        }

        /// <summary>Cycles the automation-mode pill to the next automation mode.</summary>
        public ICommand ToggleAutomationModeCommand
        {
            get
            {
                return toggleAutomationModeCommand ?? (toggleAutomationModeCommand = new RelayCommand(_ =>
                {
                    var current = AssistantModes.Lookup(AssistantModes.AutomationModes, automationMode);
                    AutomationMode = current != null ? current.Next : AssistantModes.DefaultAutomationMode;
                }));
            }
        }
        private ICommand toggleUserRoleCommand;
        private ICommand toggleAutomationModeCommand;

        // ---- invoked from the View when the user clicks a choice button ----

        /// <summary>
        /// Re-issues the chosen option as a user message via the same SendAsync path.
        /// </summary>
        public async Task ChooseAsync(string choice)
        {
            if (string.IsNullOrEmpty(choice)) return;
            // Choice clicks are dropped during a send so the in-flight reply is not overwritten by
            // a new Input.
            if (IsThinking) return;
            Input = choice;
            await SendAsync();
        }

        // ---- core send pipeline ----

        private async Task SendAsync()
        {
            // Quietly ignores blank drafts and sends made before the orchestrator is bound; the
            // draft is left in place in those cases.
            if (string.IsNullOrWhiteSpace(Input) || Orchestrator == null) return;
            // Re-entrancy guard: cancellationTokenSource is a single field, so a second concurrent
            // send would overwrite the first one's token.
            if (IsThinking) return;

            var displayedUser = Input.Trim();
            // Attach source context as a markdown suffix only — not shown in the bubble.
            var contextSuffix = BuildContextSuffix();
            // The model sees the user's text plus the context block; only displayedUser goes into
            // the bubble. Example: "hi" with one included item becomes "hi" followed by a blank
            // line and then the suffix, which begins with its own blank lines and separator.
            var modelText     = string.IsNullOrEmpty(contextSuffix) ? displayedUser : displayedUser + "\n\n" + contextSuffix;
            // The draft is cleared before any await, so the input box empties at once and a
            // repeated Send finds nothing to send.
            Input = string.Empty;
            ErrorBanner = null;
            IsThinking = true;

            // Fresh cancellation token for this send. CancelCommand signals it to stop the response.
            cancellationTokenSource = new CancellationTokenSource();

            void Prep()
            {
                PendingChoices.Clear();
            }
            // Each UI change goes through UiDispatcher, so it must be set before the first send;
            // Invoke runs synchronously and keeps the bubble order user, then assistant.
            UiDispatcher.Invoke(Prep);

            // Show the user's bubble (without context suffix) + an empty assistant bubble immediately
            void AddUserBubble()
            {
                Messages.Add(new ChatMessageVm { Role = "user", Content = displayedUser });
            }
            UiDispatcher.Invoke(AddUserBubble);

            var assistant = new ChatMessageVm { Role = "assistant", Content = "" };
            void AddAssistantBubble()
            {
                Messages.Add(assistant);
            }
            UiDispatcher.Invoke(AddAssistantBubble);

            // Called by the orchestrator, possibly off the UI thread. Each delta is marshalled
            // synchronously, so appends keep their arrival order.
            void OnDelta(string delta)
            {
                void AppendDelta()
                {
                    assistant.Content += delta;
                }
                UiDispatcher.Invoke(AppendDelta);
            }

            try
            {
                // The orchestrator is expected to append this turn's user and assistant entries to
                // history; the choice scan below reads them back from there rather than from the
                // streamed bubble text.
                await Orchestrator.SendAsync(modelText, history, OnDelta, cancellationTokenSource.Token);

                // Pull choices off the last non-empty assistant message after the latest user message.
                int userIdx = -1;
                // Find the newest user entry so only assistant replies from this turn are
                // considered. If none exists, userIdx stays -1 and the whole history is scanned.
                for (int i = history.Messages.Count - 1; i >= 0; i--)
                    if (history.Messages[i].Role == ChatRole.User) { userIdx = i; break; }
                string lastText = null;
                // Walk backwards and take the newest assistant entry with text; empty entries from
                // tool-call turns are skipped. Example: history [User, Assistant "", Assistant
                // "Done"] yields "Done".
                for (int i = history.Messages.Count - 1; i > userIdx; i--)
                {
                    if (history.Messages[i].Role == ChatRole.Assistant && !string.IsNullOrEmpty(history.Messages[i].Content))
                    {
                        lastText = history.Messages[i].Content;
                        break;
                    }
                }
                // A turn that produced no assistant text still gets a visible message instead of
                // an empty bubble.
                if (string.IsNullOrEmpty(lastText)) lastText = Resources.Strings.Chat_NoReply;

                List<string> choices;
                string cleaned = ExtractChoices(lastText, out choices);

                // The streamed text is replaced wholesale, so a choices block that arrived through
                // deltas disappears from the bubble once the send completes.
                void ApplyFinalContent()
                {
                    assistant.Content = cleaned;
                    PendingChoices.Clear();
                    if (choices != null)
                        foreach (var c in choices) PendingChoices.Add(c);
                }
                UiDispatcher.Invoke(ApplyFinalContent);
            }
            catch (OperationCanceledException)
            {
                // User stopped the send. The assistant bubble keeps whatever content arrived,
                // with a cancellation marker appended (or shown alone if nothing arrived).
                void MarkCancelled()
                {
                    // The assistant bubble is never left blank after a cancel: an empty bubble
                    // gets a standalone marker, otherwise the marker is appended after the partial
                    // text.
                    assistant.Content = string.IsNullOrEmpty(assistant.Content)
                        ? "_Cancelled._"
                        : assistant.Content + "\n\n_(cancelled)_";
                }
                UiDispatcher.Invoke(MarkCancelled);
            }
            catch (Exception ex)
            {
                // Any content already streamed into the assistant bubble stays; only the banner
                // reports the failure, and no choices are shown because they were cleared in Prep.
                ErrorBanner = Resources.Strings.Chat_ErrorBannerPrefix + ex.Message;
            }
            finally
            {
                // Disposed and nulled on every exit path, so CancelActiveSend after completion
                // finds null and does nothing. IsThinking is reset last, so a new send cannot
                // start until the old token is gone.
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                IsThinking = false;
            }
        }

        /// <summary>
        /// Signals the in-flight send to stop. Safe to call when nothing is in flight.
        /// </summary>
        private void CancelActiveSend()
        {
            var cts = cancellationTokenSource;
            if (cts != null) cts.Cancel();
        }

        /// <summary>
        /// Resets the chat panel to a fresh state: empty display, empty model history, no pending
        /// choices, no error banner, empty input. No-op while a send is in flight.
        /// </summary>
        private void ClearChat()
        {
            // Clearing mid-send would empty history while the orchestrator is still writing to it,
            // so it is refused.
            if (IsThinking) return;
            Messages.Clear();
            history.Clear();
            PendingChoices.Clear();
            ErrorBanner = null;
            Input = string.Empty;
        }

        // ---- helpers ----

        /// <summary>
        /// Strips a `:::choices ... :::` block from the assistant's reply,
        /// returning the cleaned text and any extracted choices (at most five).
        /// </summary>
        private static string ExtractChoices(string content, out List<string> choices)
        {
            choices = null;
            // Null content comes back as an empty string with no choices.
            if (string.IsNullOrEmpty(content)) return content ?? string.Empty;
            var m = System.Text.RegularExpressions.Regex.Match(
                content,
                @":::\s*choices\s*(?<items>.*?)\s*:::",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            if (!m.Success) return content;

            // Pipe-separated items. Example: "A | | B" yields ["A","B"]; blanks are dropped and at
            // most five are kept.
            var items = m.Groups["items"].Value.Split(new[] { '|' });
            var list = new List<string>();
            foreach (var raw in items)
            {
                var t = raw.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                list.Add(t);
                if (list.Count >= 5) break;
            }
            // A block with no usable items is left in the text rather than stripped.
            if (list.Count == 0) return content;
            choices = list;
            // Only the matched block is removed; trailing whitespace is trimmed so no gap is left
            // where the block sat.
            return content.Remove(m.Index, m.Length).TrimEnd();
        }

        /// <summary>
        /// Attach-file command; performs no action.
        /// </summary>
        public ICommand AttachFileCommand
        {
            get
            {
                if (attachFileCommand == null)
                    attachFileCommand = new RelayCommand(_ => { });
                return attachFileCommand;
            }
        }
        private ICommand attachFileCommand;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Simple ICommand that calls a delegate; CanExecute is always true.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> exec;
        public RelayCommand(Action<object> exec) { this.exec = exec; }
        /// <summary>
        /// Always executable; the command bodies guard themselves, for example with their
        /// IsThinking checks.
        /// </summary>
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter) { exec(parameter); }
        public event EventHandler CanExecuteChanged;
    }

    /// <summary>
    /// Selectable context item attached to outgoing messages.
    /// </summary>
    public class ContextItem
    {
        public string Label { get; set; }
        public string Detail { get; set; }
        public string Icon { get; set; }
        public bool IsIncluded { get; set; } = true;
    }

    /// <summary>Display-side mirror of one chat bubble. Plain string Content keeps binding simple.</summary>
    public class ChatMessageVm : INotifyPropertyChanged
    {
        private string content;
        private List<string> choices;
        public string Role { get; set; }
        public string Content { get { return content; } set { content = value; OnPropertyChanged(nameof(Content)); } }
        public List<string> Choices
        {
            get { return choices; }
            set { choices = value; OnPropertyChanged(nameof(Choices)); OnPropertyChanged(nameof(HasChoices)); }
        }
        public bool HasChoices { get { return choices != null && choices.Count > 0; } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    public class NullToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value == null) return Visibility.Collapsed;
            // An empty string is treated like null, so an empty ErrorBanner stays hidden.
            if (value is string s && string.IsNullOrEmpty(s)) return Visibility.Collapsed;
            return Visibility.Visible;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) { throw new NotSupportedException(); }
    }

    public class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Throws on null or non-bool input; it expects a bound bool.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) { return !(bool)value; }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) { return !(bool)value; }
    }

    public class BoolToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            bool b = value is bool && (bool)value;
            // The converter parameter "inverse" (any case) flips the result.
            if (p is string && string.Equals((string)p, "inverse", StringComparison.OrdinalIgnoreCase)) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
        {
            // Only Visible maps back to true; Hidden and Collapsed both give false, and the
            // inverse parameter is ignored here.
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
