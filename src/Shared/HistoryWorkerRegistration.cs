/*
 * A worker registration that also carries its site, phase and cost codes as plain strings.
 */
namespace ProjectHours.Shared
{
    public class HistoryWorkerRegistration : WorkerRegistration
    {
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string CostCode { get; set; }
    }
}
