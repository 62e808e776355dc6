// Namespaces that 002's files import although nothing they use lives there yet.
namespace ZaltaVex.OutlookConnectorException
{
}

namespace Zaltavex.OutlookConnectorTools
{
}

namespace Zaltavex.OutlookConnectorTools.FolderAction
{
}

namespace Zaltavex.OutlookConnectorStorage.Sync
{
}

namespace Zaltavex.OutlookConnectorStorage.Tools
{
}

namespace Zaltavex.OutlookConnectorStorage.Tools.Writers
{
}

namespace Zaltavex.OutlookConnectorCommunication.Interfaces
{
}
