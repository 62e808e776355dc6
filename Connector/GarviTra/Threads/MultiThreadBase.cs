using System.Collections.Generic;
using System.Threading;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// Runs several named work loops, each on its own background thread. The loops watch m_abort
    /// and wait on m_stopEvt, which Stop sets.
    /// </summary>
    public class MultiThreadBase
    {
        protected volatile bool m_abort;

        protected ManualResetEventSlim m_stopEvt = new ManualResetEventSlim(false);

        /// <summary>
        /// The threads Start made, in the order their handlers were added.
        /// </summary>
        protected List<Thread> m_workerThreads = new List<Thread>();

        /// <summary>
        /// How long Stop waits for each thread, in milliseconds.
        /// </summary>
        protected int m_maxAbortTime = 500;

        private readonly List<KeyValuePair<string, DoWorkerThreadHandler>> m_handlers = new List<KeyValuePair<string, DoWorkerThreadHandler>>();

        private readonly string m_name;

        protected MultiThreadBase()
        {
        }

        /// <summary>
        /// The name goes before each handler's name in its thread's name ("SyncerCore INCREQ_PROC").
        /// </summary>
        protected MultiThreadBase(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Adds a work loop that the next Start runs on a thread named after it.
        /// </summary>
        protected void AddWorkerThreadHandlers(string name, DoWorkerThreadHandler handler)
        {
            lock (m_handlers)
            {
                m_handlers.Add(new KeyValuePair<string, DoWorkerThreadHandler>(name, handler));
            }
        }

        /// <summary>
        /// Starts one thread a handler. Does nothing while threads of an earlier Start still run.
        /// </summary>
        public virtual void Start()
        {
            lock (m_handlers)
            {
                if (m_workerThreads.Exists(thread => thread.IsAlive))
                {
                    return;
                }
                m_workerThreads.Clear();
                m_abort = false;
                m_stopEvt.Reset();
                foreach (var handler in m_handlers)
                {
                    Thread thread = new Thread(new ThreadStart(handler.Value));
                    thread.Name = m_name == null ? handler.Key : m_name + " " + handler.Key;
                    thread.IsBackground = true;
                    m_workerThreads.Add(thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Sets m_abort and m_stopEvt, then waits up to m_maxAbortTime for each thread.
        /// </summary>
        public virtual void Stop()
        {
            m_abort = true;
            m_stopEvt.Set();
            Thread[] threads;
            lock (m_handlers)
            {
                threads = m_workerThreads.ToArray();
            }
            foreach (Thread thread in threads)
            {
                if (thread != Thread.CurrentThread && thread.IsAlive)
                {
                    thread.Join(m_maxAbortTime);
                }
            }
        }
    }
}
