/*
 * Worker number and token pair that upload payloads send as Auth.
 */
namespace ProjectHours.Shared
{
    public class AuthenticationRequest
    {
        public string WorkerNumber { get; set; }
        public string Token { get; set; }
    }
}
