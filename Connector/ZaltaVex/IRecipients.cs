/*
 * The recipients of a message and their count; Add adds one by address and name.
 */
using System.Collections.Generic;

namespace ZaltaVex
{
	public interface IRecipients
	{
		uint Count { get; set; }

		List<IRecipient> Recipients { get; set; }

		IRecipient Add(string Email, string Name);
	}
}
