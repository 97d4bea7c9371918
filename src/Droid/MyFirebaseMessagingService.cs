/*
 * Receives Firebase push messages, logs their data and notification parts, and shows the
 * notification part as a system notification that opens TabBarActivity when tapped. Messages that
 * carry only a data payload are logged but never displayed.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Support.V4.App;
using Android.Widget;
using Firebase.Iid;
using Firebase.Messaging;
using ProjectHours.Shared;
using static Android.Support.V4.App.NotificationCompat;

namespace ProjectHours.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            if (message.Data.Count > 0)
            {
                System.Console.WriteLine("*** FIREBASE MESSAGING SERVICE: Message data payload: " + message.Data?.ToString());
            }

            if (message.GetNotification() != null)
            {
                System.Console.WriteLine("*** FIREBASE MESSAGING SERVICE: From: " + message.From);
                System.Console.WriteLine("*** FIREBASE MESSAGING SERVICE: Notification Message Body: " + message.GetNotification().Body);
            }

            // Only the notification part's title and body reach the user; data fields are not
            // passed on.
            if (message.GetNotification() != null)
                SendNotification(message.GetNotification().Title, message.GetNotification().Body);
        }

        void SendNotification(string title, string message)
        {
            var intent = new Intent(this, typeof(TabBarActivity));
            // ClearTop closes any activities that sit above an existing TabBarActivity in the
            // task.
            intent.AddFlags(ActivityFlags.ClearTop);

            // OneShot lets this pending intent be sent only once.
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);
            // The ".notify" channel keeps push notices apart from the ".alarm" channel, so users
            // can set each channel's importance separately.
            var channelId = Global.AppPackage + ".notify";

            var notificationBuilder = new NotificationCompat.Builder(this)
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetColor(Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.colorAccent))
                .SetContentTitle(title)
                .SetContentText(message)
                .SetAutoCancel(true)
                .SetContentIntent(pendingIntent);

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                notificationBuilder.SetChannelId(channelId);

            var notify = notificationBuilder.Build();
            var notificationManager = GetSystemService(NotificationService) as NotificationManager;

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                notificationManager.CreateNotificationChannel(new NotificationChannel(channelId, Resources.GetString(Resource.String.notify_channel_notice), NotificationImportance.High));

            // Id 0 is shared with the alarm receiver, so a new push notice replaces a visible
            // alarm notification, and the reverse.
            notificationManager.Notify(0, notificationBuilder.Build());
        }
    }
}
