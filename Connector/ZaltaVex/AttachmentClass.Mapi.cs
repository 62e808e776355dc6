/*
 * Wraps one attachment, reading its file name and content size once, and releasing it through a
 * lock-guarded Release.
 */
namespace ZaltaVex
{
	public partial class AttachmentClass
	{
		private const uint PR_ATTACH_LONG_FILENAME = 0x3707001F;
		private const uint PR_ATTACH_FILENAME = 0x3704001F;

		public unsafe AttachmentClass(IAttach* lpAttach)
		{
			this.m_lpAttach = lpAttach;
			this.releaseLock = new object();
			IMAPIProp* properties = (IMAPIProp*)lpAttach;
			// The long file name is tried first and the short one is the fallback; the result is
			// null when neither is a string.
			this.m_filename = (properties->GetProp(PR_ATTACH_LONG_FILENAME) ?? properties->GetProp(PR_ATTACH_FILENAME)) as string;
			// The size is the content length, or 0 when there is no content.
			this.m_filesize = lpAttach->Content == null ? 0 : lpAttach->Content.Length;
		}

		public virtual unsafe void Release()
		{
			lock (this.releaseLock)
			{
				if (this.m_lpAttach != null)
				{
					this.m_lpAttach->Release();
					this.m_lpAttach = null;
				}
			}
		}
	}
}
