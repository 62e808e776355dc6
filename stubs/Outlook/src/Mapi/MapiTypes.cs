// Stand-in for Outlook: the MAPI layer under the object model, as the MAPI wrapper's pointers (Connector/ZaltaVex)
// name them (IMAPISession*, IMAPIFolder*, IMessage*, IMAPIProp*, IAttach*, IAddrBook*, IConverterSession*). Each is a small
// struct in unmanaged memory holding a handle to the same store the object model works on; its methods read and
// write properties by MAPI tag or named-property schema, open folders and messages, and convert to and from MIME.
// A message, folder or attachment pointer may be cast to IMAPIProp* as in MAPI. Release frees the struct.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook.StandIn;

internal static class MapiHandles
{
    private static readonly Dictionary<int, Tuple<Profile, object>> s_targets = new Dictionary<int, Tuple<Profile, object>>();
    private static int s_next;

    public static unsafe T* New<T>(Profile profile, object target) where T : unmanaged
    {
        lock (s_targets)
        {
            var p = (int*)Marshal.AllocHGlobal(sizeof(int));
            *p = ++s_next;
            s_targets[*p] = Tuple.Create(profile, target);
            return (T*)p;
        }
    }

    public static Tuple<Profile, object> Get(int handle)
    {
        lock (s_targets)
        {
            Tuple<Profile, object> target;
            if (!s_targets.TryGetValue(handle, out target))
            {
                throw new COMException("The MAPI object was released.", unchecked((int)0x80040108));
            }
            return target;
        }
    }

    public static unsafe void Release(int* p)
    {
        lock (s_targets)
        {
            s_targets.Remove(*p);
        }
        Marshal.FreeHGlobal((IntPtr)p);
    }

    /// <summary>The property accessor of a target: a message, folder, attachment, recipient or the store.</summary>
    public static PropertyAccessorImpl Accessor(int handle)
    {
        var target = Get(handle);
        var profile = target.Item1;
        var item = target.Item2 as ItemData;
        if (item != null)
        {
            return (PropertyAccessorImpl)ItemBase.Wrap(profile, item).PropertyAccessor;
        }
        var folder = target.Item2 as FolderData;
        if (folder != null)
        {
            return (PropertyAccessorImpl)profile.Application.Session.GetFolderFromID(folder.EntryID).PropertyAccessor;
        }
        var attachment = target.Item2 as AttachmentData;
        if (attachment != null)
        {
            return new PropertyAccessorImpl(attachment.Props, (ItemBase)null);
        }
        var bag = target.Item2 as PropertyBag;
        if (bag != null)
        {
            return new PropertyAccessorImpl(bag, (ItemBase)null);
        }
        return (PropertyAccessorImpl)new StoreImpl(profile).PropertyAccessor;
    }

    public static string Schema(uint tag)
    {
        return "http://schemas.microsoft.com/mapi/proptag/0x" + tag.ToString("X8");
    }
}

/// <summary>Properties of any MAPI object, by tag (0x0037001F) or by schema name; a missing property reads as null.</summary>
public unsafe struct IMAPIProp
{
    public int Handle;

    public object GetProp(uint tag)
    {
        return GetProp(MapiHandles.Schema(tag));
    }

    public object GetProp(string schemaName)
    {
        try
        {
            return MapiHandles.Accessor(Handle).GetProperty(schemaName);
        }
        catch (COMException)
        {
            return null;
        }
    }

    public void SetProp(uint tag, object value)
    {
        SetProp(MapiHandles.Schema(tag), value);
    }

    public void SetProp(string schemaName, object value)
    {
        MapiHandles.Accessor(Handle).SetProperty(schemaName, value);
    }

    public void DeleteProp(uint tag)
    {
        MapiHandles.Accessor(Handle).DeleteProperty(MapiHandles.Schema(tag));
    }

    /// <summary>Saves the object: a new message is added to its folder, a changed one stored (raising the item events).</summary>
    public void SaveChanges()
    {
        var target = MapiHandles.Get(Handle);
        var item = target.Item2 as ItemData;
        if (item != null)
        {
            ItemBase.Wrap(target.Item1, item).Save();
        }
        else
        {
            target.Item1.Save();
        }
    }

    public void Release()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}

/// <summary>A MAPI session over a profile's store.</summary>
public unsafe struct IMAPISession
{
    public int Handle;

