/*
 * Sends X-ZVX-PROVISIONS and gathers each matching untagged reply into LoadedProvisions as one
 * Provision. InitializeCommandState must run before replies arrive, because it creates the list
 * that OnUntagged adds to.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-PROVISIONS: the settings the server pushes, one reply each:
    /// * X-ZVX-PROVISION "name" "value" "timestamp" "mode".
    /// </summary>
    public class CmdXZaltavexProvisions : ImapCommand
    {
        public List<Provision> LoadedProvisions { get; private set; }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            // A fresh list on each run, so a command retried after a reconnect does not keep
            // provisions from an earlier attempt.
            LoadedProvisions = new List<Provision>();
        }

        protected override string CommandText
        {
            get { return "X-ZVX-PROVISIONS"; }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            // Only a reply of exactly five parts whose first part is X-ZVX-PROVISION (compared
            // ignoring case) is taken; any other untagged reply is ignored.
            if (parts.Count == 5 && string.Compare(parts[0] as string, "X-ZVX-PROVISION", true) == 0)
            {
                LoadedProvisions.Add(new Provision(ImapParser.AsText(parts[1]), ImapParser.AsText(parts[2]),
                    ImapParser.AsText(parts[3]), ImapParser.AsText(parts[4])));
            }
        }
    }
}
