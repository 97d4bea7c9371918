/*
 * A worker registration with nested site, phase and cost objects and an attachment list, all
 * created empty so they are not null after construction unless a caller sets them so. It also
 * holds hours, notes, kilometres, optional start and end times, the registering user, and a status
 * ID with message.
 */
using System;
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class WorkerRegistration
    {
        public int RegistrationID { get; set; }
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public ConstructionSite ConstructionSite { get; set; } = new ConstructionSite();
        public WorkingPhase WorkingPhase { get; set; } = new WorkingPhase();
        public Cost Cost { get; set; } = new Cost();
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
        public int? UserRegistrationID { get; set; }
        public string RegistrationUser { get; set; }
        public int? Kilometres { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public int StatusID { get; set; }
        public string StatusMessage { get; set; }
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
    }
}
