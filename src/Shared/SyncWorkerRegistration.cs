/*
 * Upload of one worker registration in flat form: credentials, worker number, date, site, phase
 * and cost codes, hours, notes, optional start and end times, and attachments. Unlike
 * WorkerRegistration's, this Attachments list has no default, so it may be null.
 */
using System;
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class SyncWorkerRegistration
    {
        public AuthenticationRequest Auth { get; set; }
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string ConstructionSiteCode { get; set; }
        public string WorkingPhaseCode { get; set; }
        public string CostCode { get; set; }
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public List<Attachment> Attachments { get; set; }
    }
}
