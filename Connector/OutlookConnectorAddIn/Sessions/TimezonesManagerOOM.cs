using System;
using System.IO;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn.Sessions
{
    /// <summary>
    /// Converts between Outlook time zones and the server's EAS form: a base64 TIME_ZONE_INFORMATION
    /// (bias, standard name and date, standard bias, daylight name and date, daylight bias; 172
    /// bytes, biases in minutes west of UTC, dates as SYSTEMTIME rules with the week of the month
    /// in wDay, 5 meaning the last).
    /// </summary>
    public class TimezonesManagerOOM
    {
        private static readonly TimezonesManagerOOM m_instance = new TimezonesManagerOOM();

        public static TimezonesManagerOOM Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// The zone's rules come from the system zone of the same id, for the year of the given
        /// date; a zone the system does not know gives its bias alone.
        /// </summary>
        public string GetEASTimezone(Outlook.TimeZone timeZone, DateTime dateInZone)
        {
            TimeZoneInfo info = null;
            try
            {
                info = TimeZoneInfo.FindSystemTimeZoneById(timeZone.ID);
            }
            catch (Exception)
            {
            }
            TimeZoneInfo.AdjustmentRule rule = null;
            if (info != null)
            {
                foreach (TimeZoneInfo.AdjustmentRule candidate in info.GetAdjustmentRules())
                {
                    if (candidate.DateStart <= dateInZone && candidate.DateEnd >= dateInZone)
                    {
                        rule = candidate;
                    }
                }
            }
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(info != null ? -(int)info.BaseUtcOffset.TotalMinutes : timeZone.Bias);
                WriteName(writer, info != null ? info.StandardName : timeZone.Name);
                WriteRule(writer, rule != null ? rule.DaylightTransitionEnd : (TimeZoneInfo.TransitionTime?)null);
                writer.Write(0);
                WriteName(writer, info != null ? info.DaylightName : timeZone.Name);
                WriteRule(writer, rule != null ? rule.DaylightTransitionStart : (TimeZoneInfo.TransitionTime?)null);
                writer.Write(rule != null ? -(int)rule.DaylightDelta.TotalMinutes : 0);
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// The zone named by id when Outlook knows it, else the first zone with the bias of the EAS
        /// blob, else Outlook's current zone.
        /// </summary>
        public Outlook.TimeZone GetOutlookTimezone(string easTimezone, string timeZoneId)
        {
            Outlook.TimeZones zones = RootObjectsManagerOOM.Instance.Application.TimeZones;
            if (!string.IsNullOrEmpty(timeZoneId))
            {
                foreach (Outlook.TimeZone zone in zones)
                {
                    if (zone.ID == timeZoneId)
                    {
                        return zone;
                    }
                }
            }
            try
            {
                int bias = BitConverter.ToInt32(Convert.FromBase64String(easTimezone), 0);
                foreach (Outlook.TimeZone zone in zones)
                {
                    if (zone.Bias == bias)
                    {
                        return zone;
                    }
                }
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
            return zones.CurrentTimeZone;
        }

        private static void WriteName(BinaryWriter writer, string name)
        {
            byte[] text = new byte[64];
            byte[] encoded = Encoding.Unicode.GetBytes(name ?? string.Empty);
            Array.Copy(encoded, text, Math.Min(encoded.Length, 62));
            writer.Write(text);
        }

        private static void WriteRule(BinaryWriter writer, TimeZoneInfo.TransitionTime? rule)
        {
            TimeZoneInfo.TransitionTime time = rule ?? default(TimeZoneInfo.TransitionTime);
            bool has = rule.HasValue;
            writer.Write((short)0);
            writer.Write((short)(has ? time.Month : 0));
            writer.Write((short)(has ? (int)time.DayOfWeek : 0));
            writer.Write((short)(has ? (time.IsFixedDateRule ? time.Day : time.Week) : 0));
            writer.Write((short)(has ? time.TimeOfDay.Hour : 0));
            writer.Write((short)(has ? time.TimeOfDay.Minute : 0));
            writer.Write((short)0);
            writer.Write((short)0);
        }
    }
}
