/*
 * Builds the settings tab: a list of actions for syncing, support, web pages, mail and picking a
 * secondary colour, plus a logout button and a version label. Taps on list rows are dispatched by
 * row position, so the order of entries built in OnCreate must match the cases handled in
 * OnCreateView. Network work (table sync and logout) runs on thread-pool threads through the
 * shared RestClient, and results go back to the UI thread through ShowError, RunOnUiThread or the
 * login redirect. A table sync writes each server table into the local database in a fixed order
 * and then schedules two reminder alarms. The nested adapter and view holder render the rows;
 * DisableViewTouch is a standalone touch listener that either swallows or passes on touches.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Newtonsoft.Json;
using Android.App;
using Android.Widget;
using Android.Content;
using Android.Support.V7.App;
using Android.Graphics;
using Android.Support.V4.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Text;
using Android.Views;
using RestSharp;
using ProjectHours.Shared;
using Android.Net;
using Fragment = Android.Support.V4.App.Fragment;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Uri = Android.Net.Uri;

namespace ProjectHours.Droid
{
    public class SettingsActivity : Fragment
    {
        /// <summary>
        /// Built once in OnCreate and shared by the table sync and the logout request, both sent
        /// against the Global.ClientApi base address.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Holds the handle returned by the most recent table sync request.
        /// </summary>
        private RestRequestAsyncHandle rrah;
        private ListView tableSettings;
        /// <summary>
        /// Worker record read from the local database each time the view is created.
        /// </summary>
        private Worker w;

        /// <summary>
        /// Row models for the list; their index is the position that the ItemClick switch branches
        /// on, so adding, removing or reordering entries here also means changing that switch.
        /// </summary>
        List<Setting> tableItems = new List<Setting>();

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The client must exist before any row is tapped, because the sync and logout handlers
            // use it without checking for null.
            _client = new RestClient(Global.ClientApi);

            // Entries are added in the exact order of the switch cases: 0 local DB sync, 1
            // registration sync, 2 support page, 3 support mail, 4 terms, 5 privacy, 6 secondary
            // colour.
            tableItems.Add(new Setting { Icon = "Sync", Title = Resources.GetText(Resource.String.lblSynchronizeLocalDb) });
            tableItems.Add(new Setting { Icon = "Sync", Title = Resources.GetText(Resource.String.lblSynchronizeRegistrations) });
            tableItems.Add(new Setting { Icon = "Help", Title = Resources.GetText(Resource.String.lblSupport) });
            tableItems.Add(new Setting { Icon = "Email", Title = Resources.GetText(Resource.String.lblMail) });
            tableItems.Add(new Setting { Icon = "Terms", Title = Resources.GetText(Resource.String.lblTermsOfUse) });
            tableItems.Add(new Setting { Icon = "Privacy", Title = Resources.GetText(Resource.String.lblPrivacyPolicy) });
            // Icon names are later lowercased and looked up as drawable resources, so
            // "Tab_Settings_On" resolves to the drawable named "tab_settings_on".
            tableItems.Add(new Setting { Icon = "Tab_Settings_On", Title = "Imposta colore secondario" });
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Inflated without attaching to the container, because the fragment manager attaches
            // the returned view itself.
            View view = inflater.Inflate(Resource.Layout.activity_tab_settings, container, false);

            w = Database.GetWorker();

            tableSettings = view.FindViewById<ListView>(Resource.Id.tableSettings);

            tableSettings.ItemClick += (sender, e) =>
            {
                // The position indexes tableItems directly, which stays in range because the
                // adapter reports tableItems.Count rows.
                var itemClicked = tableItems[e.Position];
                switch (e.Position)
                {
                    case 0:
                        SynchronizeLocalDB();
                        break;
                    case 1:
                        SynchronizeRegistrations();
                        break;
                    case 2:
                        // Web rows open WebActivity with the row title and a page address as
                        // extras, then replace the default transition with a fade-in over a
                        // standing animation.
                        var nav = new Intent(Activity, typeof(WebActivity));
                        nav.PutExtra("Title", itemClicked.Title);
                        nav.PutExtra("Url", "https://www.software-house.example/");
                        StartActivity(nav);
                        Activity.OverridePendingTransition(Resource.Animation.fade_in, Resource.Animation.stand);
                        break;
                    case 3:
                        // The mailto data plus the rfc822 type narrow the chooser to mail apps;
                        // the recipient and a localized subject are prefilled.
                        var email = new Intent(Intent.ActionSend);
                        email.SetData(Uri.Parse("mailto:"));
                        email.PutExtra(Intent.ExtraEmail, new[] { "assistenza@software-house.example" });
                        email.PutExtra(Intent.ExtraSubject, Resources.GetText(Resource.String.lblSupportEmailSubject));
                        email.SetType("message/rfc822");
                        Activity.StartActivity(Intent.CreateChooser(email, "Mail via"));
                        break;
                    case 4:
                        var navTerms = new Intent(Activity, typeof(WebActivity));
                        navTerms.PutExtra("Title", itemClicked.Title);
                        navTerms.PutExtra("Url", "https://www.software-house.example/");
                        StartActivity(navTerms);
                        Activity.OverridePendingTransition(Resource.Animation.fade_in, Resource.Animation.stand);
                        break;
                    case 5:
                        var navPrivacy = new Intent(Activity, typeof(WebActivity));
                        navPrivacy.PutExtra("Title", itemClicked.Title);
                        navPrivacy.PutExtra("Url", "https://www.software-house.example/");
                        StartActivity(navPrivacy);
                        Activity.OverridePendingTransition(Resource.Animation.fade_in, Resource.Animation.stand);
                        break;
                    case 6:
                        // The input is wrapped in a FrameLayout so the 20 dp side margins take
                        // effect; margins set on a view passed straight to SetView would have no
                        // parent layout to honour them.
                        var input = new EditText(Activity);
                        input.InputType = InputTypes.ClassText;
                        input.SetTextColor(Color.Black);
                        input.Background = ContextCompat.GetDrawable(Activity, Resource.Drawable.border_editext);
                        FrameLayout.LayoutParams lp = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                        lp.SetMargins(Helper.DpToPixel(20), Helper.DpToPixel(0), Helper.DpToPixel(20), Helper.DpToPixel(0));
                        input.LayoutParameters = lp;
                        FrameLayout frameLayout = new FrameLayout(Activity);
                        frameLayout.AddView(input);

                        AlertDialog.Builder builder = new AlertDialog.Builder(Activity)
                        .SetTitle("Imposta colore secondario")
                        .SetMessage("Inserire di seguito il colore nel formato esadecimale (colore attuale: " + Colors.MinorColor + ")")
                        .SetView(frameLayout)
                        .SetCancelable(false)
                        .SetNegativeButton("Annulla", (fm, n) =>
                        {
                            // intentionally left empty
                        })
                        .SetPositiveButton("Imposta", (fm, n) =>
                        {
                            // Only "#" and exactly six hex digits, such as "#A1B2C3", are
                            // stored. Any other input shows an error instead.
                            if (Regex.IsMatch(input.Text.Trim(), "^#([A-Fa-f0-9]{6})$"))
                                Colors.MinorColor = input.Text.Trim();
                            else
                                ShowError(null, "Valore inserito non valido.");
                        });
                        AlertDialog alertx = builder.Create();
                        // Asks for the soft keyboard to be visible as soon as the dialog shows, so
                        // the user can type the colour at once.
                        alertx.Window.SetSoftInputMode(SoftInput.StateVisible);
                        alertx.Show();
                        break;
                }
            };

            // The adapter and the click handler share the same list, so both read the same
            // positions.
            tableSettings.Adapter = new SettingsAdapter(Activity, tableItems);

            view.FindViewById<LinearLayout>(Resource.Id.lytLogout).Click += (sender, e) =>
            {
                // The request body is captured before the local logout runs, so it carries the
                // worker number and push token as they were before LogoutUser.
                var auth = new AuthenticationRequest() { WorkerNumber = Global.CurrentUser, Token = Keys.TokenFCM };

                // Local session data and scheduled alarms are cleared first, so the user ends up
                // logged out on the device whether or not the server call succeeds.
                var result = Database.LogoutUser();
                AlarmRemover.OnRemove(Activity);
                if (Global.NetworkAvailable(Activity))
                {
                    // With a connection, the logout call is sent from a pool thread; ExecuteAsync
                    // only starts the request, so the redirect below follows without waiting for
                    // the server's answer.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        var request = new RestRequest("api/app/logout/", Method.POST)
                        {
                            RequestFormat = DataFormat.Json
                        };

                        var json = JsonConvert.SerializeObject(auth);

                        request.AddParameter("application/json", json, ParameterType.RequestBody);

                        try
                        {
                            _client.ExecuteAsync(request, response =>
                            {
                                // An HTTP 200 can still carry a failure in its body, so the Status
                                // field is compared case-insensitively with "OK" and anything else
                                // is logged.
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    var r = JsonConvert.DeserializeObject<ApiResponse>(response.Content);

                                    if (r.Status.ToUpper() != "OK")
                                        Console.WriteLine("*** ERROR SETTINGS API POST LOGOUT: " + r.Status + " - " + r.Message);
                                }
                                else
                                {
                                    // A status code of 0 means no HTTP response arrived at all, so
                                    // the transport status and error message are logged instead of
                                    // a body.
                                    if (response.StatusCode == 0)
                                        Console.WriteLine("*** ERROR SETTINGS API POST LOGOUT: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                                    else
                                        Console.WriteLine("*** ERROR SETTINGS API POST LOGOUT: " + response.StatusCode.ToString() + " - " + response.Content);
                                }
                            });
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine("*** ERROR SETTINGS API POST LOGOUT TRY/CATCH: " + exception.Message);
                        }

                        // Activity calls must run on the UI thread; the clear-task flags empty the
                        // back stack so Back cannot return to the logged-in screens.
                        Activity.RunOnUiThread(() =>
                        {
                            var intent = new Intent(Activity, typeof(LoginActivity));
                            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.ClearTask | ActivityFlags.NewTask);
                            StartActivity(intent);
                            Activity.Finish();
                            Activity.OverridePendingTransition(Resource.Drawable.push_right_in, Resource.Drawable.push_right_out);
                        });
                    });
                }
                else
                {
                    // Without a connection no server call is made and the redirect happens
                    // straight away on the UI thread.
                    var intent = new Intent(Activity, typeof(LoginActivity));
                    intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.ClearTask | ActivityFlags.NewTask);
                    StartActivity(intent);
                    Activity.Finish();
                    Activity.OverridePendingTransition(Resource.Drawable.push_right_in, Resource.Drawable.push_right_out);
                }
            };

            // The version string resource is formatted with the app version and build number as
            // its two arguments.
            view.FindViewById<TextView>(Resource.Id.lblVersion).Text = Resources.GetString(Resource.String.lblVersion, Global.AppVersion, Global.AppBuild);
            view.FindViewById<TextView>(Resource.Id.lblVersion).Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Italic.ttf");

            return view;
        }

        public override void OnStart()
        {
            base.OnStart();

            // The Handler binds to the calling thread's looper, which is the UI thread in OnStart,
            // so the resize runs there.
            Handler h = new Handler();
            Action myAction = () =>
            {
                Global.SetListViewHeightBasedOnChildren(tableSettings, false);
            };
            // The 500 ms delay lets the list lay out its rows first; the helper then sets the
            // ListView's height from its children.
            h.PostDelayed(myAction, 500);
        }

        /// <summary>
        /// Downloads all app tables from the server and saves them locally, with a blocking
        /// progress dialog that is closed on every path that reaches ShowError or the success
        /// message.
        /// </summary>
        private void SynchronizeLocalDB()
        {
            // The connection and local user are checked before the progress dialog exists, so
            // these errors pass null and no dialog needs dismissing.
            if (!Global.NetworkAvailable(Activity))
            {
                ShowError(null, Resources.GetText(Resource.String.lblNotConnected));
                return;
            }

            // The stored user supplies the worker number and token that authenticate the request.
            User user = Database.GetUser();
            if (user == null)
            {
                ShowError(null, Resources.GetText(Resource.String.lblDbLocalError));
                return;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(Activity)
                .SetMessage(Resources.GetText(Resource.String.lblSynchronizationInProgress))
                .SetCancelable(false);
            // The dialog is not cancelable, so the user waits until the callback or an exception
            // handler dismisses it through ShowError or the success branch.
            AlertDialog alert = builder.Create();
            alert.Show();

            ThreadPool.QueueUserWorkItem(o =>
            {
                var request = new RestRequest("api/app/app_tables/", Method.POST)
                {
                    RequestFormat = DataFormat.Json
                };
                var auth = new AuthenticationRequest() { WorkerNumber = user.WorkerNumber, Token = user.Token };

                var json = JsonConvert.SerializeObject(auth);

                request.AddParameter("application/json", json, ParameterType.RequestBody);
                // Allows the server 30000 ms (30 s) to return the full set of tables before the
                // request times out.
                request.Timeout = 30000;

                // Catches exceptions raised while building or dispatching the request; the
                // response callback runs later and reports its own outcomes through ShowError.
                try
                {
                    rrah = _client.ExecuteAsync(request, response =>
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var db = JsonConvert.DeserializeObject<SyncDatabaseApp>(response.Content);
                            // The status is uppercased, so "ok", "Ok" and "OK" all take the
                            // success branch.
                            switch (db.Auth.Status.ToUpper())
                            {
                                case "OK":
                                    // Options is checked before anything is written, so a response
                                    // without it leaves the local tables untouched.
                                    if (db.Options == null)
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncOptionError));
                                        return;
                                    }

                                    // Tables are saved one after another and each save must return
                                    // code "1"; the first failure shows an error and stops, so
                                    // tables saved before it keep their new content while later
                                    // ones keep their old content.
                                    var result = Database.SaveSites(db.ConstructionSites);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveCosts(db.Costs);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveWorkersCosts(db.WorkersCosts);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveTools(db.Tools);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveKindOfWorks(db.KindOfWorks);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveWorkers(db.Workers);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveWorkersPlanning(db.WorkersPlanning);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveToolsPlanning(db.ToolsPlanning);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }
                                    result = Database.SaveOptions(db.Options);
                                    if (result.Code != "1")
                                    {
                                        ShowError(alert, Resources.GetText(Resource.String.lblSyncLocalDBError));
                                        return;
                                    }

                                    // Once every table is saved, the last sync date is recorded
                                    // and two reminders are scheduled relative to the current
                                    // time.
                                    result = Database.UpdateLastSyncDate();
                                    var myIntent = new Intent(Activity, typeof(AlarmReceiver));
                                    myIntent.PutExtra("title", Resources.GetText(Resource.String.lblReminderTitle));
                                    // The plural form and the day count both come from
                                    // Config.FirstSyncReminder, with today's short date as the
                                    // other format argument.
                                    myIntent.PutExtra("message", Resources.GetQuantityString(Resource.Plurals.lblReminderMessage, Config.FirstSyncReminder, DateTime.Now.ToString("d"), Config.FirstSyncReminder));
                                    var alarmManager = (AlarmManager)Activity.GetSystemService(Context.AlarmService);
                                    // Request code 1 identifies the first reminder; with
                                    // UpdateCurrent, a later sync reuses this PendingIntent with
                                    // fresh extras, and setting an alarm for an equal
                                    // PendingIntent replaces the earlier alarm.
                                    var pendingIntent = PendingIntent.GetBroadcast(Activity, 1, myIntent, PendingIntentFlags.UpdateCurrent);
                                    // The first reminder falls FirstSyncReminder days before the
                                    // MaxSyncDelay deadline: for example, with MaxSyncDelay 7 and
                                    // FirstSyncReminder 2 it is set 5 days from now.
                                    var df = DateTime.Now.ToLocalTime().AddDays(Config.MaxSyncDelay - Config.FirstSyncReminder);
                                    var calendar = Java.Util.Calendar.Instance;
                                    calendar.TimeInMillis = Java.Lang.JavaSystem.CurrentTimeMillis();
                                    // Java Calendar months start at 0, so the .NET month (1 to 12)
                                    // is lowered by one; for example December (12) becomes 11.
                                    calendar.Set(df.Year, df.Month - 1, df.Day);
                                    // The time is forced to 09:00, while seconds and milliseconds
                                    // stay those of the current moment.
                                    calendar.Set(Java.Util.CalendarField.HourOfDay, 9);
                                    calendar.Set(Java.Util.CalendarField.Minute, 00);

                                    // RtcWakeup fires at that wall-clock time and wakes the device
                                    // if it is asleep.
                                    alarmManager.Set(AlarmType.RtcWakeup, calendar.TimeInMillis, pendingIntent);

                                    // The same Intent is reused with its message swapped, while
                                    // request code 2 keeps this second reminder separate from the
                                    // first one.
                                    myIntent.RemoveExtra("message");
                                    myIntent.PutExtra("message", Resources.GetQuantityString(Resource.Plurals.lblReminderMessage, Config.SecondSyncReminder, DateTime.Now.ToString("d"), Config.SecondSyncReminder));
                                    pendingIntent = PendingIntent.GetBroadcast(Activity, 2, myIntent, PendingIntentFlags.UpdateCurrent);
                                    // The second reminder falls SecondSyncReminder days before the
                                    // deadline; for example, with MaxSyncDelay 7 and
                                    // SecondSyncReminder 1 it is set 6 days from now.
                                    df = DateTime.Now.ToLocalTime().AddDays(Config.MaxSyncDelay - Config.SecondSyncReminder);
                                    calendar = Java.Util.Calendar.Instance;
                                    calendar.TimeInMillis = Java.Lang.JavaSystem.CurrentTimeMillis();
                                    calendar.Set(df.Year, df.Month - 1, df.Day);
                                    calendar.Set(Java.Util.CalendarField.HourOfDay, 9);
                                    calendar.Set(Java.Util.CalendarField.Minute, 00);

                                    alarmManager.Set(AlarmType.RtcWakeup, calendar.TimeInMillis, pendingIntent);

                                    // The success message is built on the UI thread after the
                                    // progress dialog is dismissed.
                                    Activity.RunOnUiThread(() =>
                                    {
                                        alert.Dismiss();
                                        Alert.PresentOKAlert(Resources.GetText(Resource.String.lblDbLocalUpdatedTitle), Resources.GetText(Resource.String.lblDbLocalUpdatedText), Activity);
                                    });
                                    return;
                                case "KO":
                                    // On "KO" the server's own message is shown as the error text.
                                    ShowError(alert, db.Auth.Message);
                                    return;
                                // An invalid token or user makes the local session unusable, so
                                // the dialog offers only OK, which wipes local data and sends the
                                // user to login.
                                case "INVALID_TOKEN":
                                case "INVALID_USER":
                                    Activity.RunOnUiThread(() =>
                                    {
                                        AlertDialog.Builder errorBuilder = new AlertDialog.Builder(Activity)
                                        .SetTitle(Resources.GetText(Resource.String.lblErrorAlert))
                                        .SetMessage(db.Auth.Message)
                                        .SetCancelable(false)
                                        .SetPositiveButton("OK", (e, n) =>
                                        {
                                            // Data is destroyed before logout and alarm removal,
                                            // and only then is the login screen opened with a
                                            // cleared back stack.
                                            var r = Database.DestroyData();

                                            r = Database.LogoutUser();

                                            AlarmRemover.OnRemove(Activity);

                                            var intent = new Intent(Activity, typeof(LoginActivity));
                                            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.ClearTask | ActivityFlags.NewTask);
                                            StartActivity(intent);
                                            Activity.Finish();
                                            Activity.OverridePendingTransition(Resource.Drawable.push_right_in, Resource.Drawable.push_right_out);
                                        });
                                        errorBuilder.Show();
                                    });
                                    return;
                            }
                        }
                        else
                        {
                            // Status 0 means no HTTP response, so the transport status and error
                            // message are shown instead of an HTTP code and body.
                            if (response.StatusCode == 0)
                            {
                                ShowError(alert, Resources.GetText(Resource.String.lblNetworkCommunicationError) + "\n" + Resources.GetString(Resource.String.lblNetworkCommunicationException, response.ResponseStatus.ToString(), response.ErrorMessage));
                                Console.WriteLine("*** ERROR SETTINGS API GET APP TABLES: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                            }
                            else
                            {
                                // For any other non-200 code the numeric status and the raw
                                // response body go into the message and the log.
                                ShowError(alert, Resources.GetText(Resource.String.lblNetworkCommunicationError) + "\n" + Resources.GetString(Resource.String.lblNetworkCommunicationException, response.StatusCode.ToString(), response.Content));
                                Console.WriteLine("*** ERROR SETTINGS API GET APP TABLES: " + response.StatusCode.ToString() + " - " + response.Content);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    ShowError(alert, Resources.GetText(Resource.String.lblExceptionError) + "\n" + Resources.GetString(Resource.String.lblException, e.Message));
                    Console.WriteLine("*** ERROR SETTINGS API GET APP TABLES TRY/CATCH: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Sends pending registrations by starting the background sync service, after checking that
        /// the service is not already running and that there is something to send.
        /// </summary>
        private void SynchronizeRegistrations()
        {
            // If the service is already running, the dialog offers only to leave it running or
            // stop it; a new run is not started from this path.
            if (IsServiceRunning(typeof(SynchronizeService).Name))
            {
                AlertDialog.Builder runningBuilder = new AlertDialog.Builder(Activity)
                .SetTitle(Resources.GetText(Resource.String.lblAlert))
                .SetMessage(Resources.GetText(Resource.String.lblSynchronizationInProgressLoop))
                .SetCancelable(false)
                .SetNegativeButton(Resources.GetText(Resource.String.lblUndo), (e, n) =>
                {
                });
                runningBuilder.SetPositiveButton(Resources.GetText(Resource.String.lblStop), (e, n) =>
                {
                    App.StopSynchronizeService();
                });
                runningBuilder.Show();
                return;
            }

            // A null count means the local database could not be read; it is told apart from zero,
            // which means nothing is waiting to be sent.
            var registrations = Database.GetRegistrationsCount(-1);
            if (!registrations.HasValue)
            {
                ShowError(null, Resources.GetText(Resource.String.lblDbLocalError));
                return;
            }
            if (registrations == 0)
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.lblAlert), Resources.GetText(Resource.String.lblNoRegistrationSend), Activity);
                return;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(Activity)
            .SetTitle(Resources.GetText(Resource.String.lblErrorAlert))
            .SetMessage(Resources.GetText(Resource.String.lblSynchronizeRegistrationsMessage))
            .SetCancelable(false)
            .SetNegativeButton(Resources.GetText(Resource.String.lblUndo), (e, n) =>
            {
            });
            // Connectivity is checked when the user confirms, not when the dialog opens, so it
            // reflects the state at the moment the service would start.
            builder.SetPositiveButton(Resources.GetText(Resource.String.lblSend), (e, n) =>
            {
                if (!Global.NetworkAvailable(Activity))
                {
                    ShowError(null, Resources.GetText(Resource.String.lblNotConnected));
                    return;
                }

                App.StartSynchronizeService();
            });
            builder.Show();
        }

        /// <summary>
        /// Scans the running services for one in this app's package whose class name contains the
        /// given text.
        /// </summary>
        private bool IsServiceRunning(string service)
        {
            var manager = (ActivityManager)Activity.GetSystemService(Context.ActivityService);
            // Int32.MaxValue removes the limit on how many running services are returned.
            List<ActivityManager.RunningServiceInfo> services = manager.GetRunningServices(Int32.MaxValue).ToList();

            foreach (ActivityManager.RunningServiceInfo runningServiceInfo in services)
            {
                // Contains is a substring test, so the simple type name matches a fully qualified
                // class name such as one ending in ".SynchronizeService".
                if (runningServiceInfo.Service.PackageName == Global.AppPackage && runningServiceInfo.Service.ClassName.Contains(service))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Callable from any thread: it moves to the UI thread, dismisses the given progress dialog
        /// when one is passed, then shows the message under the error title.
        /// </summary>
        private void ShowError(AlertDialog alert, string message)
        {
            Activity.RunOnUiThread(() =>
            {
                if (alert != null)
                    alert.Dismiss();
                Alert.PresentOKAlert(Resources.GetText(Resource.String.lblErrorAlert), message, Activity);
            });
        }

        /// <summary>
        /// Click listener for a support choice list that fills in a support mail with a subject
        /// picked from the chosen item.
        /// </summary>
        private class BottomSheetListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            private SettingsActivity context;
            public BottomSheetListener(SettingsActivity context)
            {
                this.context = context;
            }

            public void OnClick(IDialogInterface dialog, int which)
            {
                try
                {
                    Intent email = new Intent(Intent.ActionSend);
                    email.SetData(Uri.Parse("mailto:"));
                    email.PutExtra(Intent.ExtraEmail, new[] { "assistenza@software-house.example" });
                    // The subject depends on which item was picked; a value matching neither id
                    // leaves the mail without a subject.
                    if (which == Resource.Id.lblSupportItem1)
                        email.PutExtra(Intent.ExtraSubject, context.Resources.GetText(Resource.String.lblSupportEmailSubject));
                    if (which == Resource.Id.lblSupportItem2)
                        email.PutExtra(Intent.ExtraSubject, context.Resources.GetText(Resource.String.lblSupportWarningEmailSubject));
                    email.SetType("message/rfc822");
                    context.StartActivity(Intent.CreateChooser(email, "Mail via"));
                }
                catch
                {
                    Alert.PresentOKAlert(context.Resources.GetText(Resource.String.lblErrorAlert), context.Resources.GetText(Resource.String.lblNoMail), context.Activity);
                }
            }
        }

        /// <summary>
        /// Adapter over the shared settings list that renders each row's title, icon and a divider.
        /// </summary>
        private class SettingsAdapter : BaseAdapter<Setting>
        {
            /// <summary>
            /// The activity supplies the layout inflater and resources for the rows.
            /// </summary>
            private Activity context;
            private List<Setting> items;

            public SettingsAdapter(Activity context, List<Setting> items)
            {
                this.context = context;
                this.items = items;
            }

            public override long GetItemId(int position)
            {
                // Positions serve as row ids, since entries carry no id of their own.
                return position;
            }

            public override Setting this[int position]
            {
                get
                {
                    return items[position];
                }
            }

            public override int Count
            {
                get
                {
                    return items.Count;
                }
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // A recycled view is reused only when its Tag holds a view holder; otherwise a new
                // row is inflated and its subviews are looked up once and cached in the tag.
                MyViewHolder viewHolder = null;
                var view = convertView;
                if (view != null)
                    viewHolder = view.Tag as MyViewHolder;

                if (viewHolder == null)
                {
                    viewHolder = new MyViewHolder();
                    view = context.LayoutInflater.Inflate(Resource.Layout.settings_list_item, null);
                    viewHolder.Title = view.FindViewById<TextView>(Resource.Id.lblTitle);
                    viewHolder.Icon = view.FindViewById<ImageView>(Resource.Id.imgIcon);
                    viewHolder.Divider = view.FindViewById<LinearLayout>(Resource.Id.lytDivider);
                    view.Tag = viewHolder;
                }

                viewHolder.Title.Text = items[position].Title;
                // The icon name is lowercased and looked up as a drawable in this app's package.
                viewHolder.Icon.SetImageResource(context.Resources.GetIdentifier(items[position].Icon.ToLower(), "drawable", Global.AppPackage));

                // The divider is hidden only on the last row: with seven entries, position 6 hides
                // it and positions 0 to 5 show it; the else branch matters because recycled rows
                // may carry a hidden divider.
                if ((position + 1) == items.Count)
                    viewHolder.Divider.Visibility = ViewStates.Gone;
                else
                    viewHolder.Divider.Visibility = ViewStates.Visible;

                return view;
            }
        }

        /// <summary>
        /// Caches a row's subviews; it derives from Java.Lang.Object so it can be stored in a
        /// view's Tag.
        /// </summary>
        private class MyViewHolder : Java.Lang.Object
        {
            public TextView Title { get; set; }
            public ImageView Icon { get; set; }
            public LinearLayout Divider { get; set; }
        }
    }

    /// <summary>
    /// Touch listener whose return value tells Android whether the touch was consumed: true
    /// swallows the event so the view never handles it, false lets the view process it normally.
    /// </summary>
    public class DisableViewTouch : Java.Lang.Object, View.IOnTouchListener
    {
        /// <summary>
        /// Fixed at construction; a different behaviour needs a new listener instance.
        /// </summary>
        bool disable;
        public DisableViewTouch(bool disable)
        {
            this.disable = disable;
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            return disable;
        }
    }
}
