// Namespaces that first-commit files import although nothing they use lives there yet.
namespace Zaltavex.OutlookConnectorCommunication.Interfaces
{
}

namespace Zaltavex.OutlookConnectorCommunication.Helpers
{
}
