/*
 * Options from SyncDatabaseApp: three integer settings named for working phase, cost and kind of
 * work, and flags for tool registrations, messages, notes and attachments.
 */
namespace ProjectHours.Shared
{
    public class Option
    {
        public int WorkingPhase { get; set; }
        public int Cost { get; set; }
        public int KindOfWork { get; set; }
        public bool ToolRegistrationsEnabled { get; set; }
        public bool MessagesEnabled { get; set; }
        public bool NotesEnabled { get; set; }
        public bool AttachmentsEnabled { get; set; }
    }
}
