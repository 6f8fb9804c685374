/*
 * Concrete controller with no members of its own; it behaves exactly as its base.
 */
using System.ServiceProcess;
using Serilog;

namespace Pegasus.Backend.Services.DaemonService
{
    internal class CommonServiceController : ServiceControllerBase
    {
        #region Public methods

        #endregion
    }
}
