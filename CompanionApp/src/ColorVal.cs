/*
 * Colour value with four byte channels, built only through FromArgb because the setters are
 * private.
 */
namespace CompanionApp
{
    public struct ColorVal
    {
        /// <summary>
        /// One byte per channel; Utilities.GetIntForColor packs the same four bytes into one int.
        /// </summary>
        public const int SizeInBytes = 4;

        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }
        public byte A { get; private set; }

        // Note: Color order is ARGB since we have an int for storage
        public static ColorVal FromArgb(byte a, byte r, byte g, byte b) { return new ColorVal() { R = r, G = g, B = b, A = a }; }

        public static ColorVal White = FromArgb(255, 255, 255, 255);
        public static ColorVal Black = FromArgb(255, 0, 0, 0);
    }
}
