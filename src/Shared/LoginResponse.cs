/*
 * Login reply, with the response status in Auth and the Worker, which carries the token.
 */
namespace ProjectHours.Shared
{
    public class LoginResponse
    {
        public ApiResponse Auth { get; set; }
        public Worker Worker { get; set; }
    }
}
