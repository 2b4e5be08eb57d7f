/*
 * Chat input box. On Return it sends non-empty text to the registered callbacks, records it at the
 * front of a capped history and clears the box, and Up and Down walk that history. The box starts
 * with a localized hint that is cleared on first focus. StartTell prefills a /tell command and
 * suppresses that clearing. In the history, index 0 is the newest entry and -1 means not browsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using CompanionApp;
using CompanionApp.Properties;

namespace Win32
{
    /// <summary>
    /// Interaction logic for ChatMessageSenderView.xaml
    /// </summary>
    public partial class ChatMessageSenderView : UserControl, IChatMessageSenderView
    {
        public ChatMessageSenderView()
        {
            InitializeComponent();
            ChatMessage.Text = Loc.chat_typehere;
        }

        void IChatMessageSenderView.RegisterOnSendMessage(Action<string> callback)
        {
            // Callbacks are combined, so every registered handler receives each sent message.
            mOnSendMessage += callback;
        }

        void IChatMessageSenderView.Clear()
        {
        }

        void IChatMessageSenderView.StartTell(String playerName)
        {
            // The result is "/tell " followed directly by the given name, for example "/tell "
            // plus name.
            ChatMessage.Text = "/tell ";
            ChatMessage.Text += playerName;
            // Clearing the flag stops the next first focus from wiping the prefilled command.
            this.mFirstFocus = false;
        }

        private Action<String> mOnSendMessage = (message)=>{};
        private bool mFirstFocus = true;

        private void ChatMessage_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                string text = this.ChatMessage.Text;
                // Empty text is neither sent nor recorded, but the box is still cleared below.
                if (text.Count() > 0)
                {
                    mOnSendMessage(text);

                    // Add the message to the front of the past command list
                    // if this is the same command as was previously sent, don't re-enter it into the history, just reset the view
                    if (this.pastCommands.Count == 0 || (this.pastCommands[0] != text))
                    {
                        // Inserting at 0 keeps the newest entry first. Once 30 entries are stored,
                        // the 31st insert drops the oldest.
                        this.pastCommands.Insert(0, text);
                        // if beyond capacity, remove the last item
                        if (this.pastCommands.Count > ChatMessageSenderView.maxCommandHistoryCount)
                        {
                            this.pastCommands.RemoveAt(this.pastCommands.Count - 1);
                        }
                    }

                    // Do this regardless to reset the scroll position to the top.
                    this.pastCommandIndex = -1;
                }
                this.ChatMessage.Text = String.Empty;
            }
            else if (e.Key == Key.Up)
            {
                StepPastCommand(true);
            }
            else if (e.Key == Key.Down)
            {
                StepPastCommand(false);
            }
        }

        private void StepPastCommand(bool isBackInTime)
        {
            // Worked example: Up passes true, so nextIndex = index - (-1) = index + 1, which is
            // older. Down gives index - 1. From -1, Up lands on 0, the newest command.
            const int goForward = -1;   // go forward in the past command index means get smaller. Yay time travel! 
            int nextIndex = this.pastCommandIndex - (isBackInTime ? goForward : -goForward);
            // At the oldest entry, Up computes an index equal to Count and does nothing.
            if (nextIndex < this.pastCommands.Count) // don't go past the back end
            {
                if (nextIndex >= 0) // if greater than zero, display that past command
                {
                    this.pastCommandIndex = nextIndex;
                    this.ChatMessage.Text = this.pastCommands[this.pastCommandIndex];
                    // Moving the caret to the end lets the user keep typing after the recalled
                    // command.
                    this.ChatMessage.CaretIndex = this.ChatMessage.Text.Length;
                }
                else // if index is less than zero, display a blank command and reset the index, that's the end of the past
                {
                    // Down from index 0 gives -1, which leaves an empty box and ends browsing.
                    this.pastCommandIndex = -1;
                    this.ChatMessage.Text = "";
                }
            }
        }

        private void ChatMessage_GotFocus(object sender, RoutedEventArgs e)
        {
            if (mFirstFocus)
            {
                ChatMessage.Text = String.Empty;
                mFirstFocus = false;
            }
        }

        // Number of commands to remember when past commands are requested.
        private const int            maxCommandHistoryCount = 30;
        /// <summary>
        /// Starts at 0. Every send with text resets it to -1, the not-browsing value.
        /// </summary>
        private int                     pastCommandIndex = 0;
        private List<String>            pastCommands = new List<string>();
    }
}
