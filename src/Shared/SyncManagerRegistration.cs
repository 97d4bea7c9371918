/*
 * Upload of a manager registration: credentials, a flat-code worker registration, and the workers'
 * and tools' hours.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class SyncManagerRegistration
    {
        public AuthenticationRequest Auth { get; set; }
        public SyncWorkerRegistration WorkerRegistration { get; set; }
        public List<WorkerHour> Workers { get; set; }
        public List<ToolHour> Tools { get; set; }
    }
}
