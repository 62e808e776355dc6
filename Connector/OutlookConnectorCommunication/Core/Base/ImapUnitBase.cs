using System.IO;
using Zaltavex.GarviTra.Threads;

namespace Zaltavex.OutlookConnectorCommunication.Core.Base
{
    /// <summary>
    /// Base of the IMAP client: the worker threads of MultiThreadBase, a lock for starting and
    /// stopping, the stream of the connection (TLS-wrapped once negotiated) and the last
    /// connection error.
    /// </summary>
    public abstract class ImapUnitBase : MultiThreadBase
    {
        private readonly object m_locker = new object();

        protected Stream m_connectStream;

        protected string m_lastError;

        protected object Locker
        {
            get { return m_locker; }
        }
    }
}
