/*
 * Bit flags for a user's rights on a session, each member a distinct power of two, so rights
 * combine with bitwise OR and iaclNone (0) means none.
 */
using System;

namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// ACL for user, SubSessionFlags[0]
    /// </summary>
    [Flags]
    public enum SessionRights
    {
        iaclNone = 0,
        iaclLookup = 1,
        iaclRead = 2,
        iaclKeep = 4,
        iaclWrite = 8,
        iaclInsert = 16,
        iaclPost = 32,
        iaclCreate = 64,
        iaclDelete = 128,
        iaclExpunge = 256,
        iaclDeleteMailbox = 512,
        iaclAdminister = 1024,
        iaclvCreate = 2048,
        iaclvDelete = 4096
    }
}
