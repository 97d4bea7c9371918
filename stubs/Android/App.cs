// Stand-in for Mono.Android's Android.App: activities, services, dialogs, notifications, alarms and
// pending intents. Their host-side work is done by Android.StandIn.Host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Icon { get; set; }
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
    }

    public class Application : Context
    {
        /// <summary>The application context of the running app.</summary>
        public static Context Context => Host.ApplicationContext;
    }

    public class Activity : Context
    {
        internal View contentView;
        internal bool created, started, finishing;
        internal Activity resultTo;
        internal Android.Support.V4.App.Fragment resultToFragment;
        internal int requestCode = -1;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        internal Menu optionsMenu;

        public Intent Intent { get; set; }

        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        public virtual MenuInflater MenuInflater => new MenuInflater(this);

        /// <summary>The activity's content view, as the device and tests see it.</summary>
        public View ContentView => contentView;

        /// <summary>The options menu as last built, shown in the action bar.</summary>
        public Menu OptionsMenu => optionsMenu;

        protected virtual void OnCreate(Bundle savedInstanceState) => created = true;

        protected virtual void OnStart() { }

        protected virtual void OnResume() { }

        protected virtual void OnPause() { }

        protected virtual void OnStop() { }

        protected virtual void OnDestroy() { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        public void InvalidateOptionsMenu() => Host.Looper.Post(() => Host.BuildOptionsMenu(this));

        public void SetContentView(int layoutResID) => contentView = new LayoutInflater(this).Inflate(layoutResID, null);

        public T FindViewById<T>(int id) where T : View => contentView?.FindViewById<T>(id);

        public void Finish() => Host.Finish(this);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            this.resultCode = resultCode;
            resultData = data;
        }

        public void StartActivityForResult(Intent intent, int requestCode) => Host.StartActivity(intent, this, null, requestCode);

        /// <summary>Window animations have no effect on the stand-in.</summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }

        public void RunOnUiThread(Action action)
        {
            if (Host.Looper.IsCurrentThread)
                action();
            else
                Host.Looper.Post(action);
        }

        // Lifecycle entry points for the host.
        internal void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformStart() { started = true; OnStart(); }
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() { started = false; OnStop(); }
        internal void PerformDestroy() => OnDestroy();
        internal void PerformActivityResult(int request, Result result, Intent data) => OnActivityResult(request, result, data);
    }

    public class ActivityManager : Java.Lang.Object
    {
        public class RunningServiceInfo : Java.Lang.Object
        {
            public ComponentName Service { get; internal set; }
        }

        public IList<RunningServiceInfo> GetRunningServices(int maxNum) =>
            Host.RunningServices.Take(maxNum).Select(service => new RunningServiceInfo { Service = new ComponentName(Host.PackageName, service.GetType().FullName) }).ToList();
    }

    public enum AlarmType { RtcWakeup = 0, Rtc = 1, ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }

    public class AlarmManager : Java.Lang.Object
    {
        /// <summary>
        /// The AlarmType argument is ignored here and triggerAtMillis is passed on as is; on
        /// Android the type picks the clock it is read against (wall time for the Rtc kinds, time
        /// since boot for the ElapsedRealtime kinds) and whether the device wakes.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) => Host.SetAlarm(triggerAtMillis, operation);

        public void Cancel(PendingIntent operation) => Host.CancelAlarm(operation);
    }

    public class Dialog : Java.Lang.Object
    {
        internal string title;
        internal Activity owner;

        public Window Window { get; } = new Window();

        public void SetTitle(string title) => this.title = title;

        public void Show() => Host.ShowDialog(this);

        public void Dismiss() => Host.DismissDialog(this);

        /// <summary>What the device shows of the dialog.</summary>
        public virtual string Describe() => "dialog" + (title != null ? " \"" + title + "\"" : "");
    }

    public class DatePickerDialog : Dialog
    {
        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(int year, int month, int dayOfMonth)
            {
                Year = year;
                Month = month;
                DayOfMonth = dayOfMonth;
            }

            public int Year { get; }
            public int Month { get; }
            public int DayOfMonth { get; }
        }

        readonly EventHandler<DateSetEventArgs> callBack;

        /// <summary>
        /// themeResId is ignored in this stub, while on Android it sets the dialog's theme.
        /// </summary>
        public DatePickerDialog(Context context, int themeResId, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth)
        {
            owner = context as Activity;
            this.callBack = callBack;
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
        }

        public Android.Widget.DatePicker DatePicker { get; } = new Android.Widget.DatePicker(null);

        /// <summary>The user picks a day and confirms: refused (false) past the picker's limits.</summary>
        public bool PickDate(DateTime date)
        {
            if (!DatePicker.Accepts(date))
                return false;
            DatePicker.UpdateDate(date.Year, date.Month - 1, date.Day);
            Dismiss();
            callBack?.Invoke(this, new DateSetEventArgs(date.Year, date.Month - 1, date.Day));
            return true;
        }

        public override string Describe() => base.Describe().Replace("dialog", "date picker") + " " + DatePicker.Describe();
    }

    public class TimePickerDialog : Dialog
    {
        public class TimeSetEventArgs : EventArgs
        {
            public TimeSetEventArgs(int hourOfDay, int minute)
            {
                HourOfDay = hourOfDay;
                Minute = minute;
            }

            public int HourOfDay { get; }
            public int Minute { get; }
        }

        readonly EventHandler<TimeSetEventArgs> callBack;
        int hour, minute;

        /// <summary>
        /// is24HourView is ignored in this stub, which always describes the time in 24-hour form;
        /// on Android it picks 12- or 24-hour display.
        /// </summary>
        public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView)
        {
            owner = context as Activity;
            this.callBack = callBack;
            hour = hourOfDay;
            this.minute = minute;
        }

        /// <summary>The user sets a time and confirms.</summary>
        public void PickTime(int hourOfDay, int minuteOfHour)
        {
            hour = hourOfDay;
            minute = minuteOfHour;
            Dismiss();
            callBack?.Invoke(this, new TimeSetEventArgs(hour, minute));
        }

        public override string Describe() => base.Describe().Replace("dialog", "time picker") + " " + hour.ToString("00") + ":" + minute.ToString("00");
    }

    public class Notification : Java.Lang.Object
    {
        public NotificationFlags Flags { get; set; }
        public NotificationDefaults Defaults { get; set; }
        public string ChannelId { get; internal set; }
        public string ContentTitle { get; internal set; }
        public string ContentText { get; internal set; }
        public string BigText { get; internal set; }
        public int ProgressMax { get; internal set; }
        public int Progress { get; internal set; }
        public bool ProgressIndeterminate { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }

        internal Notification Copy() => (Notification)MemberwiseClone();

        public override string ToString()
        {
            string text = "[" + ChannelId + "] " + ContentTitle + ": " + (BigText ?? ContentText);
            if (ProgressMax > 0 || ProgressIndeterminate)
                text += ProgressIndeterminate ? " (progress …)" : " (progress " + Progress + "/" + ProgressMax + ")";
            if (ContentIntent?.Intent.Component != null)
                text += " -> " + ContentIntent.Intent.Component.Name;
            return text;
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The importance is dropped in this stub, while Android's channel keeps it and uses it to
        /// decide how intrusive its notifications are.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    [Flags]
    public enum NotificationDefaults { Sound = 1, Vibrate = 2, Lights = 4, All = -1 }

    [Flags]
    public enum NotificationFlags { AutoCancel = 16 }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel) => Host.Channels[channel.Id] = channel;

        public void Notify(int id, Notification notification) => Host.Notify(id, notification);
    }

    [Flags]
    public enum PendingIntentFlags { OneShot = 0x40000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent, int requestCode, bool broadcast)
        {
            Intent = intent;
            RequestCode = requestCode;
            IsBroadcast = broadcast;
        }

        public Intent Intent { get; }
        public int RequestCode { get; }
        public bool IsBroadcast { get; }

        /// <summary>As on Android, two pending intents are the same when their kind, request code and target match; extras do not count.</summary>
        public bool SameAs(PendingIntent other) => other != null && other.IsBroadcast == IsBroadcast && other.RequestCode == RequestCode && other.Intent.Component == Intent.Component && other.Intent.Action == Intent.Action;

        /// <summary>The system keeps its own copy of the intent, as Android does.</summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent.Copy(), requestCode, false);

        /// <summary>
        /// Here, as in GetActivity, the flags and context are ignored, so UpdateCurrent,
        /// CancelCurrent and OneShot change nothing and every call returns a new object; on Android
        /// these flags decide whether an existing matching pending intent is updated, cancelled or
        /// usable only once.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent.Copy(), requestCode, true);
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract Android.OS.IBinder OnBind(Intent intent);

        public virtual void OnDestroy() { }

        public void StopSelf() => Host.StopService(this);
    }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }
}
