/*
 * Sends a fixed GETQUOTAROOT for INBOX and scans each untagged QUOTA reply for a STORAGE triple,
 * storing its usage and limit.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// GETQUOTAROOT INBOX (RFC 9208 4.3): the STORAGE usage and limit of the user's quota root,
    /// in KiB. IsQuota is false when the server sets no STORAGE limit.
    /// </summary>
    public class CmdGetQuota : ImapCommand
    {
        public bool IsQuota { get; private set; }

        public int UsedQuota { get; private set; }

        public int MaxQuota { get; private set; }

        protected override string CommandText
        {
            get { return "GETQUOTAROOT INBOX"; }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            List<object> resources = parts.Count >= 3 ? parts[2] as List<object> : null;
            // The QUOTAROOT reply that also comes back is skipped, since the name must equal QUOTA
            // exactly, ignoring case.
            if (string.Compare(parts[0] as string, "QUOTA", true) == 0 && resources != null)
            {
                // Resources come as name/usage/limit triples: for (STORAGE 512 1024 MESSAGE 10
                // 100) only the first triple matches, giving UsedQuota 512 and MaxQuota 1024; an
                // incomplete last triple or a non-numeric value is skipped.
                for (int i = 0; i + 2 < resources.Count; i += 3)
                {
                    int used;
                    int max;
                    if (string.Compare(resources[i] as string, "STORAGE", true) == 0
                        && int.TryParse(resources[i + 1] as string, out used) && int.TryParse(resources[i + 2] as string, out max))
                    {
                        IsQuota = true;
                        UsedQuota = used;
                        MaxQuota = max;
                    }
                }
            }
        }
    }
}
