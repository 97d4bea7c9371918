// Stand-in for the Android system around the app: it loads the app's resources, keeps the activity
// stack and runs the lifecycle, starts and binds services, keeps notifications, alarms, dialogs and
// toasts, and plays connectivity and Firebase. The device (stubs/Device) and the tests drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Support.V4.App;
using Android.Views;

namespace Android.StandIn
{
    public static class Host
    {
        static readonly object gate = new object();
        static readonly List<Activity> stack = new List<Activity>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly List<(IServiceConnection Connection, Service Service)> bindings = new List<(IServiceConnection, Service)>();
        static int startId;

        public static Assembly App { get; private set; }
        public static string AppDirectory { get; private set; }
        public static string PackageName { get; private set; }
        public static ResourceTable Table { get; private set; }
        public static Android.Content.Res.Resources Resources { get; private set; }
        public static Android.Content.Res.AssetManager Assets { get; private set; }
        public static Context ApplicationContext { get; private set; }
        public static Looper Looper { get; private set; }

        /// <summary>The app's private data: the folder the process sees as Personal ($HOME).</summary>
        public static string DataDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public static Java.Util.Locale Locale { get; set; } = new Java.Util.Locale("it", "IT");

        public static Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 2.625f };

        /// <summary>Whether the device has a network connection.</summary>
        public static bool Online { get; set; } = true;

        public static string MessagingToken { get; private set; }

        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly List<string> Toasts = new List<string>();
        public static readonly SortedDictionary<int, Notification> Notifications = new SortedDictionary<int, Notification>();

        /// <summary>Every notification posted, in order, with its id.</summary>
        public static readonly List<(int Id, Notification Notification)> Posted = new List<(int, Notification)>();
        public static readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
        public static readonly List<(long At, PendingIntent Operation)> Alarms = new List<(long, PendingIntent)>();

        /// <summary>Intents that name no class of the app: they went to another app.</summary>
        public static readonly List<Intent> OtherApps = new List<Intent>();

        public static Android.Support.V7.Widget.PopupMenu Popup { get; private set; }

        /// <summary>Loads the app: its dll's folder holds Resources/, Assets/ and AndroidManifest.xml.</summary>
        public static void Start(Assembly app)
        {
            Looper?.Quit();
            App = app;
            AppDirectory = Path.GetDirectoryName(new Uri(app.CodeBase).LocalPath);
            Table = new ResourceTable(app, Path.Combine(AppDirectory, "Resources"));
            string manifest = Path.Combine(AppDirectory, "AndroidManifest.xml");
            PackageName = File.Exists(manifest) ? (string)XDocument.Load(manifest).Root.Attribute("package") : app.GetName().Name.ToLowerInvariant();
            Resources = new Android.Content.Res.Resources();
            Assets = new Android.Content.Res.AssetManager();
            ApplicationContext = new Application();
            lock (gate)
            {
                stack.Clear();
                services.Clear();
                bindings.Clear();
                Dialogs.Clear();
                Toasts.Clear();
                Notifications.Clear();
                Posted.Clear();
                Channels.Clear();
                Alarms.Clear();
                OtherApps.Clear();
                awaitingResult = null;
                Popup = null;
            }
            Online = true;
            // The app's culture follows the device's locale, as Xamarin.Android sets it.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(Locale.Language + "-" + Locale.Country);
            MessagingToken = NewToken();
            Looper = new Looper();
            idlePoolThreadsBusy = BusyPoolThreads();
        }

