// Namespaces of the Defs part that hold no type yet. FolderSync, SyncerCore, FastUpdateItemAfterMove,
// ItemManager and MAPIAccess import them, and a using directive needs its namespace to exist.
namespace Zaltavex.OutlookConnectorDefs.Attributes
{
}

namespace Zaltavex.OutlookConnectorDefs.Configuration
{
}

namespace Zaltavex.OutlookConnectorDefs.Filter
{
}

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Logging
{
}

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Operations
{
}

namespace Zaltavex.OutlookConnectorDefs.Objects.Events
{
}
