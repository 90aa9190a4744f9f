/*
 * Formats byte counts for display.
 */
using System.Globalization;

namespace TheBrain.Core
{
    public static class CoreUtilities
    {
        private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>A byte count in decimal units (1 KB = 1000 bytes), e.g. "1.5 MB".</summary>
        public static string GetByteSizeString1000(long numberOfBytes)
        {
            double size = numberOfBytes;
            int unit = 0;
            // Divides by 1000 until the size is below 1000 or the unit reaches PB. For example,
            // 1,500,000 becomes 1500 and then 1.5, and prints as "1.5 MB". Counts under 1000 print
            // as whole bytes, and negative counts scale by their absolute value.
            while (Math.Abs(size) >= 1000 && unit < Units.Length - 1)
            {
                size /= 1000;
                unit++;
            }
            return unit == 0
                ? $"{numberOfBytes} {Units[0]}"
                : size.ToString("0.#", CultureInfo.CurrentCulture) + " " + Units[unit];
        }
    }
}
