/*
 * Static entry points pass messages and exceptions to the shared Instance's writers. DecorateLog
 * prefixes a message with the current UTC time and the calling thread's name.
 */
using System;
using System.Threading;
using Setup.Core;

namespace Zaltavex.GarviTra.Log
{
    public partial class Logger
    {
        public static void Write(string msg)
        {
            Instance.WriteLog(msg);
        }

        public static void WriteEx(string msg, Exception ex)
        {
            Instance.WriteException(msg, ex);
        }

        public static void Write(LogLevel level, string msg)
        {
            Instance.WriteLog(msg);
        }

        private string DecorateLog(string message)
        {
            var time = DateTime.UtcNow.ToLongTimeString();
            var space = string.Empty;
            // For example this yields "[14:05:09][#Main] text". An unnamed thread gives "[#]",
            // because a null Name concatenates as nothing.
            return "[" + time + "]" + space + "[#" + Thread.CurrentThread.Name + "] " + message;
        }
    }
}
