/*
 * A planned tool entry: tool code, date, working phase code and hours.
 */
using System;

namespace ProjectHours.Shared
{
    public class ToolPlanning
    {
        public string ToolCode { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string WorkingPhaseCode { get; set; }
        public decimal WorkedHours { get; set; }
    }
}
