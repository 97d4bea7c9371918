/*
 * A worker number and token, with a nullable time of the last sync.
 */
using System;

namespace ProjectHours.Shared
{
    public class User
    {
        public string WorkerNumber { get; set; }
        public string Token { get; set; }
        public DateTime? LastSync { get; set; }
    }
}
