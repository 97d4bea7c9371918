/*
 * Download of messages, with Auth carrying the response status.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class SyncMessagesDown
    {
        public ApiResponse Auth { get; set; }
        public List<Message> Messages { get; set; }
    }
}
