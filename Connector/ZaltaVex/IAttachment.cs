/*
 * One attachment of a message: its file name, its size and its release.
 */
namespace ZaltaVex
{
	public interface IAttachment
	{
		string FileName { get; set; }

		int FileSize { get; set; }

		void Release();
	}
}
