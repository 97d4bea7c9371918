/*
 * Download of past worker and tool registrations in separate lists, with Auth carrying the
 * response status.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class HistoryRegistrations
    {
        public ApiResponse Auth { get; set; }
        public List<HistoryWorkerRegistration> WorkerRegistrations { get; set; }
        public List<HistoryToolRegistration> ToolRegistrations { get; set; }
    }
}
