// Namespaces of the Communication part that hold no type yet. SyncerCore and ItemManager import them,
// and a using directive needs its namespace to exist.
namespace Zaltavex.OutlookConnectorCommunication.Interfaces
{
}

namespace Zaltavex.OutlookConnectorCommunication.Helpers
{
}
