/*
 * Upload of a list of message IDs along with the worker's credentials.
 */
using System.Collections.Generic;

namespace ProjectHours.Shared
{
    public class SyncMessagesUp
    {
        public AuthenticationRequest Auth { get; set; }
        public List<int> MessagesIDs { get; set; }
    }
}
