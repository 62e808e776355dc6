using Zaltavex.OutlookConnectorStorage.Settings;

namespace Zaltavex.GarviTra.Log
{
    public partial class Logger
    {
        /// <summary>
        /// The log files go to the logs folder LogsPaths names.
        /// </summary>
        static partial void GetLogsDirectory(ref string directory)
        {
            directory = LogsPaths.GetNewLogsDirectory();
        }
    }
}
