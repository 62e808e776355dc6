using System;
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCommunication.Requests.Batches;

namespace Zaltavex.OutlookConnectorCommunication.Requests.Base
{
	/// <summary>
	/// Item structure completetion event arguments
	/// </summary>
	public class ItemCompletedEventArgs : EventArgs
	{
		/// <summary>
		/// Just finished item batch by status
		/// </summary>
		public ItemBatch CompletedItem
		{
			get; private set;
		}

		/// <summary>
		/// Item structure completetion event arguments
		/// </summary>
		/// <param name="itemBatch">Just finished item batch by status</param>
		public ItemCompletedEventArgs(ItemBatch itemBatch)
		{
			this.CompletedItem = itemBatch;
		}
	}

	/// <summary>
	/// Base IMAP request.
	/// </summary>
    public abstract class ImapRequest : IDisposable
	{
		/// <summary>
		/// Locker for handler modifications
		/// </summary>
		private readonly object m_handlerLocker = new object();

		/// <summary>
		/// Locker for objects in list access
		/// </summary>
		private readonly object m_locker = new object();

		/// <summary>
		/// Item structure completetion with result handler
		/// </summary>
		protected ItemCompletedHandler m_itemCompleted;

		/// <summary>
		/// Imap thread errors handler 
		/// </summary>
		protected ErrorOccuredHandler m_errorOccured;

		/// <summary>
		/// Request completetion with result handler
		/// </summary>
		protected RequestCompletedHandler m_requestCompleted;

		/// <summary>
		/// True if the request was yet disposed
		/// </summary>
		protected bool m_isDisposed;

		/// <summary>
		/// True if the request is in the current priority list
		/// </summary>
		protected bool m_isPrioritized;

		/// <summary>
		/// Number of assigned batches yet completed. 
		/// When the value represents the number batches count than the whole request is handled as progressed  
		/// </summary>
		protected int m_completedBatches;

		/// <summary>
		/// Batch items structures to perform
		/// </summary>
		protected List<ItemBatch> m_itemsBatches = new List<ItemBatch>();

		/// <summary>
		/// Type of error occured
		/// </summary>
		public ErrorType RequestErrorType
		{
			get; protected set;
		}

		/// <summary>
		/// Last error code occured
		/// </summary>
		public int LastErrorCode
		{
			get; protected set;
		}

		/// <summary>
		/// Current request status
		/// </summary>
		public ReuqestStatus RequestStatus
		{
			get; protected set;
		}

		/// <summary>
		/// True if the request is in the current priority list
		/// </summary>
		public bool IsPrioritized
		{
			get { return m_isPrioritized; }
			protected set { m_isPrioritized = value; }
		}

		/// <summary>
		/// Represents it the request was completed (either with or without any errors)
		/// </summary>
		public bool IsCompleted
		{
			// The request counts as completed only once every batch has reported; with no batches
			// at all this is true from the start, since both counts are zero.
			get { return (m_completedBatches == m_itemsBatches.Count); }
		}

		/// <summary>
		/// Request completetion with result handler
		/// </summary>
		public event RequestCompletedHandler RequestCompleted
		{
			add
			{
				lock (m_handlerLocker)
				{
					m_requestCompleted += value;
				}
			}

			remove
			{
				lock (m_handlerLocker)
				{
					m_requestCompleted -= value;
				}
			}
		}

		/// <summary>
		/// Item structure completetion with result handler
		/// </summary>
		public event ItemCompletedHandler ItemCompleted
		{
			add
			{
				lock (m_handlerLocker)
				{
					m_itemCompleted += value;
				}
			}

			remove
			{
				lock (m_handlerLocker)
				{
					m_itemCompleted -= value;
				}
			}
		}

		/// <summary>
		/// Locker for objects in list access
		/// </summary>
		protected object Locker
		{
			get { return m_locker; }
		}

		/// <summary>
		/// Locker for handler modifications
		/// </summary>
		protected object HandlerLocker
		{
			get { return m_handlerLocker; }
		}

		/// <summary>
		/// Base IMAP request
		/// </summary>
		public ImapRequest()
		{
			// A new request always starts as in progress; subclasses move it to failed or passed.
			this.RequestStatus = ReuqestStatus.InProgress;
		}

		/// <summary>
		/// Item completetion event call by status
		/// </summary>
		/// <param name="task">Task just completed</param>
		public abstract void ReportItemIsCompleted(Task task);

		/// <summary>
		/// Invokes item structure completetion event outside of any lock.
		/// </summary>
		/// <param name="e">Item structure completetion event arguments</param>
		protected virtual void OnItemCompleted(ItemCompletedEventArgs e)
		{
			// The handler is copied under the lock and invoked outside it, so a handler that
			// subscribes or unsubscribes during the call cannot deadlock on the handler locker.
			ItemCompletedHandler itemCompleteHandler;
			lock (m_handlerLocker)
			{
				itemCompleteHandler = m_itemCompleted;
			}

			// The copy may be null when nobody subscribed or after disposal cleared the handlers.
			if (itemCompleteHandler != null)
			{
				itemCompleteHandler(this, e);
			}
		}

		/// <summary>
		/// Invokes request completetion event outside of any lock.
		/// </summary>
		/// <param name="e">Request completetion event arguments</param>
		protected virtual void OnRequestCompleted(RequestCompletedEventArgs e)
		{
			// Same copy-then-invoke pattern as item completion, so handlers run without holding
			// the lock.
			RequestCompletedHandler requestCompleteHandler;
			lock (m_handlerLocker)
			{
				requestCompleteHandler = m_requestCompleted;
			}

			if (requestCompleteHandler != null)
			{
				requestCompleteHandler(this, e);
			}
		}

		/// <summary>
		/// IDisposable method
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);

			// Finalization is suppressed because the managed cleanup has already run here.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes this request releasing all the resources used.
		/// </summary>
		/// <param name="disposing">True if it is a user call from Dispose() method, false if it is from Finalizer (destructor)</param>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls are harmless: only the first one clears the handlers and sets the
			// flag.
			if (!m_isDisposed)
			{
				if (disposing)
				{
					// Dropping the handlers releases subscribers so they are no longer kept alive
					// by this request and receive no further events.
					m_itemCompleted = null;
					m_requestCompleted = null;
				}

				// Indicate that the instance has been disposed.
				m_isDisposed = true;
			}
		}

		/// <summary>
		/// Request errors types
		/// </summary>
		public enum ErrorType
        {
			/// <summary>
			/// No error risen
			/// </summary>
            None = 0,

			/// <summary>
			/// Connector is not able to connect an IMAP server
			/// </summary>
			UnableToConnect,

			/// <summary>
			/// IMAP user credentials are invalid
			/// </summary>
			UnableToAuthenticate,

			/// <summary>
			/// Network connection between the connector and IMAP server was interrupted
			/// </summary>
			NetworkInterrupted,

			/// <summary>
			/// Unexpected error occured during an execution
			/// </summary>
			ExecutionError,

			/// <summary>
			/// Last error code
			/// </summary>
			LastErrorCode
        }

		/// <summary>
		/// IMAP request operation status
		/// </summary>
		public enum ReuqestStatus
		{
			/// <summary>
			/// Request operation is still in progress
			/// </summary>
			InProgress,

			/// <summary>
			/// Request operation was exacuted with failure
			/// </summary>
			Failed,

			/// <summary>
			/// Request operation was exacuted with success
			/// </summary>
			Passed,
		}

		/// <summary>
		/// Base for other IMAP requests tasks
		/// </summary>
		abstract public class Task
        {

        }
    }
}
