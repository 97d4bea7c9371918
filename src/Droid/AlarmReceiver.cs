/*
 * Builds and posts a high-importance notification when an alarm broadcast arrives, taking its
 * title and body from the "title" and "message" intent extras. On Android O and later, the
 * notification is tied to a channel that is registered just before posting.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using ProjectHours.Shared;
using System;
using System.Text;
using static Android.Support.V4.App.NotificationCompat;

namespace ProjectHours.Droid
{
    [BroadcastReceiver]
    public class AlarmReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            var channelId = Global.AppPackage + ".alarm";

            BigTextStyle bigTextStyle = new BigTextStyle();
            // The big-text style shows the full message when the notification is expanded, while
            // SetContentText supplies the collapsed text.
            bigTextStyle.BigText(intent.GetStringExtra("message"));

            var contextIntent = new Intent();

            var builder = new NotificationCompat.Builder(context)
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetColor(ContextCompat.GetColor(context, Resource.Color.colorAccent))
                .SetContentTitle(intent.GetStringExtra("title"))
                .SetContentText(intent.GetStringExtra("message"))
                .SetStyle(bigTextStyle)
                .SetAutoCancel(true)
                .SetContentIntent(PendingIntent.GetActivity(context, 0, contextIntent, PendingIntentFlags.CancelCurrent))
                .SetWhen(Java.Lang.JavaSystem.CurrentTimeMillis());

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                builder.SetChannelId(channelId);

            var notify = builder.Build();
            var notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                notificationManager.CreateNotificationChannel(new NotificationChannel(channelId, context.Resources.GetString(Resource.String.notify_channel_alarm), NotificationImportance.High));
            
            // Posting with id 0 replaces any notification this app already shows with id 0,
            // including those from the messaging service.
            notificationManager.Notify(0, builder.Build());
        }
    }
}
