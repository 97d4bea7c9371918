/*
 * Download of past manager registrations, with Auth carrying the response status.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class HistoryManagerRegistrations
    {
        public ApiResponse Auth { get; set; }
        public List<HistoryManagerRegistration> ManagerRegistrations { get; set; }
    }
}
