/*
 * Shows a chat with a technician in one list box. Outgoing text goes through the send delegate
 * supplied by the caller and is echoed into the list only after that delegate finishes. Incoming
 * messages arrive through AddRemoteMessage. Both paths append to the same observable collection
 * bound to the list and scroll to the newest entry.
 */
namespace IxnoLix.Soforthilfe;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

public partial class ChatWindow : Window
{
    private readonly Func<string, CancellationToken, Task> _sendAsync;
    private readonly ObservableCollection<ChatEntry> _messages = [];

    /// <summary>
    /// The delegate receives the trimmed message text. Focus is set on Loaded, once the text box is
    /// part of the shown window.
    /// </summary>
    public ChatWindow(Func<string, CancellationToken, Task> sendAsync)
    {
        InitializeComponent();
        _sendAsync = sendAsync;
        Messages.ItemsSource = _messages;
        Loaded += (_, _) => MessageInput.Focus();
    }

    /// <summary>
    /// The new entry is always last, so [^1] is the entry just added.
    /// </summary>
    public void AddRemoteMessage(string text, DateTimeOffset sentAt)
    {
        _messages.Add(ChatEntry.Remote(text, sentAt));
        Messages.ScrollIntoView(_messages[^1]);
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
        => await SendCurrentAsync();

    private async void MessageInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter falls through, so the multi-line box (AcceptsReturn) inserts a newline,
        // while plain Enter sends.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return;
        }

        // Marking the key as handled stops the text box from also inserting a newline for this
        // Enter.
        e.Handled = true;
        await SendCurrentAsync();
    }

    private async Task SendCurrentAsync()
    {
        // Empty or whitespace-only input sends nothing, and neither does a click or Enter while an
        // earlier send is still awaited.
        var text = MessageInput.Text.Trim();
        if (text.Length == 0 || !SendButton.IsEnabled)
        {
            return;
        }

        // The button stays disabled while the send is awaited, so neither a second click nor Enter
        // can start an overlapping send.
        SendButton.IsEnabled = false;
        try
        {
            // The echo and the clearing run only after a successful send. On failure the text
            // stays in the box and can be sent again.
            await _sendAsync(text, CancellationToken.None);
            _messages.Add(ChatEntry.Local(text));
            Messages.ScrollIntoView(_messages[^1]);
            MessageInput.Clear();
            MessageInput.Focus();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private sealed record ChatEntry(string Sender, string Text, string Time,
        Brush Background, HorizontalAlignment Alignment)
    {
        public static ChatEntry Local(string text)
            => new("Ich", text, DateTime.Now.ToString("HH:mm"),
                new SolidColorBrush(Color.FromRgb(218, 243, 252)), HorizontalAlignment.Right);

        /// <summary>
        /// The sender's timestamp is converted to local time, so both sides show the same clock.
        /// </summary>
        public static ChatEntry Remote(string text, DateTimeOffset sentAt)
            => new("Techniker", text, sentAt.ToLocalTime().ToString("HH:mm"),
                Brushes.White, HorizontalAlignment.Left);
    }
}
