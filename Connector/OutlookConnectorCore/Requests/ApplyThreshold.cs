/*
 * Queue request whose hash key embeds the creation time in ticks, so requests created at different
 * ticks are not merged as duplicates.
 */
using System;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class ApplyThreshold : Base.RequestBase
	{
		private readonly string m_hashKey;

		public ApplyThreshold()
		{
			m_hashKey = string.Format("99879734_{0}", DateTime.Now.Ticks);
		}

		public override string GetHashKey()
		{
			return m_hashKey;
		}
	} // class ApplyThreshold

} // namespace Zaltavex.OutlookConnectorCore.Requests
