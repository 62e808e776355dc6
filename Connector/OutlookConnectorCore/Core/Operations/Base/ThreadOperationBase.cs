/*
 * Base for one-shot background operations. A subclass implements DoOperation, which fills
 * m_eventArgs and m_isValid. The sealed DoWorkerThread then raises OperationCompleted with those
 * arguments. Subscribing, unsubscribing and raising share one lock, and handlers run on the thread
 * that executes DoWorkerThread.
 */
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using ZaltaVex.OutlookConnectorTools.Threads;
using Zaltavex.GarviTra.Threads;
using System.Windows.Forms;

namespace Zaltavex.OutlookConnectorCore.Core.Operations.Base
{
    public abstract class ThreadOperationBase : WorkerThreadBase
    {
        public delegate void ThreadOperationCompletedEventHandler(object sender, ThreadOperationCompletedEventArgs e);

        /// <summary>
        /// Guards the handler delegate. Subclasses reach it through Locker.
        /// </summary>
        private readonly object m_locker = new object();
        private ThreadOperationCompletedEventHandler m_operationCompleted;

        protected object Locker
        {
            get
            {
                return m_locker;
            }
        }

        /// <summary>
        /// Property used for validing results of thread operation.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return m_isValid;
            }
        }

        /// <summary>
        /// Variable used for validing results of thread operation.
        /// </summary>
        protected bool m_isValid;

        /// <summary>
        /// Event arguments.
        /// </summary>
        protected ThreadOperationCompletedEventArgs m_eventArgs;

        public event ThreadOperationCompletedEventHandler OperationCompleted
        {
            add
            {
                lock (Locker)
                {
                    m_operationCompleted += value;
                }
            }
            remove
            {
                lock (Locker)
                {
                    m_operationCompleted -= value;
                }
            }
        }

        #region Main functionality

        /// <summary>
        /// Copies the delegate under the lock and invokes it outside the lock. Handlers added or
        /// removed from other threads therefore don't wait on running handlers. Because delegates
        /// are immutable, the copy is a stable snapshot, and a removal after the copy doesn't stop
        /// this call.
        /// </summary>
        private void OnThreadOperationCompleted(ThreadOperationCompletedEventArgs e)
        {
            ThreadOperationCompletedEventHandler handler;
            lock (m_locker)
            {
                handler = m_operationCompleted;
            }
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Do background work.
        /// </summary>
        protected sealed override void DoWorkerThread()
        {
            DoOperation();

            // Raised even when DoOperation failed or left m_eventArgs null, so handlers should
            // check IsValid before reading the arguments.
            OnThreadOperationCompleted(m_eventArgs);
        }

        protected abstract void DoOperation();

        #endregion
        protected ThreadOperationBase() {}
    }
}
