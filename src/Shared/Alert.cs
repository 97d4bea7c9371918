using Android.App;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace ProjectHours.Shared
{
    public class Alert
    {
        /// <summary>
        /// Shows an alert with a title, a message and one OK button that just closes it. Call it on
        /// the UI thread.
        /// </summary>
        public static void PresentOKAlert(string title, string message, Activity context)
        {
            new AlertDialog.Builder(context)
                .SetTitle(title)
                .SetMessage(message)
                .SetPositiveButton("OK", delegate { })
                .Show();
        }
    }
}
