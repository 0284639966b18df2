using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Compose-and-read message window. Composer for new messages with a
    /// Previous Messages sidebar that doubles as the reader (Mail.app /
    /// Apple Mail pattern). History is sent to the server and listed
    /// newest-first.
    /// </summary>
    public partial class ContactForm : Window
    {
        /// <summary>
        /// Sent with every message and stamped on the local copy added after a successful send.
        /// </summary>
        private const int BusbarPluginId = 1;
        /// <summary>
        /// Must match the "0 / 350" and "0 / 500" initial counter texts in the XAML, which are only
        /// rewritten once the text changes.
        /// </summary>
        private const int MaxSubjectLength = 350;
        private const int MaxMessageLength = 500;

        private static readonly Brush CounterGray = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F));
        private static readonly Brush CounterWarn = new SolidColorBrush(Color.FromRgb(0xB5, 0x89, 0x00));
        private static readonly Brush CounterError = new SolidColorBrush(Color.FromRgb(0xB7, 0x1C, 0x1C));

        /// <summary>
        /// Read once at construction. Signing in later does not enable Send in an already open
        /// window.
        /// </summary>
        private readonly PluginUser _activeUser;
        /// <summary>
        /// While true, Send, Ctrl+Enter and Clear draft do nothing and Send stays disabled.
        /// </summary>
        private bool _isSending;

        public ContactForm()
        {
            InitializeComponent();
            _activeUser = PluginDataStore.PluginUserInfo;
            Loaded += OnLoaded;
        }

        // -----------------------------------------------------------------
        // Lifecycle
        // -----------------------------------------------------------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadHistory();
            UpdateSendEnabled();

            // This runs after UpdateSendEnabled, which already disables Send with no user. This
            // block only adds the explanation to the hint.
            if (_activeUser == null)
            {
                composerHint.Text = "You're not signed in. Send is disabled until you log in.";
                SendBtn.IsEnabled = false;
            }
        }

        // -----------------------------------------------------------------
        // History list
        // -----------------------------------------------------------------

        private void LoadHistory()
        {
            historyListBox.Items.Clear();

            // A null store counts as empty and null entries are skipped. With no signed-in user,
            // every stored message is listed.
            var history = (PluginDataStore.UserMessages ?? new List<BusbarPluginUserMessage>())
                .Where(m => m != null)
                .Where(m => _activeUser == null || (m.BimUserId == _activeUser.Id))
                .OrderByDescending(m => m.CreatedAt)
                .ToList();

            historyTitle.Text = history.Count == 0
                ? "Previous Messages"
                : $"Previous Messages ({history.Count})";

            // The placeholder has no Tag, so selecting it would read as no selection.
            if (history.Count == 0)
            {
                // Empty placeholder row.
                historyListBox.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text = "No previous messages.",
                        FontFamily = new FontFamily("Roboto, Segoe UI"),
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F))
                    },
                    IsEnabled = false,
                    Focusable = false
                });
                return;
            }

            foreach (var message in history)
            {
                // Tag holds the very instance from the store. SendBtn_Click relies on this to find
                // a new message by reference.
                var item = new ListBoxItem
                {
                    Content = BuildHistoryItemLabel(message),
                    Tag = message
                };
                historyListBox.Items.Add(item);
            }
        }

        private static StackPanel BuildHistoryItemLabel(BusbarPluginUserMessage m)
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(m.Subject) ? "(no subject)" : m.Subject,
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            stack.Children.Add(new TextBlock
            {
                Text = m.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F)),
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 6, 0, 0)
            });

            return stack;
        }

        private void HistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = historyListBox.SelectedItem as ListBoxItem;
            var message = item?.Tag as BusbarPluginUserMessage;

            // Runs whenever the selection empties, for example from Items.Clear in LoadHistory or
            // from New message. It only resets the reader contents and never switches the reader
            // and composer panels.
            if (message == null)
            {
                selectedHeaderBorder.Visibility = Visibility.Collapsed;
                selectedBodyScroll.Visibility = Visibility.Collapsed;
                emptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            selectedSubjectText.Text = string.IsNullOrEmpty(message.Subject) ? "(no subject)" : message.Subject;
            // Switching the reader also exits the composer (Mail.app pattern).
            composerPanel.Visibility = Visibility.Collapsed;
            readerPanel.Visibility = Visibility.Visible;
            selectedDateText.Text = message.CreatedAt.ToString("yyyy-MM-dd HH:mm");
            selectedBodyText.Text = string.IsNullOrEmpty(message.Message) ? "(empty message)" : message.Message;

            emptyStatePanel.Visibility = Visibility.Collapsed;
            selectedHeaderBorder.Visibility = Visibility.Visible;
            selectedBodyScroll.Visibility = Visibility.Visible;
        }

        // -----------------------------------------------------------------
        // New-message button
        // -----------------------------------------------------------------

        private void NewMessageBtn_Click(object sender, RoutedEventArgs e)
        {
            // Deselect any selected message so the history highlight clears.
            historyListBox.SelectedItem = null;

            // Hide the reader and show the composer.
            readerPanel.Visibility = Visibility.Collapsed;
            composerPanel.Visibility = Visibility.Visible;

            // Move keyboard focus to the subject field so the user can type
            // immediately without having to click into it.
            subjectBox.Focus();
        }

        // -----------------------------------------------------------------
        // Clear Draft — wipes the composer fields and returns to the
        // previous-messages reader. Ignored while a send is in flight so
        // the user can't lose the message mid-send.
        // -----------------------------------------------------------------

        private void ClearDraftBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isSending)
            {
                return;
            }

            subjectBox.Clear();
            messageBox.Clear();

            // Clear() raised TextChanged for both boxes, so the counters, placeholders and Send
            // state are already reset.
            composerPanel.Visibility = Visibility.Collapsed;
            readerPanel.Visibility = Visibility.Visible;
            // Move focus to the button that brings the composer back so the
            // user doesn't lose keyboard context.
            NewMessageBtn.Focus();
        }

        // -----------------------------------------------------------------
        // Subject + message wiring
        // -----------------------------------------------------------------

        private void SubjectBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only text hides the placeholder even though it doesn't enable Send.
            subjectPlaceholder.Visibility = string.IsNullOrEmpty(subjectBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Counts raw length, including spaces and line breaks, while Send trims. For example,
            // a 350-character subject plus a trailing space shows 351 in red and disables Send.
            UpdateCounter(subjectCounter, subjectBox.Text?.Length ?? 0, MaxSubjectLength);
            UpdateSendEnabled();
        }

        private void MessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            messagePlaceholder.Visibility = string.IsNullOrEmpty(messageBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            UpdateCounter(messageCounter, messageBox.Text?.Length ?? 0, MaxMessageLength, "    ·    Ctrl+Enter to send");
            UpdateSendEnabled();
        }

        private static void UpdateCounter(TextBlock block, int used, int max, string suffix = null)
        {
            if (block == null) return;
            block.Text = used + " / " + max + (suffix ?? string.Empty);

            // Warn starts at 80% of the limit (280 of 350, 400 of 500). Error starts one past the
            // limit (351, 501).
            if (used > max)
            {
                block.Foreground = CounterError;
            }
            else if (used >= max * 0.8)
            {
                block.Foreground = CounterWarn;
            }
            else
            {
                block.Foreground = CounterGray;
            }
        }

        private void UpdateSendEnabled()
        {
            // Every control is null-checked, so a call made before any of them is assigned leaves
            // Send untouched.
            int subjectLen = subjectBox?.Text?.Length ?? 0;
            int messageLen = messageBox?.Text?.Length ?? 0;

            // Whitespace-only fields don't count, which matches the trimming in SendBtn_Click.
            bool hasRequiredFields = !string.IsNullOrWhiteSpace(subjectBox?.Text)
                && !string.IsNullOrWhiteSpace(messageBox?.Text);
            bool withinLimits = subjectLen <= MaxSubjectLength
                && messageLen <= MaxMessageLength;

            if (SendBtn != null)
            {
                SendBtn.IsEnabled = hasRequiredFields && withinLimits && _activeUser != null && !_isSending;
            }
        }

        private void MessageBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter in the message box sends without taking the
            // hands off the keyboard.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Marked handled even when Send is disabled, so Ctrl+Enter never inserts a line
                // break.
                e.Handled = true;
                if (SendBtn.IsEnabled)
                {
                    // This goes through the same handler as the button, so its guards and
                    // validation apply.
                    SendBtn_Click(SendBtn, new RoutedEventArgs());
                }
            }
        }

        // -----------------------------------------------------------------
        // Refresh — re-pull the user's history from the API into
        // PluginDataStore.UserMessages and re-render the list. Useful if
        // the user expects the server to have new messages they didn't
        // see (e.g. message sent from another machine).
        // -----------------------------------------------------------------

        private async void RefreshHistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_activeUser == null)
            {
                return;
            }

            // Disabled for the duration so refreshes can't overlap.
            RefreshHistoryBtn.IsEnabled = false;
            string previousTitle = historyTitle.Text;
            historyTitle.Text = "Previous Messages (refreshing…)";
            try
            {
                ApiService service = new ApiService();
                await service.LoadUserMessagesAsync(_activeUser.Id);
            }
            catch
            {
                // Same fail-quiet policy as the send path: a transient
                // refresh failure shouldn't surface a modal.
            }
            finally
            {
                // Re-render from PluginDataStore, which also resets the
                // title with the current count.
                LoadHistory();
                RefreshHistoryBtn.IsEnabled = true;
                if (string.IsNullOrEmpty(historyTitle.Text))
                {
                    historyTitle.Text = previousTitle;
                }
            }
        }

        // -----------------------------------------------------------------
        // Toast — short confirmation bubble after a successful send.
        // Auto-dismisses on a fade-in/hold/fade-out timeline; never
        // blocks the user.
        // -----------------------------------------------------------------

        private async void ShowToast(string message, int holdMs = 2000)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            toastText.Text = message;
            toastBorder.Visibility = Visibility.Visible;
            // Reset so the fade-in always starts from fully transparent.
            toastBorder.Opacity = 0.0;

            // Fade in.
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(
                0.0, 1.0, TimeSpan.FromMilliseconds(180));
            toastBorder.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            // Must resume on the UI thread, since the code after the await touches toastBorder.
            await Task.Delay(holdMs).ConfigureAwait(true);

            // Fade out.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(
                1.0, 0.0, TimeSpan.FromMilliseconds(260));
            toastBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            // Waits 20 ms longer than the 260 ms fade-out so the fade finishes before the toast is
            // collapsed.
            await Task.Delay(280).ConfigureAwait(true);
            // Removing the animation is needed for the local Opacity assignment to take effect.
            // Otherwise the animated value keeps overriding it.
            toastBorder.BeginAnimation(UIElement.OpacityProperty, null);
            toastBorder.Opacity = 0.0;
            toastBorder.Visibility = Visibility.Collapsed;
        }

        // -----------------------------------------------------------------
        // Send button
        //
        // On success the new message is added to the local
        // PluginDataStore.UserMessages and the list is refreshed; the
        // composer is cleared. On any failure we leave the composer
        // populated so the user doesn't lose their draft.
        // -----------------------------------------------------------------

        private async void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_activeUser == null || _isSending)
            {
                return;
            }

            // The trimmed text is what gets validated, sent and stored locally.
            string subject = subjectBox.Text?.Trim() ?? string.Empty;
            string message = messageBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(message))
            {
                return;
            }

            if (subject.Length > MaxSubjectLength)
            {
                composerHint.Text = $"Subject is too long ({subject.Length} chars). " +
                                    $"Maximum is {MaxSubjectLength}.";
                return;
            }
            if (message.Length > MaxMessageLength)
            {
                composerHint.Text = $"Message is too long ({message.Length} chars). " +
                                    $"Maximum is {MaxMessageLength}.";
                return;
            }

            _isSending = true;
            // Read-only rather than disabled, so the draft stays visible and selectable during the
            // send.
            subjectBox.IsReadOnly = true;
            messageBox.IsReadOnly = true;
            ClearDraftBtn.IsEnabled = false;
            SendBtn.IsEnabled = false;
            composerHint.Text = "Sending…";

            bool sent;
            try
            {
                ApiService service = new ApiService();
                sent = await service.SendUserMessageAsync(_activeUser.Id, BusbarPluginId, subject, message);
            }
            catch
            {
                // Any exception counts as a failed send, and the composer keeps the draft.
                sent = false;
            }

            if (sent)
            {
                // Keep a reference to the local copy so the selection
                // lookup after LoadHistory can find the same instance.
                var fresh = new BusbarPluginUserMessage
                {
                    BimUserId = _activeUser.Id,
                    PluginId = BusbarPluginId,
                    Subject = subject,
                    Message = message,
                    CreatedAt = DateTime.Now
                };
                // Creates the store if it was never loaded, so the new message can still be
                // listed.
                if (PluginDataStore.UserMessages == null)
                {
                    PluginDataStore.UserMessages = new List<BusbarPluginUserMessage>();
                }
                PluginDataStore.UserMessages.Add(fresh);

                // Wipe the composer and re-render the history list with
                // the new entry at the top.
                subjectBox.Text = string.Empty;
                messageBox.Text = string.Empty;
                // The new message normally sorts first because it has the latest CreatedAt.
                LoadHistory();
                composerHint.Text = "Fill in both subject and message, then click send.";

                // Select the new message in the sidebar and switch the
                // reader to it so the user can confirm what went out.
                // LoadHistory put the exact instance into each
                // ListBoxItem.Tag, so a reference match is enough.
                var freshItem = historyListBox.Items
                    .Cast<ListBoxItem>()
                    .FirstOrDefault(item => ReferenceEquals(item.Tag, fresh));
                // Setting the selection raises SelectionChanged, which hides the composer and
                // shows the new message in the reader.
                historyListBox.SelectedItem = freshItem;

                // This is not awaited. The toast runs on its own while the method carries on.
                ShowToast("✓  Message sent");
            }
            else
            {
                composerHint.Text = "The message could not be sent. Check your connection and try again.";
            }

            // Reached on both success and failure, because every exception from the send is caught
            // above.
            _isSending = false;
            subjectBox.IsReadOnly = false;
            messageBox.IsReadOnly = false;
            ClearDraftBtn.IsEnabled = true;
            // Recomputed from the fields rather than simply re-enabled, so an emptied composer or
            // a missing user keeps Send off.
            UpdateSendEnabled();
        }
    }
}
