using System.IO;
using Android.Content;

namespace ProjectHours.Shared
{
    public class Log
    {
        /// <summary>
        /// Appends one line per call to LogSync.txt in the app's external files directory, creating
        /// the file if needed.
        /// </summary>
        public static void ErrorLog(Context context, string error)
        {
            string path = Path.Combine(context.GetExternalFilesDir(null).AbsolutePath, "LogSync.txt");

            using (StreamWriter w = File.AppendText(path))
            {
                // The timestamp always uses Italian formatting, whatever the device culture.
                w.WriteLine("{0} ==> {1}", System.DateTime.Now.ToString(new System.Globalization.CultureInfo("it-IT")), error);
            }
        }

        /// <summary>
        /// Appends a debug line to the same file as ErrorLog, for callers that hold no context.
        /// </summary>
        public static void DebugInFile(string message)
        {
            ErrorLog(Android.App.Application.Context, message);
        }
    }
}