    /// <summary>Opens the profile (the same store as the object model's, when Outlook has it open).</summary>
    public static IMAPISession* Logon(string profileName)
    {
        var profile = Profile.Open(string.IsNullOrEmpty(profileName) ? Profile.DefaultProfileName() : profileName);
        if (profile.Application == null)
        {
            new ApplicationClass(profile.Name);
        }
        return MapiHandles.New<IMAPISession>(profile, profile);
    }

    private Profile Profile
    {
        get { return MapiHandles.Get(Handle).Item1; }
    }

    public string ProfileName
    {
        get { return Profile.Name; }
    }

    public string DefaultStoreID
    {
        get { return Profile.Data.StoreID; }
    }

    public string[] GetStoreIDs()
    {
        return new[] { Profile.Data.StoreID };
    }

    /// <summary>The store's properties (display name, special folders' EntryIDs), as IMAPIProp.</summary>
    public IMAPIProp* OpenStore(string storeId)
    {
        return string.Equals(storeId, Profile.Data.StoreID, StringComparison.OrdinalIgnoreCase) ? MapiHandles.New<IMAPIProp>(Profile, null) : null;
    }

    /// <summary>The folder with that EntryID, or null.</summary>
    public IMAPIFolder* OpenFolder(string entryId)
    {
        var folder = Profile.FindFolder(entryId);
        return folder == null ? null : MapiHandles.New<IMAPIFolder>(Profile, folder);
    }

    /// <summary>The message with that EntryID, or null.</summary>
    public IMessage* OpenMessage(string entryId)
    {
        var item = Profile.FindItem(entryId);
        return item == null ? null : MapiHandles.New<IMessage>(Profile, item);
    }

    public IAddrBook* OpenAddressBook()
    {
        return MapiHandles.New<IAddrBook>(Profile, Profile);
    }

    public IConverterSession* OpenConverter()
    {
        return MapiHandles.New<IConverterSession>(Profile, Profile);
    }

    public void Logoff()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}

/// <summary>A folder: its messages and subfolders; cast to IMAPIProp* for its properties.</summary>
public unsafe struct IMAPIFolder
{
    public int Handle;

    private FolderData Folder
    {
        get { return (FolderData)MapiHandles.Get(Handle).Item2; }
    }

    private Profile Profile
    {
        get { return MapiHandles.Get(Handle).Item1; }
    }

    private FolderImpl Oom
    {
        get { return (FolderImpl)Profile.Application.Session.GetFolderFromID(Folder.EntryID); }
    }

    public string EntryID
    {
        get { return Folder.EntryID; }
    }

    public string ParentEntryID
    {
        get { return Folder.Parent?.EntryID; }
    }

    public string[] GetMessageIDs()
    {
        lock (Profile.Sync)
        {
            return Folder.Items.Select(i => i.EntryID).ToArray();
        }
    }

    public string[] GetFolderIDs()
    {
        lock (Profile.Sync)
        {
            return Folder.Folders.Select(f => f.EntryID).ToArray();
        }
    }

    /// <summary>A new message in this folder; it is stored by SaveChanges.</summary>
    public IMessage* CreateMessage()
    {
        var data = new ItemData { Parent = Folder };
        data.MessageClass = "IPM.Note";
        return MapiHandles.New<IMessage>(Profile, data);
    }

    public IMAPIFolder* CreateFolder(string name)
    {
        var folder = (FolderImpl)Oom.Folders.Add(name);
        return MapiHandles.New<IMAPIFolder>(Profile, folder.Data);
    }

    /// <summary>Copies or moves a message to the destination; returns its EntryID there.</summary>
    public string CopyMessage(string entryId, IMAPIFolder* dest, bool move)
    {
        var item = ItemBase.Wrap(Profile, Profile.FindItem(entryId));
        var target = Profile.Application.Session.GetFolderFromID(dest->EntryID);
        var result = move ? (ItemBase)item.Move(target) : (ItemBase)((ItemBase)item.Copy()).Move(target);
        return result.EntryID;
    }

    /// <summary>Removes a message for good (MAPI's DeleteMessages).</summary>
    public void DeleteMessage(string entryId)
    {
        var item = Profile.FindItem(entryId);
        if (item != null)
        {
            var folder = item.Parent;
            Profile.RemoveItem(item);
            FolderImpl.Of(Profile, folder).RaiseItemRemove();
        }
    }

