/*
 * Worker number and password sent to log in.
 */
namespace ProjectHours.Shared
{
    public class LoginRequest
    {
        public string WorkerNumber { get; set; }
        public string Password { get; set; }
    }
}
