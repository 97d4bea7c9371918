/*
 * A past manager registration with the workers' and tools' hours; both lists start empty, not
 * null.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class HistoryManagerRegistration
    {
        public HistoryWorkerRegistration WorkerRegistration { get; set; }
        public List<WorkerHour> Workers { get; set; } = new List<WorkerHour>();
        public List<ToolHour> Tools { get; set; } = new List<ToolHour>();
    }
}
