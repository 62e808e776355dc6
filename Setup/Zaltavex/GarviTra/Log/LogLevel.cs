/*
 * Ranks log message severity from extended detail up to error.
 */
namespace Zaltavex.GarviTra.Log
{
	public enum LogLevel
	{
		ExtendPriority,
		DebugPriority,
		LowPriority,
		NormalPriority,
		HighPriority,
		Error
	}
}
