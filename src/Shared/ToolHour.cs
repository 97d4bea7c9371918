/*
 * A tool and the hours it worked, as used in manager registrations.
 */
namespace ProjectHours.Shared
{
    public class ToolHour
    {
        public string ToolCode { get; set; }
        public string ToolDescription { get; set; }
        public decimal WorkedHours { get; set; }
    }
}
