using System;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class ApplyThreshold : Base.RequestBase
	{
		public ApplyThreshold()
		{
		}

		/// <summary>
		/// The key embeds the current tick count, so two requests only collide if created in the
		/// same tick; in practice each one is queued.
		/// </summary>
		public override string GetHashKey()
		{
			return string.Format("99879734_{0}", DateTime.Now.Ticks);
		}
	} // class ApplyThreshold

} // namespace Zaltavex.OutlookConnectorCore.Requests
