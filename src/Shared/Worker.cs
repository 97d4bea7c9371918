/*
 * A worker as login returns it: number, name, surname, position, daily hours kept as a string, a
 * site manager mode flag and a token.
 */
namespace ProjectHours.Shared
{
    public class Worker
    {
        public string WorkerNumber { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Position { get; set; }
        public string DailyHours { get; set; }
        public bool SiteManagerMode { get; set; }
        public string Token { get; set; }
    }
}
