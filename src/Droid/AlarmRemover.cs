/*
 * Cancels pending alarms aimed at the alarm receiver. An alarm is removed only when its
 * PendingIntent matches this one, so request codes 1 and 2 must be the codes used when the alarms
 * were scheduled.
 */
using Android.Content;
using Android.App;
using ProjectHours.Droid;

namespace ProjectHours.Droid
{
    public class AlarmRemover
    {
        public static void OnRemove(Context context)
        {
            var receiverIntent = new Intent(context, typeof(AlarmReceiver));
            AlarmManager alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            PendingIntent pendingNotifyIntent = PendingIntent.GetBroadcast(context, 1, receiverIntent, PendingIntentFlags.UpdateCurrent);
            alarmManager.Cancel(pendingNotifyIntent);
            pendingNotifyIntent = PendingIntent.GetBroadcast(context, 2, receiverIntent, PendingIntentFlags.UpdateCurrent);
            alarmManager.Cancel(pendingNotifyIntent);
        }
    }
}
