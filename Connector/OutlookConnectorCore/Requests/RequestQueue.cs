using System;
using System.Collections.Generic;
using Zaltavex.OutlookConnectorDefs.Interfaces;

using Zaltavex.GarviTra.Threads;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class RequestQueue : MultiTypeThreadSafeQueue<IRequest>
	{
		/// <summary>
		/// Collection for quickly determining if the request with the same hash key is already in the queue.
		/// </summary>
		private Dictionary<string, bool> m_hash;

		private bool m_isOpened;

		public bool IsOpened { get { return m_isOpened; } }

		public RequestQueue()
		{
			m_hash = new Dictionary<string, bool>();

			Open();
		}

		public void Open()
		{
			lock (Locker)
			{
				m_isOpened = true;
			}
		}

		public void Close()
		{
			lock (Locker)
			{
				m_isOpened = false;
			}
		}

		/// <summary>
		/// The key is remembered until dequeued; a duplicate while waiting is dropped, but
		/// listeners are still notified.
		/// </summary>
		public override void Enqueue(IRequest request)
		{
			lock (Locker)
			{
				// Calculate unique key
				string key = request.GetHashKey();

				// If there is no such request in the queue already
				if (!m_hash.ContainsKey(key))
				{
					// Remember the key
					m_hash.Add(key, true);

					// .. and add to the Q
					base.Enqueue(request);
				}
			}

			// Notify listeners only while the queue is opened
			if (m_isOpened)
			{
				OnNewItemAdded(new EventArgs());
			}
		}

		public override IRequest Dequeue()
		{
			lock (Locker)
			{
				// Disallow further dequeuing of the requests if the Q is not opened anymore
				if (m_isOpened)
				{
					IRequest r = base.Dequeue();
					if (r != null)
					{
						// The key is recomputed here, so it must equal the one from Enqueue.
						string key = r.GetHashKey();
						m_hash.Remove(key);
					}
					// Else, the item is null and we return it - upwards the stack - this means that this thread can terminate
					return r;
				}
				return null;
			}
		}

		public override IRequest Peek()
		{
			lock (base.Locker)
			{
				// Peek only while the queue is opened
				if (m_isOpened)
				{
					return base.Peek();
				}
				return null;
			}
		}

	} // class RequestQueue

} // namespace Zaltavex.OutlookConnectorCore.Requests
