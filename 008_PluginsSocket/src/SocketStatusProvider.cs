/*
 * Reports a window as private or regular from the flag the browser last sent over the socket for
 * its process.
 */
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.TitleProvider)]

    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            ApplicationStatus? result;
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            // A missing message or a null flag both give null, never RegularWindow.
            if (isPrivate != null) { result = isPrivate == true ? ApplicationStatus.PrivateWindow : ApplicationStatus.RegularWindow; }
            else { result = null; }
            return result;
        }
    }
}
