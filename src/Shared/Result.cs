/*
 * A plain code and message pair, both strings.
 */
namespace ProjectHours.Shared
{
    public class Result
    {
        public string Code { get; set; }
        public string Msg { get; set; }
    }
}
