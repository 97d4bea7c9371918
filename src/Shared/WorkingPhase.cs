/*
 * A working phase: code, formatted code and description.
 */
namespace ProjectHours.Shared
{
    public class WorkingPhase
    {
        public string WorkingPhaseCode { get; set; }
        public string WorkingPhaseFormatCode { get; set; }
        public string WorkingPhaseDescription { get; set; }
    }
}
