/*
 * A tool registration that also carries its site, phase, tool and work-kind codes as plain
 * strings.
 */
namespace ProjectHours.Shared
{
    public class HistoryToolRegistration : ToolRegistration
    {
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string ToolCode { get; set; }
        public string KindOfWorkCode { get; set; }
    }
}
