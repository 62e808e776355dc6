using System;
using System.Threading;
using Setup.Core;

namespace Zaltavex.GarviTra.Log
{
    public class Logger
    {
        public static void Write(string msg)
        {
            Setup.Core.Log.Instance.Write(msg);
        }

        public static void WriteEx(string msg, Exception ex)
        {
            Setup.Core.Log.Instance.WriteException(msg, ex);
        }

        /// <summary>
        /// The level is ignored, so every level goes to the same log.
        /// </summary>
        public static void Write(LogLevel level, string msg)
        {
            Setup.Core.Log.Instance.Write(msg);
        }

        /// <summary>
        /// Produces output such as "[14:03:07][#Worker] msg". The time format follows the current
        /// culture, and an unnamed thread gives "[#]".
        /// </summary>
        private string DecorateLog(string message)
        {
            var time = DateTime.UtcNow.ToLongTimeString();
            var space = string.Empty;
            return "[" + time + "]" + space + "[#" + Thread.CurrentThread.Name + "] " + message;
        }
    }
}
