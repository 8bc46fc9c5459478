/*
 * Reports the process as Private when its cached socket message set IsPrivate to true, and as
 * Default otherwise, including when nothing is cached.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.Socket
{
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            return isPrivate ? ApplicationStatus.Private : ApplicationStatus.Default;
        }
    }
}
