/*
 * A message to a worker with a title, plain and HTML text, a date, and private and read flags; it
 * arrives in SyncMessagesDown.
 */
using System;

namespace ProjectHours.Shared
{
    public class Message
    {
        public int MessageID { get; set; }
        public string WorkerNumber { get; set; }
        public string MessageTitle { get; set; }
        public string MessageDescription { get; set; }
        public string MessageHTML { get; set; }
        public DateTime MessageDate { get; set; }
        public bool FlagPrivate { get; set; }
        public bool FlagRead { get; set; }
    }
}
