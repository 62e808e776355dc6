namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Represents calendar type.
    /// </summary>
    public enum CalendarType
    {
        /// <summary>
        /// Gregorian calendar type.
        /// </summary>
        Gregorian = 0,

        /// <summary>
        /// Hijri calendar type.
        /// </summary>
        Hijri = 1,

        /// <summary>
        /// Jalali calendar type.
        /// </summary>
        Jalali = 2,

        /// <summary>
        /// Thai calendar type.
        /// </summary>
        Thai = 3
    }
}
