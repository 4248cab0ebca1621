using System;
using System.Globalization;

namespace OvpnKlient
{
    static class Util
    {
        /// Wagt belgisi: UTC boýunça Unix sekuntlary.
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        public static string Date(long stamp)
        {
            if (stamp <= 0) return "—";
            return DateTimeOffset.FromUnixTimeSeconds(stamp).LocalDateTime.ToString("dd.MM.yyyy HH:mm");
        }

        public static string Dur(TimeSpan t)
        {
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            return string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }

        public static string Bytes(long b)
        {
            var c = CultureInfo.InvariantCulture;
            if (b < 1024) return b + " B";
            if (b < 1024L * 1024) return (b / 1024.0).ToString("0.0", c) + " KB";
            if (b < 1024L * 1024 * 1024) return (b / 1048576.0).ToString("0.0", c) + " MB";
            return (b / 1073741824.0).ToString("0.00", c) + " GB";
        }
    }
}
