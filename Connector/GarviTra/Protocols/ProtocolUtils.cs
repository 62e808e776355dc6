using System;
using System.Globalization;

namespace Zaltavex.GarviTra.Protocols
{
    /// <summary>
    /// Formats shared by the item exchange formats.
    /// </summary>
    public static class ProtocolUtils
    {
        /// <summary>
        /// A UTC time in the versit (vCalendar) form, e.g. "20240315T090503Z".
        /// </summary>
        public static string GetVersitDateZulu(DateTime utcTime)
        {
            return utcTime.ToString("yyyyMMdd\\THHmmss\\Z", CultureInfo.InvariantCulture);
        }
    }
}
