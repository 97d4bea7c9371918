/*
 * Upload of one tool registration in flat form: credentials, worker number, date, codes for site,
 * phase, kind of work and tool, hours and notes, with plain codes taking the place of
 * ToolRegistration's nested objects.
 */
using System;

namespace ProjectHours.Shared
{
    public class SyncToolRegistration
    {
        public AuthenticationRequest Auth { get; set; }
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string KindOfWorkCode { get; set; }
        public string ToolCode { get; set; }
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
    }
}
