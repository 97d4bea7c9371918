/*
 * A file tied to a registration by RegistrationID, with its content kept as a string.
 */
namespace ProjectHours.Shared
{
    public class Attachment
    {
        public int AttachmentID { get; set; }
        public int RegistrationID { get; set; }
        public string FileName { get; set; }
        public string FilePayload { get; set; }
    }
}
