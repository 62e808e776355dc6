using System.Threading;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// Runs DoWorkerThread on one background thread named m_name. The work loop watches m_abort,
    /// which Stop sets.
    /// </summary>
    public abstract class WorkerThreadBase
    {
        protected volatile bool m_abort;

        protected string m_name;

        /// <summary>
        /// How long Stop waits for the thread to end, in milliseconds.
        /// </summary>
        protected int m_maxAbortTime = 500;

        private Thread m_thread;

        protected abstract void DoWorkerThread();

        public virtual void Start()
        {
            m_thread = new Thread(DoWorkerThread);
            m_thread.Name = m_name ?? GetType().Name;
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        /// <summary>
        /// Sets m_abort and waits up to m_maxAbortTime for the thread; a thread still busy is left
        /// to end by itself.
        /// </summary>
        public virtual void Stop()
        {
            m_abort = true;
            Thread thread = m_thread;
            if (thread != null && thread != Thread.CurrentThread && thread.IsAlive)
            {
                thread.Join(m_maxAbortTime);
            }
        }
    }
}
