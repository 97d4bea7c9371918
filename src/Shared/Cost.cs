/*
 * A cost code with its description and the StarEndRequired flag, as listed in SyncDatabaseApp.
 */
namespace ProjectHours.Shared
{
    public class Cost
    {
        public string CostCode { get; set; }
        public string CostDescription { get; set; }
        public bool StarEndRequired { get; set; }
    }
}
