/*
 * Static helpers used across the app: string truncation, a generic clamp, packing colours to and
 * from ARGB ints, repeating timers, and one shared TextParser.
 */
using System;
using System.Timers;

namespace CompanionApp
{
    public static class Utilities
    {
        public static string StringTruncate(string str, int maxLength)
        {
            // A string exactly maxLength long goes through Substring and comes back whole; a
            // negative maxLength makes Substring throw.
            if (str.Length < maxLength)
            {
                return str;
            }

            return str.Substring(0, maxLength);
        }        

        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        public static int GetIntForColor(ColorVal c)
        {
            // Alpha lands in the top byte, so opaque colours give negative ints. For example,
            // White packs to -1, and getPixelColorFor reverses this by shifting and truncating.
            return c.B + (c.G << 8) + (c.R << 16) + (c.A << 24);
        }
        
        public static ColorVal getPixelColorFor(int colorVal)
        {
            byte alpha = (byte)(colorVal >> 24);
            byte red = (byte)(colorVal >> 16);
            byte green = (byte)(colorVal >> 8);
            byte blue = (byte)colorVal;

            return ColorVal.FromArgb(alpha, red, green, blue);
        }

        public static Timer ConstructTimer(ElapsedEventHandler callback, int timeSpan)
        {
            // Interval is in milliseconds and AutoReset makes it repeat. The timer is already
            // running when returned, and the caller must stop or dispose it.
            Timer theTimer = new Timer();
            theTimer.Elapsed += callback;
            theTimer.Interval = timeSpan;
            theTimer.AutoReset = true;
            theTimer.Start();
            return theTimer;
        }

        public static TextParser TextParser { get; private set; } = new TextParser();
    }
}
