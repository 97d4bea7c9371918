/*
 * A tool registration with nested site, phase, tool and kind-of-work objects, each created empty
 * so callers can set their fields without null checks. It also records worked hours, notes, the
 * registering user and a status ID with message.
 */
using System;

namespace ProjectHours.Shared
{
    public class ToolRegistration
    {
        public int RegistrationID { get; set; }
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public ConstructionSite ConstructionSite { get; set; } = new ConstructionSite();
        public WorkingPhase WorkingPhase { get; set; } = new WorkingPhase();
        public Tool Tool { get; set; } = new Tool();
        public KindOfWork KindOfWork { get; set; } = new KindOfWork();
        public decimal WorkedHours { get; set; }
        public string Notes { get; set; }
        public int? UserRegistrationID { get; set; }
        public string RegistrationUser { get; set; }
        public int StatusID { get; set; }
        public string StatusMessage { get; set; }
    }
}
