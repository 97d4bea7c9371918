/*
 * A planned worker entry: worker number, date and working phase code.
 */
using System;

namespace ProjectHours.Shared
{
    public class WorkerPlanning
    {
        public string WorkerNumber { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string WorkingPhaseCode { get; set; }
    }
}
