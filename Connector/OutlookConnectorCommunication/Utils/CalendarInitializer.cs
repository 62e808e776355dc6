using System;

namespace Zaltavex.OutlookConnectorCommunication.Utils
{
    /// <summary>
    /// A day of the server's calendar, as the server information reply gives it.
    /// </summary>
    public class CalendarDate
    {
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int Day { get; private set; }

        public CalendarDate(int year, int month, int day)
        {
            Year = year;
            Month = month;
            Day = day;
        }
    }

    /// <summary>
    /// Holds the server's date, taken at each login, so dates can be reckoned by the server's
    /// calendar rather than the local clock.
    /// </summary>
    public static class CalendarInitializer
    {
        public static DateTime? ServerDate { get; private set; }

        /// <summary>
        /// A date the server did not give (zero fields) leaves the previous one.
        /// </summary>
        public static void Initialize(CalendarDate date)
        {
            if (date != null && date.Year > 0 && date.Month > 0 && date.Day > 0)
            {
                ServerDate = new DateTime(date.Year, date.Month, date.Day);
            }
        }
    }
}
