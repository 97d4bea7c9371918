/*
 * Reference data downloaded in one sync: options, construction sites, costs, position-to-cost
 * pairs, tools, kinds of work, workers, and worker and tool planning, with Auth carrying the
 * response status.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class SyncDatabaseApp
    {
        public ApiResponse Auth { get; set; }
        public Option Options { get; set; }
        public List<ConstructionSite> ConstructionSites { get; set; }
        public List<Cost> Costs { get; set; }
        public List<WorkerCost> WorkersCosts { get; set; }
        public List<Tool> Tools { get; set; }
        public List<KindOfWork> KindOfWorks { get; set; }
        public List<WorkerHour> Workers { get; set; }
        public List<WorkerPlanning> WorkersPlanning { get; set; }
        public List<ToolPlanning> ToolsPlanning { get; set; }
    }
}
