/*
 * Contract for a watched service: its name, a watch flag, a priority, and start and stop
 * operations.
 */
namespace Pegasus.Backend.Services.DaemonService
{
    internal interface IServiceController
    {
        string ServiceName { get; set; }
        bool NeedWatched { get; set; }
        int Priority { get; set; }

        void Start();
        void Stop();

    }
}
