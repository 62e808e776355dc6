namespace Zaltavex.OutlookConnectorCommunication.Utils
{
    public static class NetworkTools
    {
        /// <summary>
        /// Transfer speed for the log; a transfer under one millisecond counts as one.
        /// </summary>
        public static double GetKiloBytesPerSecond(int bytes, int milliseconds)
        {
            return bytes / 1024.0 / (milliseconds > 0 ? milliseconds : 1) * 1000.0;
        }
    }
}
