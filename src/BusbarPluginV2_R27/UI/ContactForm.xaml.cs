/*
 * Drives a WPF window where the plugin user reads earlier messages and writes new ones. On load,
 * the history list is rebuilt from the message cache held on PluginDataStore, and selecting an
 * entry fills the reader pane. The new-message and clear-draft buttons switch between the reader
 * and composer panels. Every edit in the composer refreshes the length counters and works out
 * again whether Send is enabled. Sending goes through ApiService; on success the new message is
 * added to the shared cache, the list is rebuilt and the new entry is selected. The _isSending
 * flag is read by the send, clear-draft and enable logic so a second request cannot start while
 * one is running.
 */
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BusbarPluginV2_R27.UI
{
    public partial class ContactForm : Window
    {
        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------

        private readonly PluginUser _activeUser;
        /// <summary>
        /// True from the moment a send passes validation until the request finishes. While it is
        /// set, SendBtn_Click and ClearDraftBtn_Click return early and UpdateSendEnabled keeps Send
        /// disabled.
        /// </summary>
        private bool _isSending;

        /// <summary>
        /// Passed to SendUserMessageAsync and stored as PluginId on the cached copy of a sent
        /// message.
        /// </summary>
        private const int BusbarPluginId = 1;
        /// <summary>
        /// Limits are checked against the raw box text in UpdateSendEnabled and against the trimmed
        /// text in SendBtn_Click. The counters also colour themselves against these limits.
        /// </summary>
        private const int MaxSubjectLength = 350;
        private const int MaxMessageLength = 500;

        // Counter text colours.
        private static readonly Brush CounterGray = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F));
        /// <summary>
        /// Used from 80% of the limit up to and including it, e.g. 280 to 350 characters for the
        /// subject.
        /// </summary>
        private static readonly Brush CounterWarn = new SolidColorBrush(Color.FromRgb(0xB5, 0x89, 0x00));
        /// <summary>
        /// Used only when the count is over the limit, e.g. 351 subject characters.
        /// </summary>
        private static readonly Brush CounterError = new SolidColorBrush(Color.FromRgb(0xB7, 0x1C, 0x1C));

        public ContactForm()
        {
            InitializeComponent();

            // Read once; the field is readonly, so signing in after the window opens is not picked
            // up by this instance.
            _activeUser = PluginDataStore.PluginUserInfo;

            Loaded += OnLoaded;
        }

        // ---------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadHistory();
            // With both boxes empty, Send is already disabled here. For a missing user, the block
            // below also replaces the composer hint.
            UpdateSendEnabled();

            // No user -- disable send and guide them, leaving the history
            // browseable so signed-out users can still read past messages.
            if (_activeUser == null)
            {
                composerHint.Text = "You're not signed in. Send is disabled until you log in.";
                SendBtn.IsEnabled = false;
            }
        }

        // ---------------------------------------------------------------
        // History list
        // ---------------------------------------------------------------

        /// <summary>
        /// Repopulates the history list from PluginDataStore.UserMessages,
        /// filtered to the current user (if logged in) and ordered newest
        /// first. The cache lives on PluginDataStore -- LoadHistory reads
        /// from memory and never hits the network.
        /// </summary>
        private void LoadHistory()
        {
            // Each call rebuilds the list from scratch. SendBtn_Click depends on this to find its
            // new entry afterwards by the Tag reference.
            historyListBox.Items.Clear();

            // A null cache counts as empty and null entries are dropped. Without a user, every
            // cached message is listed; with one, only messages whose BimUserId equals its Id.
            // Newest CreatedAt comes first.
            var filtered = (PluginDataStore.UserMessages ?? new List<BusbarPluginUserMessage>())
                .Where(m => m != null)
                .Where(m => _activeUser == null || m.BimUserId == _activeUser.Id)
                .OrderByDescending(m => m.CreatedAt)
                .ToList();

            // The count appears only when it is non-zero, e.g. three messages give "Previous
            // Messages (3)".
            historyTitle.Text = filtered.Count == 0
                ? "Previous Messages"
                : $"Previous Messages ({filtered.Count})";

            if (filtered.Count == 0)
            {
                // The placeholder row has no Tag and is disabled and unfocusable, so it is not a
                // selectable message.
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

            foreach (var msg in filtered)
            {
                // Tag holds the message object itself. Both the selection handler and the lookup
                // after a send read it back from here.
                historyListBox.Items.Add(new ListBoxItem
                {
                    Content = BuildHistoryItemLabel(msg),
                    Tag = msg
                });
            }
        }

        /// <summary>
        /// Builds a two-line label: the subject, or "(no subject)" when null or empty, cut off with
        /// an ellipsis, then the creation time as yyyy-MM-dd HH:mm.
        /// </summary>
        private static StackPanel BuildHistoryItemLabel(BusbarPluginUserMessage m)
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical };

            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(m.Subject) ? "(no subject)" : m.Subject,
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1a, 0x1a, 0x1a)),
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

        // ---------------------------------------------------------------
        // Selection
        // ---------------------------------------------------------------

        private void HistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item without a message Tag, falls into the empty-state
            // branch.
            var item = historyListBox.SelectedItem as ListBoxItem;
            var selected = item?.Tag as BusbarPluginUserMessage;

            if (selected == null)
            {
                selectedHeaderBorder.Visibility = Visibility.Collapsed;
                selectedBodyScroll.Visibility = Visibility.Collapsed;
                emptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            // Selecting a message implies the user clicked on this specific
            // entry -- swap back to the reader view even from composer mode.
            selectedSubjectText.Text = string.IsNullOrEmpty(selected.Subject) ? "(no subject)" : selected.Subject;
            
            composerPanel.Visibility = Visibility.Collapsed;
            readerPanel.Visibility = Visibility.Visible;
            // The reader uses the same fallbacks and date format as the list label, plus "(empty
            // message)" for a blank body.
            selectedDateText.Text = selected.CreatedAt.ToString("yyyy-MM-dd HH:mm");
            selectedBodyText.Text = string.IsNullOrEmpty(selected.Message) ? "(empty message)" : selected.Message;

            emptyStatePanel.Visibility = Visibility.Collapsed;
            selectedHeaderBorder.Visibility = Visibility.Visible;
            selectedBodyScroll.Visibility = Visibility.Visible;
        }

        private void NewMessageBtn_Click(object sender, RoutedEventArgs e)
        {
            // Deselect any history item, then swap the reader panel out for
            // the composer. Focus moves to the subject box so the user can
            // start typing without an extra click.
            historyListBox.SelectedItem = null;
            // When an item was selected, setting SelectedItem to null above runs the selection
            // handler, which resets the reader to its empty state before the reader is hidden.
            readerPanel.Visibility = Visibility.Collapsed;
            composerPanel.Visibility = Visibility.Visible;
            subjectBox.Focus();
        }
        
        private void ClearDraftBtn_Click(object sender, RoutedEventArgs e)
        {
            // A second guard alongside the button being disabled during a send, since the draft is
            // the text being sent.
            if (_isSending)
            {
                return;
            }
            // Clearing non-empty boxes fires both TextChanged handlers, which restore the
            // placeholders and counters and disable Send.
            subjectBox.Clear();
            messageBox.Clear();
            composerPanel.Visibility = Visibility.Collapsed;
            readerPanel.Visibility = Visibility.Visible;
            NewMessageBtn.Focus();
        }

        // ---------------------------------------------------------------
        // Composer
        // ---------------------------------------------------------------

        private void SubjectBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only for truly empty text. Whitespace hides it, although Send
            // stays disabled.
            subjectPlaceholder.Visibility = string.IsNullOrEmpty(subjectBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The counter uses the untrimmed length, e.g. 300 characters shows "300 / 350" in the
            // warning colour.
            UpdateCounter(subjectCounter, (subjectBox.Text?.Length ?? 0), MaxSubjectLength);
            UpdateSendEnabled();
        }

        private void MessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            messagePlaceholder.Visibility = string.IsNullOrEmpty(messageBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The suffix keeps the shortcut hint on the counter line, e.g. "120 / 500    ·
            // Ctrl+Enter to send".
            UpdateCounter(messageCounter, (messageBox.Text?.Length ?? 0), MaxMessageLength, suffix: "    ·    Ctrl+Enter to send");
            UpdateSendEnabled();
        }

        private static void UpdateCounter(TextBlock block, int used, int max, string suffix = null)
        {
            if (block == null)
            {
                return;
            }

            block.Text = $"{used} / {max}{suffix ?? string.Empty}";

            // There are three bands: above max is error, from 80% of max up to max is warning, and
            // below that is gray. With max 500, 399 is gray, 400 to 500 is warning and 501 is
            // error.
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
            // The content check rejects whitespace-only text, while the limits use the raw length.
            // So 351 characters including trailing spaces disable Send even when the trimmed text
            // would fit.
            var subjectLen = subjectBox?.Text?.Length ?? 0;
            var messageLen = messageBox?.Text?.Length ?? 0;

            var hasContent = !string.IsNullOrWhiteSpace(subjectBox?.Text)
                          && !string.IsNullOrWhiteSpace(messageBox?.Text);
            var withinLimits = subjectLen <= MaxSubjectLength
                            && messageLen <= MaxMessageLength;

            if (SendBtn != null)
            {
                // All four conditions must hold. This is the only line that can turn Send back on.
                SendBtn.IsEnabled = hasContent && withinLimits && _activeUser != null && !_isSending;
            }
        }

        private void MessageBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter is caught in the preview phase and marked handled, so no newline reaches
            // the box. Only the Control bit is tested, so other modifiers may also be held.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                // The button's enabled state serves as the gate, then the click handler is called
                // directly. SendBtn_Click repeats its own checks anyway.
                if (SendBtn.IsEnabled)
                {
                    SendBtn_Click(SendBtn, new RoutedEventArgs());
                }
            }
        }

        private async void RefreshHistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without a signed-in user there is no id to fetch by, so the refresh does nothing.
            if (_activeUser == null)
            {
                return;
            }
            // Disabling the button stops a second refresh from starting while one is pending.
            RefreshHistoryBtn.IsEnabled = false;
            var previousTitle = historyTitle.Text;
            historyTitle.Text = "Previous Messages (refreshing…)";

            try
            {
                var api = new ApiService();
                // No result is used here. Exceptions are swallowed, and the finally block rebuilds
                // the list from PluginDataStore whether the call succeeded or threw.
                await api.LoadUserMessagesAsync(_activeUser.Id);
            }
            catch
            {
            }
            finally
            {
                // LoadHistory replaces the "refreshing" title with the current count.
                LoadHistory();
                RefreshHistoryBtn.IsEnabled = true;
                if (string.IsNullOrEmpty(historyTitle.Text))
                {
                    historyTitle.Text = previousTitle;
                }
            }
        }

        // ---------------------------------------------------------------
        // Toast
        // ---------------------------------------------------------------

        private async void ShowToast(string message, int holdMs = 2000)
        {
            // Empty text shows no toast.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Timeline: 180 ms fade-in, a hold of holdMs (2000 by default), a 260 ms fade-out,
            // then a 280 ms wait so the fade finishes before the element is hidden.
            toastText.Text = message;
            toastBorder.Visibility = Visibility.Visible;
            toastBorder.Opacity = 0;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
            toastBorder.BeginAnimation(OpacityProperty, fadeIn);

            // ConfigureAwait(true) resumes on the UI thread, which the property writes that follow
            // require.
            await Task.Delay(holdMs).ConfigureAwait(true);

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260));
            toastBorder.BeginAnimation(OpacityProperty, fadeOut);

            await Task.Delay(280).ConfigureAwait(true);
            // Removing the animation clears the value it holds at its end, so the local Opacity
            // set next becomes the effective value.
            toastBorder.BeginAnimation(OpacityProperty, null);
            toastBorder.Opacity = 0;
            toastBorder.Visibility = Visibility.Collapsed;
        }

        // ---------------------------------------------------------------
        // Send
        // ---------------------------------------------------------------

        private async void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            // State is checked again here instead of relying on the button, because the keyboard
            // shortcut also calls this handler.
            if (_activeUser == null || _isSending)
            {
                return;
            }

            // Validation and the stored message both use trimmed text, so "  hi  " is sent as
            // "hi". Text that is only whitespace returns silently.
            var subject = subjectBox.Text?.Trim() ?? string.Empty;
            var message = messageBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(message))
            {
                return;
            }

            // Limits are measured after trimming, and the hint reports the trimmed length, e.g.
            // 360 characters against 350.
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

            // Lock the UI while the request is in flight.
            _isSending = true;
            // The boxes and the clear button are locked together with _isSending. They are
            // unlocked as one block at the end, on success or failure.
            subjectBox.IsReadOnly = true;
            messageBox.IsReadOnly = true;
            ClearDraftBtn.IsEnabled = false;
            SendBtn.IsEnabled = false;
            composerHint.Text = "Sending…";

            bool success;
            try
            {
                var api = new ApiService();
                success = await api.SendUserMessageAsync(_activeUser.Id, BusbarPluginId, subject, message);
            }
            catch
            {
                // Any exception counts as failure, the same as a false return, and both end in the
                // same hint.
                success = false;
            }

            if (success)
            {
                // Re-insert into the in-memory cache so the next LoadHistory
                // shows it without waiting for a server refresh.
                var fresh = new BusbarPluginUserMessage
                {
                    BimUserId = _activeUser.Id,
                    PluginId = BusbarPluginId,
                    Subject = subject,
                    Message = message,
                    CreatedAt = DateTime.Now
                };
                // Creates the shared cache if it does not exist, so the new entry has somewhere to
                // go.
                if (PluginDataStore.UserMessages == null)
                {
                    PluginDataStore.UserMessages = new List<BusbarPluginUserMessage>();
                }
                PluginDataStore.UserMessages.Add(fresh);

                // Clearing the text fires TextChanged. Because _isSending is still true at this
                // point, Send stays disabled.
                subjectBox.Text = string.Empty;
                messageBox.Text = string.Empty;

                // LoadHistory sorts by CreatedAt, so the local DateTime.Now puts the new message
                // first unless a cached message has a later timestamp.
                LoadHistory();
                composerHint.Text = "Fill in both subject and message, then click send.";

                // Select the freshly added entry so the user sees what was just sent.
                historyListBox.SelectedItem = historyListBox.Items
                    .Cast<ListBoxItem>()
                    .FirstOrDefault(item => ReferenceEquals(item.Tag, fresh));

                // ShowToast is not awaited, so the form unlocks right away while the toast plays.
                ShowToast("✓  Message sent");
            }
            else
            {
                // The draft is left in place so the user can retry.
                composerHint.Text = "The message could not be sent. Check your connection and try again.";
            }

            // The form unlocks on both paths. UpdateSendEnabled then recomputes Send from the
            // current text, so after a successful send, with empty boxes, it stays disabled.
            _isSending = false;
            subjectBox.IsReadOnly = false;
            messageBox.IsReadOnly = false;
            ClearDraftBtn.IsEnabled = true;
            UpdateSendEnabled();
        }
    }
}
