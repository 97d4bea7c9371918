/*
 * One worker's hours, with optional kilometres, in a manager registration.
 */
namespace ProjectHours.Shared
{
    public class WorkerHour
    {
        public string WorkerNumber { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public decimal WorkedHours { get; set; }
        public int? Kilometres { get; set; }
    }
}
