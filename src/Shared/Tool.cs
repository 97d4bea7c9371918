/*
 * A tool with its description and category.
 */
namespace ProjectHours.Shared
{
    public class Tool
    {
        public string ToolCode { get; set; }
        public string ToolDescription { get; set; }
        public string ToolCategory { get; set; }
    }
}
