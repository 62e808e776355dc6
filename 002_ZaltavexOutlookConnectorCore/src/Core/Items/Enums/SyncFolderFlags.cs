using System;

namespace Zaltavex.OutlookConnectorCore.Core.Items.Enums
{
    /// <summary>
    /// Special flags of a folder, stored as a number in the folder's database row.
    /// </summary>
    [Flags]
    public enum SyncFolderFlags
    {
        None = 0,
        Working_On_The_Background = 1
    }
}
