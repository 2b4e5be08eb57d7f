/*
 * Splits a string into runs that share one colour and one font format, driven by two-char codes:
 * the tag char followed by a key from mColors or mFormats. ParseText walks the string once, and
 * each recognised code closes the run before it through SliceNewParsedTextRange, which also moves
 * the shared start index along. The code pair itself never appears in any run's text. A shared
 * instance is exposed as Utilities.TextParser.
 */
using CompanionApp.MCJson;
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
    public class TextParser
    {
        //  The character the game uses to indicate a text formatting change
        private const int EDIT_TEXT_ATTRIBUTE_TAG = 167;

        // All MC formatting specifiers mapped to our own internal font format
        Dictionary<char, FontFormat> mFormats = new Dictionary<char, FontFormat>();

        // All MC 0-f chars mapped to rgb values.
        Dictionary<char, ColorVal> mColors = new Dictionary<char, ColorVal>();

        /// <summary>
        /// The keys are sixteen colour chars, '0' to '9' and 'a' to 'f', plus five format chars.
        /// All keys are lower case, so an upper-case letter after the tag is not recognised and
        /// stays in the text.
        /// </summary>
        public TextParser()
        {
            mColors['0'] = ColorVal.FromArgb(255, 0, 0, 0);
            mColors['1'] = ColorVal.FromArgb(255, 0, 0, 170);
            mColors['2'] = ColorVal.FromArgb(255, 0, 170, 0);
            mColors['3'] = ColorVal.FromArgb(255, 0, 170, 170);
            mColors['4'] = ColorVal.FromArgb(255, 170, 0, 0);
            mColors['5'] = ColorVal.FromArgb(255, 170, 0, 170);
            mColors['6'] = ColorVal.FromArgb(255, 255, 170, 0);
            mColors['7'] = ColorVal.FromArgb(255, 170, 170, 170);
            mColors['8'] = ColorVal.FromArgb(255, 85, 85, 85);
            mColors['9'] = ColorVal.FromArgb(255, 85, 85, 255);
            mColors['a'] = ColorVal.FromArgb(255, 85, 255, 85);
            mColors['b'] = ColorVal.FromArgb(255, 85, 255, 255);
            mColors['c'] = ColorVal.FromArgb(255, 255, 85, 85);
            mColors['d'] = ColorVal.FromArgb(255, 255, 85, 255);
            mColors['e'] = ColorVal.FromArgb(255, 255, 255, 85);
            mColors['f'] = ColorVal.FromArgb(255, 255, 255, 255);
            mFormats['l'] = FontFormat.Bold;
            mFormats['m'] = FontFormat.StrikeThrough;
            mFormats['n'] = FontFormat.Underline;
            mFormats['o'] = FontFormat.Italic;
            mFormats['r'] = FontFormat.Reset;
        }

        /// <summary>
        /// Returns at least one range, in text order, and RangeStart and RangeEnd index into the
        /// input. Example: "Hi", the tag, 'c', "yo" (length 6). At i = 2, [0,2) "Hi" is cut with
        /// defaultColor and start moves to 4, past the pair. The final range [4,6) "yo" gets
        /// mColors['c']. Empty text yields one empty range, and two codes in a row leave an empty
        /// range between them.
        /// </summary>
        public List<TextRange> ParseText(string text, FontFormat defaultFormat, ColorVal defaultColor)
        {
            List<TextRange> ret = new List<TextRange>();

            // Runs start as Normal whatever defaultFormat is; defaultFormat only takes effect
            // after a reset code.
            FontFormat currentFormat = FontFormat.Normal; //  The current font format that's being parsed
            FontFormat preserveFormat = FontFormat.Normal; //  format to preserve between different slices
            ColorVal currentTextColor = defaultColor; //  the current color that's being parsed
            ColorVal preserveTextColor = defaultColor; //  the color to preserve between different slices

            int startRange = 0;

            // Stops one char early so text[i + 1] stays in bounds, which means a tag in the last
            // position is left as plain text.
            for (int i = 0; i < text.Count() - 1; ++i)
            {
                char c = text[i];
                char char2 = text[i + 1];

                bool shouldSlice = false;

                if (c == EDIT_TEXT_ATTRIBUTE_TAG)
                {
                    if (mColors.ContainsKey(char2))
                    {
                        currentTextColor = mColors[char2];
                        shouldSlice = true;
                    }
                    else if (mFormats.ContainsKey(char2))
                    {
                        // A reset restores both format and colour, while a colour code leaves the
                        // format unchanged.
                        if (mFormats[char2] == FontFormat.Reset)
                        {
                            currentFormat = defaultFormat;
                            currentTextColor = defaultColor;
                        }
                        else
                        {
                            currentFormat = mFormats[char2];
                        }
                        shouldSlice = true;
                    }

                    if (shouldSlice)
                    {
                        // The run just closed keeps the settings that were active before this
                        // code. Start then skips the two code chars, and the preserved settings
                        // catch up.
                        SliceNewParsedTextRange(ret, text, preserveTextColor, preserveFormat, ref startRange, i);
                        startRange += 2;
                        preserveTextColor = currentTextColor;
                        preserveFormat = currentFormat;
                    }
                }
            }

            // Current and preserved settings are equal here, because they only change together
            // when a code is sliced.
            SliceNewParsedTextRange(ret, text, currentTextColor, currentFormat, ref startRange, text.Count());

            return ret;
        }

        /// <summary>
        /// Moves startRange to endRange through the ref, so the caller's next range begins where
        /// this one ended.
        /// </summary>
        void SliceNewParsedTextRange(List<TextParser.TextRange> ret, string text, ColorVal color, TextParser.FontFormat format, ref int startRange, int endRange)
        {
            TextRange newRange = new TextRange();
            newRange.Color = color;
            newRange.Format = format;
            newRange.RangeStart = startRange;
            newRange.RangeEnd = endRange;
            newRange.Text = text.Substring(startRange, endRange - startRange);
            ret.Add(newRange);

            startRange = endRange;
        }

        public enum FontFormat
        {
            Bold,
            StrikeThrough,
            Underline,
            Italic,
            Normal,
            Reset,
        };

        public struct TextRange
        {
            public string Text { get; set; }
                
            public int RangeStart { get; set; }
                
            public int RangeEnd { get; set; }
                
            public FontFormat Format { get; set; }
                
            public ColorVal Color { get; set; }
        }
    }
}
