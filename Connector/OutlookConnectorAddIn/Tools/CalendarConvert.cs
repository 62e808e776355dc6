/*
 * Converts a date whose year, month, day and time were read in the calendar the connector settings
 * report as detected (Thai Buddhist, Hijri, or Persian for Jalali) into a Gregorian DateTime, and
 * logs each conversion with the calling stack. GetCalendar returns null for Gregorian and for any
 * other setting, and the conversion then passes the date through unchanged. Converting in the
 * other direction is only logged and never changes the date.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    public static class CalendarConvert
    {
        public static DateTime ConvertFromAlternativeCalendar(DateTime dateTime)
        {
            Calendar calendar;
            if ((calendar = GetCalendar()) != null)
            {
                // The fields are reinterpreted in the alternative calendar rather than shifted.
                // For example, Thai 2567-01-01 10:00 becomes Gregorian 2024-01-01 10:00, because
                // the Thai Buddhist year runs 543 ahead. ToDateTime throws if a field is out of
                // range for that calendar.
                DateTime dateTime2 = calendar.ToDateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
                StackTrace stackTrace = new StackTrace();
                Logger.Instance.WriteLog(string.Format("From alternative date: {0}, to gregorian date: {1}\n{2}\n\n", dateTime, dateTime2, stackTrace.ToString()));
                return dateTime2;
            }

            return dateTime;
        }

        public static DateTime ConvertToAlternativeCalendar(DateTime dateTime)
        {
            Logger.Instance.WriteLog(string.Format("Conversion requested from date: {0} to alternative date attempt requested, dismissed.", dateTime));
            return dateTime;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are left out of any build
        /// that does not define LOG_DATE_CONVERTS at the call site.
        /// </summary>
        [Conditional("LOG_DATE_CONVERTS")]
        public static void LogDate(string log, DateTime dateTime)
        {
            Logger.Instance.WriteLog(string.Format("Converter: {0} - {1}", log, dateTime));
        }

        /// <summary>
        /// Reads the setting on every call and returns a fresh calendar instance each time, so a
        /// change to the detected type takes effect on the next conversion.
        /// </summary>
        private static Calendar GetCalendar()
        {
            switch (ConnectorSettings.Instance.DetectedCalendarType)
            {
                case CalendarType.Gregorian:
                    return null;
                case CalendarType.Thai:
                    return new ThaiBuddhistCalendar();
                case CalendarType.Hijri:
                    return new HijriCalendar();
                case CalendarType.Jalali:
                    return new PersianCalendar();
                default:
                    return null;
            }
        }
    }
}
