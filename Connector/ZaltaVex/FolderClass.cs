/*
 * Presents a native folder as an object whose entry ID, name and hidden flag are read and written
 * by numeric tag through a Properties wrapper, while the parent and native pointers sit in fields.
 * Hidden turns the int a caller sees into the boolean helpers IsHidden and SetHidden and back.
 * Each property access ends with GC.KeepAlive, so the instance stays reachable until the
 * native-backed call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex
{
	public partial class FolderClass : Folder
	{
		private object releaseLock;

		private Folder m_parent;

		private int m_hidden;

		private Properties m_properties;

		private unsafe IMAPIFolder* m_iMapiFolder;

		private unsafe IMAPIProp* m_iMapiProp;

		internal unsafe IMAPIFolder* MapiFolder
		{
			get
			{
				return this.m_iMapiFolder;
			}
		}

		public virtual string EntryID
		{
			get
			{
				string property = (string)this.Property.GetProperty(268370178u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				// The setter does nothing when no Properties wrapper is attached.
				if (this.Property != null)
				{
					this.Property.SetProperty(268370178u, value);
				}
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Reads the hidden flag from the folder's properties, so a read right after a
		/// write returns the new value.
		/// </summary>
		public virtual int Hidden
		{
			get
			{
				return this.IsHidden();
			}
			set
			{
				// Any nonzero value counts as hidden. Setting 5 stores 1, and Hidden then reads
				// back 1.
				this.SetHidden(value != 0);
			}
		}

		public virtual string Name
		{
			get
			{
				string property = (string)this.Property.GetProperty(805371935u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(805371935u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual Folder Parent
		{
			get
			{
				return this.m_parent;
			}
		}

		public virtual Properties Property
		{
			get
			{
				return this.m_properties;
			}
		}

		public virtual void Remove()
		{
			this.Remove(true);
		}

		private int IsHidden()
		{
			bool flag;
			object property = this.Property.GetProperty(284426251u);
			GC.KeepAlive(this);
			// Only a stored value equal to 1 reads as hidden. A missing value, or any other number
			// such as 2, gives 0.
			if (property != null)
			{
				flag = Convert.ToInt32(property) == 1;
			}
			else
			{
				flag = false;
			}
			return (flag ? 1 : 0);
		}

		private unsafe Properties GetProperties()
		{
			// Wraps the folder pointer itself, viewed as a property interface, in a new
			// PropertiesClass.
			return new PropertiesClass((IMAPIProp*)this.m_iMapiFolder);
		}

		private void SetHidden([MarshalAs(UnmanagedType.U1)] bool value)
		{
			this.Property.SetProperty(284426251u, (value ? 1 : 0));
			GC.KeepAlive(this);
		}
	}
}
