// Namespaces that the OutlookConnectorCore files import although nothing they use lives there yet.
namespace ZaltaVex.OutlookConnectorException
{
}

namespace Zaltavex.OutlookConnectorTools.FolderAction
{
}

namespace Zaltavex.OutlookConnectorCommunication.Interfaces
{
}
