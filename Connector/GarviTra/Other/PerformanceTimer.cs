using System.Diagnostics;
using Zaltavex.GarviTra.Log;

namespace Zaltavex.GarviTra.Other
{
    /// <summary>
    /// Measures the steps of a named task and logs each step's time.
    /// </summary>
    public class PerformanceTimer
    {
        private readonly string m_name;
        private readonly Stopwatch m_watch = Stopwatch.StartNew();

        public PerformanceTimer(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Starts measuring the next step.
        /// </summary>
        public void Reset()
        {
            m_watch.Restart();
        }

        /// <summary>
        /// Logs the time since the timer was made or last reset.
        /// </summary>
        public void DoPerformanceLog(string step)
        {
            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("{0}: {1} took {2} ms", m_name, step, m_watch.ElapsedMilliseconds));
        }
    }
}
