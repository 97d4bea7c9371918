/*
 * An icon and title pair, both strings.
 */
namespace ProjectHours.Shared
{
    public class Setting
    {
        public string Icon { get; set; }
        public string Title { get; set; }
    }
}
