// Stand-in for: System.Management.ManagementDateTimeConverter (System.Management package).
// SysUtility.IsSystemStartup calls ToDateTime on Win32_OperatingSystem.LastBootUpTime, a CIM
// (DMTF) datetime: "yyyyMMddHHmmss.ffffff" then a sign and the offset from UTC in minutes
// ("20240131083005.500000+060").
using System.Globalization;

namespace System.Management
{
    public sealed class ManagementDateTimeConverter
    {
        private ManagementDateTimeConverter()
        {
        }

        /// <summary>The DMTF datetime as local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }

            string text = dmtfDate.Trim();
            if (text.Length != 25 || text[14] != '.' || (text[21] != '+' && text[21] != '-'))
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }

            try
            {
                int year = ReadInt(text, 0, 4);
                int month = ReadInt(text, 4, 2);
                int day = ReadInt(text, 6, 2);
                int hour = ReadInt(text, 8, 2);
                int minute = ReadInt(text, 10, 2);
                int second = ReadInt(text, 12, 2);
                int microseconds = ReadInt(text, 15, 6);
                int offsetMinutes = ReadInt(text, 22, 3) * (text[21] == '-' ? -1 : 1);

                var at = new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero)
                    .AddTicks(microseconds * 10L);
                // The written time is local to its offset: UTC = written time - offset.
                DateTime utc = at.UtcDateTime.AddMinutes(-offsetMinutes);
                return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate), ex.Message);
            }
        }

        /// <summary>Writes a time as a DMTF datetime with the local offset (used by the local provider).</summary>
        internal static string ToDmtf(DateTime time)
        {
            DateTime local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
            int offset = (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes);
            long microseconds = (local.Ticks % TimeSpan.TicksPerSecond) / 10;
            return local.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + "." + microseconds.ToString("000000", CultureInfo.InvariantCulture)
                + (offset < 0 ? "-" : "+")
                + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }

        private static int ReadInt(string text, int start, int length)
        {
            return int.Parse(text.Substring(start, length), NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
