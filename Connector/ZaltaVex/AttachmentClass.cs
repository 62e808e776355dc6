/*
 * Holds an attachment's file name and size as plain fields behind the FileName and FileSize
 * properties, together with a native attachment pointer and a lock object.
 */
using System.Runtime.CompilerServices;

namespace ZaltaVex
{
	public partial class AttachmentClass : IAttachment
	{
		private string m_filename;

		private int m_filesize;

		private unsafe IAttach* m_lpAttach;

		private object releaseLock;

		public virtual string FileName
		{
			get
			{
				return this.m_filename;
			}
			set
			{
				this.m_filename = value;
			}
		}

		public virtual int FileSize
		{
			get
			{
				return this.m_filesize;
			}
			set
			{
				this.m_filesize = value;
			}
		}
	}
}
