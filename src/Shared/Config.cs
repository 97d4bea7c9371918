namespace ProjectHours.Shared
{
    public class Config
    {
        // Days a synchronization of the reference data stays valid.
        public static int MaxSyncDelay = 10;

        // Days before MaxSyncDelay runs out when the reminders fire.
        public static int FirstSyncReminder = 3;
        public static int SecondSyncReminder = 1;

        // Quality points dropped at each step of the dynamic image compression.
        public static int RateCompression = 10;
    }
}
