/*
 * Status and message pair that download payloads such as LoginResponse carry as Auth.
 */
namespace ProjectHours.Shared
{
    public class ApiResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
