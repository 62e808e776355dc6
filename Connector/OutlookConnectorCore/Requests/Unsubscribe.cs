using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class Unsubscribe : Base.RequestBase
	{
		/// <summary>
		/// Gets Subscription.
		/// </summary>
		public Subscription Subscription { get; private set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public Unsubscribe(Subscription subscription)
		{
			Subscription = subscription;
		}

		public override string GetHashKey()
		{
			// Keyed by email only, so two unsubscribes for one address collapse while one waits.
			return "18_" + Subscription.Email;
		}

	} // class Unsubscribe

} // namespace Zaltavex.OutlookConnectorCore.Requests
