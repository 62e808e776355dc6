namespace Zaltavex.GarviTra.Log
{
    /// <summary>
    /// Ordered from the most verbose level (0) to errors (5); a higher value means more severe.
    /// </summary>
    public enum LogLevel : int
    {
        ExtendPriority = 0,

        DebugPriority = 1,

        LowPriority = 2,

        NormalPriority = 3,

        HighPriority = 4,

        Error = 5,

        // Other spellings the callers use, each on the level it names.
        Trace = ExtendPriority,
        VERBOSE = ExtendPriority,
        SENSETIVEDEBUG = ExtendPriority,
        Exchange = ExtendPriority,
        Debug = DebugPriority,
        DEBUG = DebugPriority,
        LOW = LowPriority,
        Info = NormalPriority,
        INFO = NormalPriority,
        Information = NormalPriority,
        NORMAL = NormalPriority,
        Warning = HighPriority,
        WARNING = HighPriority,
        WARN = HighPriority,
        HIGH = HighPriority,
        ERROR = Error
    };
}
