/*
 * A kind of work, with its description and a ToolCategory, a field that Tool also has.
 */
namespace ProjectHours.Shared
{
    public class KindOfWork
    {
        public string KindOfWorkCode { get; set; }
        public string KindOfWorkDescription { get; set; }
        public string ToolCategory { get; set; }
    }
}