    public void DeleteFolder(string entryId)
    {
        var folder = Profile.FindFolder(entryId);
        if (folder != null)
        {
            var parent = (FoldersImpl)Oom.Folders;
            Profile.RemoveFolder(folder);
            parent.RaiseRemove();
        }
    }

    public void Release()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}

/// <summary>A message: recipients, attachments, submit and read flag; cast to IMAPIProp* for its properties.</summary>
public unsafe struct IMessage
{
    public int Handle;

    private ItemData Item
    {
        get { return (ItemData)MapiHandles.Get(Handle).Item2; }
    }

    private Profile Profile
    {
        get { return MapiHandles.Get(Handle).Item1; }
    }

    public string EntryID
    {
        get { return Item.EntryID; }
    }

    public string ParentEntryID
    {
        get { return Item.Parent?.EntryID; }
    }

    public int RecipientCount
    {
        get { return Item.Recipients.Count; }
    }

    /// <summary>A recipient's properties (PR_DISPLAY_NAME, PR_EMAIL_ADDRESS...), 0-based.</summary>
    public IMAPIProp* GetRecipient(int index)
    {
        return MapiHandles.New<IMAPIProp>(Profile, Item.Recipients[index]);
    }

    /// <summary>Adds a recipient; type 1 To, 2 Cc, 3 Bcc.</summary>
    public void AddRecipient(string name, string email, int type)
    {
        var bag = RecipientsImpl.AddTo(Item, string.IsNullOrEmpty(email) ? name : email);
        bag.Set(PropertyBag.Key("Name"), string.IsNullOrEmpty(name) ? email : name);
        bag.Set("oom:Type", type);
    }

    public void RemoveRecipients()
    {
        Item.Recipients.Clear();
    }

    public int AttachmentCount
    {
        get { return Item.Attachments.Count; }
    }

    public IAttach* GetAttachment(int index)
    {
        return MapiHandles.New<IAttach>(Profile, Item.Attachments[index]);
    }

    public IAttach* CreateAttach()
    {
        var data = new AttachmentData { Content = new byte[0] };
        Item.Attachments.Add(data);
        return MapiHandles.New<IAttach>(Profile, data);
    }

    public void DeleteAttach(int index)
    {
        Item.Attachments.RemoveAt(index);
    }

    public void SetReadFlag(bool read)
    {
        ItemBase.Wrap(Profile, Item).UnRead = !read;
    }

    /// <summary>Sends the message (it goes to the Outbox until send and receive).</summary>
    public void SubmitMessage()
    {
        ItemBase.Wrap(Profile, Item).Send();
    }

    public void Release()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}

/// <summary>An attachment: its content; cast to IMAPIProp* for its properties (PR_ATTACH_LONG_FILENAME...).</summary>
public unsafe struct IAttach
{
    public int Handle;

    public byte[] Content
    {
        get { return ((AttachmentData)MapiHandles.Get(Handle).Item2).Content; }
        set { ((AttachmentData)MapiHandles.Get(Handle).Item2).Content = value; }
    }

    public void Release()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}

/// <summary>The address book: resolves a name against the store's contacts.</summary>
public unsafe struct IAddrBook
{
    public int Handle;

    /// <summary>The e-mail address for a name (itself when it is an address), or null.</summary>
    public string ResolveName(string name)
    {
        var recipient = MapiHandles.Get(Handle).Item1.Application.Session.CreateRecipient(name);
        return recipient.Resolve() ? recipient.Address : null;
    }

    public void Release()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}

/// <summary>The converter between a message and MIME.</summary>
public unsafe struct IConverterSession
{
    public int Handle;

    public string MAPIToMIME(IMessage* message)
    {
        var target = MapiHandles.Get(message->Handle);
        return MimeConverter.ToMime(new MapiObject(target.Item1, (ItemData)target.Item2));
    }

    /// <summary>Fills the message from MIME; SaveChanges stores it.</summary>
    public void MIMEToMAPI(byte[] mime, IMessage* message)
    {
        var target = MapiHandles.Get(message->Handle);
        using (var stream = new MemoryStream(mime))
        {
            MimeConverter.FromMime(new MapiObject(target.Item1, (ItemData)target.Item2), stream);
        }
    }

    public void Release()
    {
        fixed (int* p = &Handle)
        {
            MapiHandles.Release(p);
        }
    }
}
