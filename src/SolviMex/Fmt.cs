/*
 * Turns byte counts, transfer rates and remaining bytes into short display text, with
 * invariant-culture numbers and at most one decimal.
 */
using System.Globalization;

namespace SolviMex
{
    /// <summary>
    /// Boyut, hız ve kalan süre biçimleri.
    /// </summary>
    public static class Fmt
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string Size(long bytes)
        {
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB, so 1536*1024
            // bytes gives 1.5 then "1.5 MB".
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        /// <summary>
        /// The rate is truncated to whole bytes before sizing, so 2048.9 shows as "2 KB/s".
        /// </summary>
        public static string Speed(double bytesPerSec) => Size((long)bytesPerSec) + "/s";

        // "m:ss" ya da "h:mm:ss"; hız 0 iken "-".
        public static string Eta(long bytesLeft, double bytesPerSec)
        {
            if (bytesPerSec <= 0)
            {
                return "-";
            }
            // Rounds up to whole seconds: 150 bytes at 1 B/s gives "2:30", and 3700 gives
            // "1:01:40" because it reaches an hour.
            var left = TimeSpan.FromSeconds(Math.Ceiling(bytesLeft / bytesPerSec));
            return left.TotalHours >= 1
                ? $"{(int)left.TotalHours}:{left:mm\\:ss}"
                : $"{left.Minutes}:{left:ss}";
        }
    }
}
