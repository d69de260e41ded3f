/*
 * Start and Stop contract LinkService uses to run and stop each link's worker.
 */
namespace PELDERIX.LocalConnector.WindowsService.Workers
{
    interface IWorker
    {
        void Start();
        void Stop();
    }
}
