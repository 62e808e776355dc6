/*
 * Contract for log destinations: open, write messages, close, expose stream, dispose.
 */
using System;
using System.IO;

namespace Zaltavex.GarviTra.Interfaces
{
    public interface ILogTarget : IDisposable 
    {
        Stream GetStream();
        void WriteLog(string msg);
        void Open();
        void Close();
    }
}
