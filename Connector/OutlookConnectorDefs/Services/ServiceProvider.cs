using Zaltavex.OutlookConnectorDefs.Interfaces.Core;

namespace Zaltavex.OutlookConnectorDefs.Services
{
    /// <summary>
    /// Hands the add-in's services to the code that has no other way to them: GuiProvider is the
    /// add-in's user interface, set at start.
    /// </summary>
    public class ServiceProvider
    {
        private static readonly ServiceProvider s_instance = new ServiceProvider();

        private ServiceProvider()
        {
        }

        public static ServiceProvider Instance
        {
            get { return s_instance; }
        }

        public ILoader GuiProvider { get; set; }
    }
}
