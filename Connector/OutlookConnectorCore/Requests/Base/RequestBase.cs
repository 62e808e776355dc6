/*
 * Root of every request type; subclasses supply the hash key that the request queue uses to drop
 * duplicate requests.
 */
using Zaltavex.OutlookConnectorDefs.Interfaces;

namespace Zaltavex.OutlookConnectorCore.Requests.Base
{
	public abstract class RequestBase : IRequest
	{
		public abstract string GetHashKey();

	} // class RequestBase

} // namespace Zaltavex.OutlookConnectorCore.Requests.Base
