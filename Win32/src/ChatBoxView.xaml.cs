/*
 * Shows the chat log as a ListBox of wrapped TextBlocks. A player message becomes a coloured
 * prefix followed by runs from its parsed text list, and each run carries its own colour and font
 * format. Command messages are added as plain white text. New player lines are scrolled into view
 * unless the list has focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using CompanionApp;

namespace Win32
{
    /// <summary>
    /// Interaction logic for ChatBoxView.xaml
    /// </summary>
    public partial class ChatBoxView : UserControl, IChatBoxView
    {
        public ChatBoxView()
        {
            InitializeComponent();
        }

        void IChatBoxView.OnPlayerMessage(PlayerMessage message)
        {
            AddChatMessage(message);
        }

        void IChatBoxView.OnCommandMessage(string message)
        {
            TextBlock text = CreateNewTextControl();
            text.Foreground = new SolidColorBrush(Colors.White);
            text.Inlines.Add(message);
            ChatBox.Items.Add(text);
        }

        private TextBlock CreateNewTextControl()
        {
            TextBlock text = new TextBlock();

            text.FontSize = 16;

            text.TextWrapping = TextWrapping.Wrap;
            text.HorizontalAlignment = HorizontalAlignment.Left;
            text.VerticalAlignment = VerticalAlignment.Top;

            RenderOptions.SetBitmapScalingMode(text, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetClearTypeHint(text, ClearTypeHint.Enabled);
            RenderOptions.SetEdgeMode(text, EdgeMode.Unspecified);

            return text;
        }

        private void AddChatMessage(PlayerMessage message)
        {
            TextBlock text = CreateNewTextControl();

            // FormatMessagePrefix must run before GetColor(message) on the next line. For Sender
            // messages it rewrites From.Color to white, so the prefix is then drawn white.
            var prefixInline = new Run(FormatMessagePrefix(message));
            prefixInline.Foreground = GetColor(message);
            text.Inlines.Add(prefixInline);

            AddFormattedMessageRun(message, text);

            ChatBox.Items.Add(text);

            // While the list has focus, the scroll position is left alone, so a user browsing
            // older lines is not moved.
            if (ChatBox.IsFocused == false)
            {
                ChatBox.ScrollIntoView(text);
            }
        }

        private void AddFormattedMessageRun(PlayerMessage message, TextBlock text)
        {
            foreach(var textRun in message.ParsedTextList)
            {
                Run r = new Run(textRun.Text);
                r.Foreground = GetColor(textRun.Color);

                // Each run gets at most one format. Strikethrough is applied as a text decoration
                // rather than a wrapping inline, and unknown formats fall through to plain text.
                switch (textRun.Format)
                {
                    case TextParser.FontFormat.Bold:
                        text.Inlines.Add(new Bold(r));
                        break;
                    case TextParser.FontFormat.StrikeThrough:
                        r.TextDecorations = TextDecorations.Strikethrough;
                        text.Inlines.Add(r);
                        break;
                    case TextParser.FontFormat.Underline:
                        text.Inlines.Add(new Underline(r));
                        break;
                    case TextParser.FontFormat.Italic:
                        text.Inlines.Add(new Italic(r));
                        break;
                    default:
                        text.Inlines.Add(r);
                        break;
                }
            }
        }

        private SolidColorBrush GetColor(ColorVal val)
        {
            // All four channels are copied, including alpha, so a colour with A of 0 draws
            // invisible text.
            return new System.Windows.Media.SolidColorBrush(new System.Windows.Media.Color { R = val.R, G = val.G, B = val.B, A = val.A });
        }

        private SolidColorBrush GetColor(PlayerMessage message)
        {
            // Relayer prefixes are always white, whatever the sender's colour.
            if (message.Type == PlayerMessage.MessageType.Relayer)
                return new SolidColorBrush(Colors.White);
            else
            {
                ColorVal color = Utilities.getPixelColorFor(message.From.Color);
                return GetColor(color);
            }
        }

        private string FormatChatMessage(PlayerMessage message)
        {
            return message.Message;
        }

        private string FormatMessagePrefix(PlayerMessage message)
        {
            string prefix = message.Prefix;

            if(message.Type == PlayerMessage.MessageType.Sender)
            {
                // This changes the PlayerMessage object itself, so the white colour persists for
                // anyone else holding that message.
                message.From.Color = Utilities.GetIntForColor(ColorVal.White);
            }

            return prefix;
        }
    }
}
