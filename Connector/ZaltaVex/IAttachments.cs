/*
 * The attachments of a message and their count, released together.
 */
using System.Collections.Generic;

namespace ZaltaVex
{
	public interface IAttachments
	{
		uint Count { get; set; }

		List<IAttachment> Items { get; set; }

		void Release();
	}
}