        /// <summary>Starts the activity marked MainLauncher, as the launcher does.</summary>
        public static void Launch()
        {
            Type launcher = App.GetTypes().First(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            StartActivity(new Intent(ApplicationContext, launcher), null, null, -1);
        }

        public static void Stop() => Looper?.Quit();

        public static IReadOnlyList<Activity> Activities
        {
            get { lock (gate) return stack.ToList(); }
        }

        public static Activity CurrentActivity
        {
            get { lock (gate) return stack.LastOrDefault(); }
        }

        public static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                // Each call builds a new manager, where Android hands out the same manager object
                // for a given context.
                case Context.ActivityService: return new ActivityManager();
                case Context.AlarmService: return new AlarmManager();
                case Context.ConnectivityService: return new Android.Net.ConnectivityManager();
                case Context.InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                case Context.NotificationService: return new NotificationManager();
                default: return null;
            }
        }

        // ---------- Drawables ----------

        public static Drawable LoadDrawable(int id)
        {
            var (type, name) = Table.NameOf(id);
            if (type == "color")
                return new ColorDrawable(new Android.Graphics.Color(Table.GetColor(id)));
            string file = Table.FileOf(type, name) ?? throw new Android.Content.Res.Resources.NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
            if (Path.GetExtension(file) == ".xml" && XDocument.Load(file).Root.Name.LocalName == "shape")
            {
                var shape = new GradientDrawable();
                string color = (string)XDocument.Load(file).Root.Element("solid")?.Attribute(ResourceTable.AndroidNs + "color");
                if (color != null)
                    shape.SetColor(color.StartsWith("@") ? Table.GetColor(Table.IdOfReference(color)) : ResourceTable.ParseColor(color));
                return shape;
            }
            // Anything but a <shape> XML, such as a PNG, gives a plain Drawable with no pixels,
            // where Android would return a BitmapDrawable.
            return new Drawable();
        }

        /// <summary>A drawable attribute: "@drawable/x", "@color/x", "#RRGGBB" or a framework one.</summary>
        public static Drawable LoadDrawable(string reference)
        {
            if (reference.StartsWith("#"))
                return new ColorDrawable(Android.Graphics.Color.ParseColor(reference));
            int id = Table.IdOfReference(reference);
            if (id != 0)
                return LoadDrawable(id);
            if (reference.StartsWith("@android:"))
                return new Drawable();
            throw new Android.Content.Res.Resources.NotFoundException("Resource " + reference);
        }

        // ---------- Activities ----------

        public static void StartActivity(Intent intent, Activity from, Fragment fromFragment, int requestCode)
        {
            // Any intent without a class is taken as handled by another app. Android throws
            // ActivityNotFoundException when no installed app matches.
            if (intent.Component == null)
            {
                lock (gate)
                {
                    OtherApps.Add(intent);
                    if (requestCode >= 0)
                        awaitingResult = (from, fromFragment, requestCode);
                }
                return;
            }
            if (!typeof(Activity).IsAssignableFrom(intent.Component))
                throw new ActivityNotFoundException(intent.ToString());
            Looper.Post(() => Launch(intent, from, fromFragment, requestCode));
        }

        static void Launch(Intent intent, Activity from, Fragment fromFragment, int requestCode)
        {
            if (intent.Flags.HasFlag(ActivityFlags.ClearTask) && intent.Flags.HasFlag(ActivityFlags.NewTask))
            {
                foreach (Activity old in Activities.AsEnumerable().Reverse())
                    Destroy(old);
            }
            else if (intent.Flags.HasFlag(ActivityFlags.ClearTop) && Activities.Any(a => a.GetType() == intent.Component))
            {
                // Launch modes are ignored here, so the matching activity is always destroyed and
                // recreated. On Android, a SingleTop activity would stay and receive the intent
                // through OnNewIntent.
                Activity target = Activities.Last(a => a.GetType() == intent.Component);
                foreach (Activity above in Activities.SkipWhile(a => a != target).Skip(1).Reverse())
                    Destroy(above);
                Destroy(target);
            }
            else
            {
                CurrentActivity?.PerformPause();
            }

            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            if (requestCode >= 0)
            {
                activity.resultTo = from;
                activity.resultToFragment = fromFragment;
                activity.requestCode = requestCode;
            }
            lock (gate) stack.Add(activity);
            activity.PerformCreate(null);
            if (activity.finishing)
                return;
            StartAndResume(activity);
            // The ones below are hidden now: they stop, and those marked NoHistory are gone.
            foreach (Activity below in Activities.Where(a => a != activity && a.started))
            {
                Stop(below);
                if (below.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    Destroy(below);
            }
        }

        static void StartAndResume(Activity activity)
        {
            if (!activity.started)
            {
                activity.PerformStart();
                (activity as FragmentActivity)?.SupportFragmentManager.DispatchStart();
            }
            activity.PerformResume();
            BuildOptionsMenu(activity);
        }

        static void Stop(Activity activity)
        {
            if (!activity.started)
                return;
            (activity as FragmentActivity)?.SupportFragmentManager.DispatchStop();
            activity.PerformStop();
        }

        static void Destroy(Activity activity)
        {
            activity.finishing = true;
            Stop(activity);
            lock (gate)
            {
                stack.Remove(activity);
                Dialogs.RemoveAll(dialog => dialog.owner == activity);
            }
            activity.PerformDestroy();
            // Its fragments are detached last: from then on their Activity is null.
            (activity as FragmentActivity)?.SupportFragmentManager.added.ForEach(fragment => fragment.activity = null);
        }

        /// <summary>Android finishes an activity after the current message: the result goes back (before the caller restarts, as up to Android 8.1), then the one below comes back.</summary>
        public static void Finish(Activity activity)
        {
            activity.finishing = true;
            Looper.Post(() =>
            {
                if (!Activities.Contains(activity))
                    return;
                bool wasTop = CurrentActivity == activity;
                activity.PerformPause();
                Destroy(activity);
                Activity top = CurrentActivity;
                if (activity.resultTo != null && Activities.Contains(activity.resultTo))
                {
                    if (activity.resultToFragment != null)
                        activity.resultToFragment.OnActivityResult(activity.requestCode, (int)activity.resultCode, activity.resultData);
                    else
                        activity.resultTo.PerformActivityResult(activity.requestCode, activity.resultCode, activity.resultData);
                }
                if (wasTop && top != null && !top.finishing)
                    StartAndResume(top);
            });
        }

        static (Activity Activity, Fragment Fragment, int RequestCode)? awaitingResult;

        /// <summary>The other app that was started for a result answers it (a picked file, say).</summary>
        public static void AnswerOtherApp(Result resultCode, Intent data)
        {
            (Activity Activity, Fragment Fragment, int RequestCode) to;
            lock (gate)
            {
                to = awaitingResult ?? throw new InvalidOperationException("No other app was asked for a result");
                awaitingResult = null;
            }
            Looper.Post(() =>
            {
                if (to.Fragment != null)
                    to.Fragment.OnActivityResult(to.RequestCode, (int)resultCode, data);
                else
                    to.Activity.PerformActivityResult(to.RequestCode, resultCode, data);
            });
        }

        /// <summary>The back key: closes a popup or a cancelable dialog, else goes to the activity.</summary>
        public static void Back()
        {
            if (Popup != null)
            {
                Popup = null;
                return;
            }
            Dialog dialog;
            lock (gate) dialog = Dialogs.LastOrDefault();
            if (dialog != null)
            {
                if (!(dialog is Android.Support.V7.App.AlertDialog alert) || alert.Cancelable)
                    dialog.Dismiss();
                return;
            }
            CurrentActivity?.OnBackPressed();
        }

        // ---------- Menus ----------

        public static void BuildOptionsMenu(Activity activity)
        {
            if (activity.finishing || !Activities.Contains(activity))
                return;
            var menu = new Android.Views.Menu();
            activity.OnCreateOptionsMenu(menu);
            if (activity is FragmentActivity fragmentActivity)
            {
                foreach (Fragment fragment in fragmentActivity.SupportFragmentManager.Shown.Where(f => f.HasOptionsMenu))
                    fragment.OnCreateOptionsMenu(menu, activity.MenuInflater);
            }
            activity.optionsMenu = menu;
        }

        /// <summary>An options-menu item (or the action bar's home button) is tapped.</summary>
        public static void SelectMenuItem(Activity activity, IMenuItem item)
        {
            if (item is Android.Views.MenuItem menuItem && menuItem.RunClickHook())
                return;
            if (activity.OnOptionsItemSelected(item))
                return;
            if (activity is FragmentActivity fragmentActivity)
            {
                foreach (Fragment fragment in fragmentActivity.SupportFragmentManager.Shown.Where(f => f.HasOptionsMenu))
                {
                    if (fragment.OnOptionsItemSelected(item))
                        return;
                }
            }
        }

        public static void ShowPopup(Android.Support.V7.Widget.PopupMenu popup) => Popup = popup;

        public static void DismissPopup(Android.Support.V7.Widget.PopupMenu popup)
        {
            if (Popup == popup)
                Popup = null;
        }

        // ---------- Dialogs, toasts, notifications ----------

        public static void ShowDialog(Dialog dialog)
        {
            lock (gate)
            {
                if (!Dialogs.Contains(dialog))
                    Dialogs.Add(dialog);
            }
        }

        public static void DismissDialog(Dialog dialog)
        {
            lock (gate) Dialogs.Remove(dialog);
        }

        public static void ShowToast(string text)
        {
            lock (gate) Toasts.Add(text);
        }

        public static void Notify(int id, Notification notification)
        {
            lock (gate)
            {
                Notifications[id] = notification;
                Posted.Add((id, notification));
            }
        }

        /// <summary>The user taps a notification: its content intent runs, and auto-cancel removes it.</summary>
        public static void OpenNotification(int id)
        {
            Notification notification;
            lock (gate)
            {
                if (!Notifications.TryGetValue(id, out notification))
                    throw new ArgumentException("No notification " + id);
                if (notification.Flags.HasFlag(NotificationFlags.AutoCancel))
                    Notifications.Remove(id);
            }
            if (notification.ContentIntent != null)
                Send(notification.ContentIntent);
        }

        static void Send(PendingIntent pending)
        {
            if (pending.IsBroadcast)
                Looper.Post(() => ((BroadcastReceiver)Activator.CreateInstance(pending.Intent.Component)).OnReceive(ApplicationContext, pending.Intent));
            else
                StartActivity(pending.Intent, null, null, -1);
        }

        // ---------- Alarms ----------

        public static void SetAlarm(long triggerAtMillis, PendingIntent operation)
        {
            lock (gate)
            {
                Alarms.RemoveAll(alarm => alarm.Operation.SameAs(operation));
                Alarms.Add((triggerAtMillis, operation));
            }
        }

        public static void CancelAlarm(PendingIntent operation)
        {
            lock (gate) Alarms.RemoveAll(alarm => alarm.Operation.SameAs(operation));
        }

        /// <summary>The alarm's time comes: its pending intent is sent and the alarm is gone.</summary>
        public static void FireAlarm(int index)
        {
            PendingIntent operation;
            lock (gate)
            {
                operation = Alarms[index].Operation;
                Alarms.RemoveAt(index);
            }
            Send(operation);
        }

        // ---------- Services ----------

        public static IReadOnlyList<Service> RunningServices
        {
            get { lock (gate) return services.Values.ToList(); }
        }

        static Service EnsureService(Type type)
        {
            lock (gate)
            {
                if (services.TryGetValue(type, out Service running))
                    return running;
            }
            var service = (Service)Activator.CreateInstance(type);
            lock (gate) services[type] = service;
            service.OnCreate();
            return service;
        }

        public static ComponentName StartService(Intent intent)
        {
            // startId counts across all services and is never reset, not even by Start. Android
            // numbers start requests per service, from 1.
            Looper.Post(() => EnsureService(intent.Component).OnStartCommand(intent, 0, Interlocked.Increment(ref startId)));
            return new ComponentName(PackageName, intent.Component.FullName);
        }

        public static bool BindService(Intent intent, IServiceConnection connection)
        {
            Looper.Post(() =>
            {
                Service service = EnsureService(intent.Component);
                // OnBind runs for every binding. Android calls OnBind once per distinct intent and
                // hands later clients the cached binder.
                Android.OS.IBinder binder = service.OnBind(intent);
                lock (gate) bindings.Add((connection, service));
                connection.OnServiceConnected(new ComponentName(PackageName, intent.Component.FullName), binder);
            });
            return true;
        }

        public static void UnbindService(IServiceConnection connection)
        {
            // Unbinding only forgets the connection. OnUnbind is never called and the service is
            // never destroyed, where Android does both once the last client leaves a service that
            // was not started.
            lock (gate) bindings.RemoveAll(binding => binding.Connection == connection);
        }

        public static bool StopService(Intent intent)
        {
            Service running;
            lock (gate) services.TryGetValue(intent.Component, out running);
            if (running != null)
                StopService(running);
            return running != null;
        }

        public static void StopService(Service service)
        {
            // The service is destroyed even while clients are still bound. Android keeps a service
            // alive while AutoCreate bindings remain.
            Looper.Post(() =>
            {
                lock (gate)
                {
                    if (!services.TryGetValue(service.GetType(), out Service running) || running != service)
                        return;
                    services.Remove(service.GetType());
                }
                service.OnDestroy();
            });
        }

        // ---------- Firebase ----------

        static string NewToken() => Guid.NewGuid().ToString("N");

        static IEnumerable<Type> ServicesFor(string action) => App.GetTypes().Where(type =>
            typeof(Service).IsAssignableFrom(type) && type.GetCustomAttributes<IntentFilterAttribute>().Any(filter => filter.Actions.Contains(action)));

        /// <summary>Firebase issues a new messaging token: the app's instance-id services hear of it.</summary>
        public static void RefreshMessagingToken()
        {
            MessagingToken = NewToken();
            // Each event gets a fresh instance whose OnCreate is never called, unlike Android,
            // which creates a service and runs OnCreate before delivering the event.
            foreach (Type type in ServicesFor("com.google.firebase.INSTANCE_ID_EVENT"))
                ((Firebase.Iid.FirebaseInstanceIdService)Activator.CreateInstance(type)).OnTokenRefresh();
        }

        /// <summary>A push message arrives: the app's messaging services receive it (on Firebase's worker thread).</summary>
        public static void DeliverPush(Firebase.Messaging.RemoteMessage message)
        {
            // As with token refresh, a new instance per message receives it without OnCreate. The
            // call happens on the caller's thread, not a worker thread started here.
            foreach (Type type in ServicesFor("com.google.firebase.MESSAGING_EVENT"))
                ((Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(type)).OnMessageReceived(message);
        }

        // ---------- Waiting ----------

        // Pool threads the process already kept busy before the app started (a test runner's own).
        static int idlePoolThreadsBusy;

        static int BusyPoolThreads()
        {
            ThreadPool.GetAvailableThreads(out int workers, out _);
            ThreadPool.GetMaxThreads(out int maxWorkers, out _);
            return maxWorkers - workers;
        }

        /// <summary>Waits until the UI thread and the app's pool threads have been quiet for a while.</summary>
        public static bool Settle(int quietMillis = 300, int timeoutMillis = 20000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            long quietSince = -1;
            while (watch.ElapsedMilliseconds < timeoutMillis)
            {
                // Work left over from before the start may have been counted as idle: it is not, once it ends.
                int busy = BusyPoolThreads();
                idlePoolThreadsBusy = Math.Min(idlePoolThreadsBusy, busy);
                bool quiet = Looper.WaitIdle(0) && busy <= idlePoolThreadsBusy;
                if (!quiet)
                    quietSince = -1;
                else if (quietSince < 0)
                    quietSince = watch.ElapsedMilliseconds;
                else if (watch.ElapsedMilliseconds - quietSince >= quietMillis)
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base("No Activity found to handle " + message) { }
    }
}
