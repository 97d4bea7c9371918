/*
 * A construction site as registrations and the sync download carry it: codes, description, a phase
 * flag and optional kilometres.
 */
namespace ProjectHours.Shared
{
    public class ConstructionSite
    {
        public string ConstructionSiteCode { get; set; }
        public string ConstructionSiteFormatCode { get; set; }
        public string ConstructionSiteDescription { get; set; }
        public bool IsPhase { get; set; }
        public int? Kilometres { get; set; }
    }
}
