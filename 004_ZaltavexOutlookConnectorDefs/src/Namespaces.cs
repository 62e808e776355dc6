// Namespaces that first-commit files import although nothing they use lives there yet.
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
