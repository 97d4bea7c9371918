/*
 * Holds static string values for API and messaging settings; TokenFCM starts empty and is a
 * writable static field that any code may assign.
 */
namespace ProjectHours.Shared
{
    public class Keys
    {
        public Keys()
        {
        }

        //API
        public static string Firebase = "YOUR_FIREBASE_API_KEY";
        public static string CloudMessaging = "YOUR_CLOUD_MESSAGING_SERVER_KEY";

        //OTHERS
        public static string SenderID = "YOUR_SENDER_ID";
        public static string TokenFCM = string.Empty;
    }
}
