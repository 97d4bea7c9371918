/*
 * Pairs a worker position with a cost code.
 */
namespace ProjectHours.Shared
{
    public class WorkerCost
    {
        public string WorkerPosition { get; set; }
        public string CostCode { get; set; }
    }
}
