/*
 * Shows the registrations stored in the local database on a list screen, grouped either by date
 * and working phase or by date and worker or tool, and offers sync and logout. Two adapters read
 * from two lists that this fragment owns and refills in place, and a popup menu swaps which
 * adapter the list shows. OnStart runs the sync-age check and then the reload, and both do nothing
 * unless loadData is set. A full sync posts the stored user's number and token from a thread-pool
 * thread and saves each returned table in a fixed order, stopping at the first failure. After that
 * it records the sync date, schedules two reminder alarms and refreshes options and tabs on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using ProjectHours.Shared;
using RestSharp;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Result = ProjectHours.Shared.Result;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Although the name ends in Activity, this is a support Fragment. After a successful sync it
    /// casts its host to TabBarActivity to add or remove a tab, and it anchors its popup to the
    /// host's toolbar with id tabbar.
    /// </summary>
    public class ManagerRegistrationsActivity : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Created once in OnCreate from Global.ClientApi. The sync and logout requests add only
        /// relative paths ("api/app/...") to it, so it must exist before either of them runs.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Holds the handle returned by ExecuteAsync for the most recent sync request. Each new
        /// sync overwrites it.
        /// </summary>
        private RestRequestAsyncHandle rrah;
        private LinearLayout viewNoResult;
        private ListView tableRegistrations;
        /// <summary>
        /// Pulling down sets loadData and calls LoadScreen. LoadScreen sets Refreshing back to
        /// false at its end, so the spinner stops even when the reload finds nothing.
        /// </summary>
        private SwipeRefreshLayout refresher;
        /// <summary>
        /// Built in OnCreateView and shown from the filter item in the options menu. Its click
        /// handler switches groupBySite and the list's adapter together.
        /// </summary>
        private Android.Support.V7.Widget.PopupMenu popMenu;

        /// <summary>
        /// adapter1 is given this exact List instance. LoadScreen therefore clears and refills it
        /// in place. Assigning a new list here would leave the adapter showing the old one.
        /// </summary>
        private List<ManagerRegistration> tableItems1 = new List<ManagerRegistration>();
        private ManagerRegistrationsBySiteAdapter adapter1;

        /// <summary>
        /// Shared with adapter2 in the same way. Each entry is one worker or one tool registration,
        /// chosen by RegistrationType.
        /// </summary>
        private List<Registration> tableItems2 = new List<Registration>();
        private ManagerRegistrationsByResourceAdapter adapter2;

        /// <summary>
        /// The item-click handler reads e.Position from tableItems1 when this is true and from
        /// tableItems2 otherwise. It must always agree with the adapter currently set on the list,
        /// and the popup changes both at once.
        /// </summary>
        private bool groupBySite = true;
        /// <summary>
        /// Starts as true so the first OnStart both checks the sync age and loads the lists.
        /// LoadScreen clears it. A pull to refresh, or a result for request code 1 that is not
        /// canceled, sets it again.
        /// </summary>
        public bool loadData = true;
        /// <summary>
        /// Read from the database when the view is created and again after each successful sync.
        /// Both adapters receive it at construction, so a change only reaches a row once the
        /// adapter is given the new object and redraws.
        /// </summary>
        private Option opt;


        // ******************************
        // ***       BASE METHODS     ***
        // ******************************

        public override void OnCreate(Bundle savedInstanceState)
        {
            // Runs before OnCreateView, so _client is ready before any menu action or sync can use
            // it.
            base.OnCreate(savedInstanceState);

            // The base address comes from Global.ClientApi, and every request made through this
            // client is relative to it.
            this._client = new RestClient(Global.ClientApi);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment framework adds the returned view to the
            // container itself.
            View view = inflater.Inflate(Resource.Layout.managerregistrations_view, container, false);
            // Without this flag Android would never call OnCreateOptionsMenu or
            // OnOptionsItemSelected for this fragment.
            this.HasOptionsMenu = true;

            // Loaded before the adapters are built further down, because both constructors take
            // it.
            this.opt = Database.GetOptions();

            // Layout elements
            this.viewNoResult = view.FindViewById<LinearLayout>(Resource.Id.LinearLayoutNoResult);

            TextView txtNoResult = view.FindViewById<TextView>(Resource.Id.TextViewNoResult);
            // The typeface is loaded from the app's assets each time the view is created.
            txtNoResult.Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");

            this.refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipe_refresher);
            this.refresher.SetColorSchemeResources(Resource.Color.Accent);
            // Uses Java reflection to reach SwipeRefreshLayout's private mCircleView field and
            // give the spinner circle the roundsync background. The empty catch keeps the default
            // look if that field is missing, cannot be made accessible, or is not an ImageView.
            try
            {
                var circleViewField = this.refresher.Class.GetDeclaredField("mCircleView");
                circleViewField.Accessible = true;
                ImageView circleView = (ImageView)circleViewField.Get(this.refresher);
                circleView.SetBackgroundResource(Resource.Drawable.roundsync);
            }
            catch { }

            // Setting loadData first is required, because LoadScreen returns at once when the flag
            // is false.
            this.refresher.Refresh += delegate
            {
                this.loadData = true;
                this.LoadScreen();
            };

            this.tableRegistrations = view.FindViewById<ListView>(Resource.Id.ListViewRegistrations);
            // A row whose registration has StatusID 0 gets only a sync-in-progress alert and does
            // not open. Other rows open the detail screen with request code 1, so closing it with
            // any result other than Canceled triggers a reload.
            this.tableRegistrations.ItemClick += delegate (object sender, AdapterView.ItemClickEventArgs e)
            {
                if (this.groupBySite)
                {
                    // Every by-site row carries a WorkerRegistration, and its StatusID and
                    // UserRegistrationID are the ones used here.
                    ManagerRegistration item = this.tableItems1[e.Position];
                    if (item.WorkerRegistration.StatusID == 0)
                    {
                        Alert.PresentOKAlert(
                            this.Resources.GetText(Resource.String.alert_title),
                            this.Resources.GetText(Resource.String.alert_syncinprogress),
                            this.Activity);
                        return;
                    }
                    Intent intent = new Intent(this.Activity, typeof(DetailManagerRegistrationActivity));
                    // UserRegistrationID is nullable, and .Value requires it to hold a value for
                    // any row that gets past the StatusID 0 check.
                    intent.PutExtra("UserRegistrationID", item.WorkerRegistration.UserRegistrationID.Value);
                    this.StartActivityForResult(intent, 1);
                    // Applied right after the start call so the detail screen slides up while this
                    // screen stays in place.
                    this.Activity.OverridePendingTransition(Resource.Animation.slide_up, Resource.Animation.stay);
                }
                else
                {
                    Registration item = this.tableItems2[e.Position];
                    // RegistrationType 1 reads WorkerRegistration. Every other value reads
                    // ToolRegistration, so each entry must have the matching object set.
                    if (item.RegistrationType == 1)
                    {
                        if (item.WorkerRegistration.StatusID == 0)
                        {
                            Alert.PresentOKAlert(
                                this.Resources.GetText(Resource.String.alert_title),
                                this.Resources.GetText(Resource.String.alert_syncinprogress),
                                this.Activity);
                            return;
                        }
                        Intent intent = new Intent(this.Activity, typeof(DetailManagerRegistrationActivity));
                        intent.PutExtra("UserRegistrationID", item.WorkerRegistration.UserRegistrationID.Value);
                        this.StartActivityForResult(intent, 1);
                        this.Activity.OverridePendingTransition(Resource.Animation.slide_up, Resource.Animation.stay);
                    }
                    else
                    {
                        // Tool entries follow the same rule as worker entries: StatusID 0 blocks
                        // opening, and otherwise the tool's UserRegistrationID goes to the same
                        // detail screen.
                        if (item.ToolRegistration.StatusID == 0)
                        {
                            Alert.PresentOKAlert(
                                this.Resources.GetText(Resource.String.alert_title),
                                this.Resources.GetText(Resource.String.alert_syncinprogress),
                                this.Activity);
                            return;
                        }
                        Intent intent = new Intent(this.Activity, typeof(DetailManagerRegistrationActivity));
                        intent.PutExtra("UserRegistrationID", item.ToolRegistration.UserRegistrationID.Value);
                        this.StartActivityForResult(intent, 1);
                        this.Activity.OverridePendingTransition(Resource.Animation.slide_up, Resource.Animation.stay);
                    }
                }
            };

            // Both adapters are built up front and kept. Switching the grouping only reassigns the
            // list's Adapter and reloads nothing.
            this.adapter1 = new ManagerRegistrationsBySiteAdapter(this.Activity, this.tableItems1, this.opt);
            this.adapter2 = new ManagerRegistrationsByResourceAdapter(this.Activity, this.tableItems2, this.opt);

            // By-site is the default, which matches the initial value of groupBySite.
            this.tableRegistrations.Adapter = this.adapter1;

            // The popup is anchored to the host activity's toolbar, found by id tabbar, with End
            // gravity. That view has to exist in the host layout when this view is created.
            this.popMenu = new Android.Support.V7.Widget.PopupMenu(this.Activity, this.Activity.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.tabbar), (int)GravityFlags.End, 0, Resource.Style.PopupMenu);
            // managerregistrations_menu must contain a GroupedBySite item. Any other item the user
            // clicks selects the by-resource grouping.
            this.popMenu.Inflate(Resource.Menu.managerregistrations_menu);
            this.popMenu.MenuItemClick += delegate (object sender, Android.Support.V7.Widget.PopupMenu.MenuItemClickEventArgs e)
            {
                // The clicked item is marked checked and the grouping changes at once. Both lists
                // are already filled, so no database read happens here.
                e.Item.SetChecked(true);
                if (e.Item.ItemId == Resource.Id.GroupedBySite)
                {
                    this.groupBySite = true;
                    this.tableRegistrations.Adapter = this.adapter1;
                }
                else
                {
                    this.groupBySite = false;
                    this.tableRegistrations.Adapter = this.adapter2;
                }
            };

            return view;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Inflates the toolbar items that OnOptionsItemSelected handles: add, filter, sync and
            // logout.
            inflater.Inflate(Resource.Menu.tabbar_menu, menu);

            // Set menu icons color
            IMenuItem menuItem = menu.FindItem(Resource.Id.menu_add);
            Drawable drawableAdd = menuItem.Icon;
            // Mutate gives this icon its own drawable state before the white tint is applied.
            // Without it, other places that share the same resource drawable would be tinted too.
            drawableAdd.Mutate().SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
            menuItem.SetIcon(drawableAdd);

            menuItem = menu.FindItem(Resource.Id.menu_filter);
            Drawable drawableFilter = menuItem.Icon;
            // Each icon gets the same treatment, and each FindItem assumes its item exists in
            // tabbar_menu.
            drawableFilter.Mutate().SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
            menuItem.SetIcon(drawableFilter);

            menuItem = menu.FindItem(Resource.Id.menu_sync);
            Drawable drawableSync = menuItem.Icon;
            drawableSync.Mutate().SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
            menuItem.SetIcon(drawableSync);

            menuItem = menu.FindItem(Resource.Id.menu_logout);
            Drawable drawableLogout = menuItem.Icon;
            drawableLogout.Mutate().SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
            menuItem.SetIcon(drawableLogout);

            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Every case falls through to the base call, so the method returns the base result even
        /// for items it has handled.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.menu_add:
                {
                    // Request code 1 makes a non-canceled return from the new-registration screen
                    // set loadData.
                    Intent intent = new Intent(this.Activity, typeof(NewManagerRegistrationActivity));
                    this.StartActivityForResult(intent, 1);
                    // The longer animation pair is used for opening a new registration, while rows
                    // in the list use the short one.
                    this.Activity.OverridePendingTransition(Resource.Animation.slide_up_long, Resource.Animation.stay_long);
                    break;
                }
                case Resource.Id.menu_filter:
                {
                    // Shows the grouping popup built in OnCreateView.
                    this.popMenu.Show();
                    break;
                }
                case Resource.Id.menu_sync:
                {
                    // After the user confirms, SynchronizeLocalDB runs with syncAll true. After a
                    // successful download that also counts local registrations and starts the
                    // upload service if any exist.
                    AlertDialog.Builder builder = new AlertDialog.Builder(this.Activity)
                        .SetTitle(this.Resources.GetText(Resource.String.alert_title))
                        .SetMessage(this.Resources.GetText(Resource.String.alert_localupdate))
                        .SetCancelable(false)
                        .SetNegativeButton(this.Resources.GetText(Resource.String.operation_no), (e, n) =>
                        {
                            // Choosing No only closes the dialog.
                            return;
                        })
                        .SetPositiveButton(this.Resources.GetText(Resource.String.operation_yes), (e, n) =>
                        {
                            this.SynchronizeLocalDB(true);
                        });
                    builder.Show();
                    break;
                }
                case Resource.Id.menu_logout:
                {
                    // Logout clears the local session and alarms before it moves to the login
                    // screen.
                    this.Logout();
                    break;
                }
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Both this screen's detail and new-registration launches use request code 1. Any other
        /// request code leaves the flag alone.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // A canceled result leaves loadData untouched, so nothing is reloaded.
            if (resultCode == (int)Android.App.Result.Canceled)
            {
                return;
            }

            if (requestCode == 1)
            {
                // Only the flag is set here. The actual reload waits for the next call to
                // LoadScreen.
                this.loadData = true;
            }
        }

        public override void OnStart()
        {
            base.OnStart();

            // Runs before LoadScreen because both read loadData and LoadScreen clears it. In the
            // reverse order the sync-age check would never run.
            this.CheckLastSynchronization();

            this.LoadScreen();
        }


        // ******************************
        // ***       TAB METHODS      ***
        // ******************************

        public void LoadScreen()
        {
            // When the flag is false the lists, adapters, empty view and refresher are all left as
            // they are, and the refresh spinner is not stopped here either.
            if (!this.loadData)
            {
                return;
            }

            // Both registration status updates run only when no running service in this app's
            // package has a class name containing "SynchronizeService". Their results are not used
            // further.
            if (!IsServiceRunning(typeof(SynchronizeService).Name))
            {
                Result result = Database.UpdateWorkerRegistrationStatusForUpload(true);

                result = Database.UpdateToolRegistrationStatusForUpload(true);
            }


            // Both lists are refilled on every load, whichever grouping is showing, so the popup
            // can switch adapters without another database read.
            this.tableItems1.Clear();
            this.tableItems1.AddRange(
                Database.GetManagerRegistrationsBySite()
            );

            this.tableItems2.Clear();
            this.tableItems2.AddRange(
                Database.GetManagerRegistrationsByResource()
            );

            // UI thread
            if (this.Activity != null)
            {
                // The adapter and visibility changes are skipped when the fragment is detached,
                // since there is no Activity to post them to. The lists themselves are already
                // refilled at this point.
                this.Activity.RunOnUiThread(new Action(() =>
                {
                    this.adapter1.NotifyDataSetChanged();
                    this.adapter2.NotifyDataSetChanged();

                    // The empty view depends only on the by-site list, for both groupings.
                    if (this.tableItems1.Count == 0)
                    {
                        this.tableRegistrations.Visibility = ViewStates.Gone;
                        this.viewNoResult.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        this.tableRegistrations.Visibility = ViewStates.Visible;
                        this.viewNoResult.Visibility = ViewStates.Gone;
                    }
                }));
            }

            // Stops the pull-to-refresh spinner whichever path started the load.
            this.refresher.Refreshing = false;

            // Cleared last, so later OnStart calls skip both the sync-age check and the reload
            // until something sets the flag again.
            this.loadData = false;
        }

        /// <summary>
        /// Decides what to do from the last sync date. With no date it runs a download without the
        /// upload step. When the data is past its limit it wipes local data and logs out. When the
        /// date is close to the limit it asks the user to sync.
        /// </summary>
        private void CheckLastSynchronization()
        {
            // Shares the LoadScreen gate, so the check runs only on starts that are also going to
            // reload.
            if (!this.loadData)
            {
                return;
            }

            DateTime? lastSyncDate = Database.GetLastSyncDate();
            if (lastSyncDate == null)
            {
                // A missing sync date is handled as never synced, and syncAll false means no count
                // and no upload after the download.
                this.SynchronizeLocalDB(false);
            }
            else
            {
                // For example, with the last sync on day D and MaxSyncDelay of 10, delayDate is
                // D+10 at the same time of day as the last sync.
                DateTime delayDate
                    = lastSyncDate.Value.AddDays(Config.MaxSyncDelay);

                // Compares whole days. With the example above the data stays until the end of
                // D+10, and on D+11 it is destroyed.
                if (DateTime.Now.ToLocalTime().Date > delayDate.Date)
                {
                    this.DestroyLocalDB();
                }
                else
                {
                    // Unlike the check above, the right side keeps the time of day. With the last
                    // sync at D 14:00 and FirstSyncReminder of 3, the threshold is D+7 14:00.
                    // Today's midnight passes it from D+8 onward, where distance is 2.
                    if (DateTime.Now.ToLocalTime().Date >= delayDate.Subtract(new TimeSpan(Config.FirstSyncReminder, 0, 0, 0)))
                    {
                        // The whole days left until delayDate, from FirstSyncReminder down to 0 on
                        // the last allowed day.
                        int distance = (delayDate.Date - DateTime.Now.ToLocalTime().Date).Days;

                        AlertDialog.Builder builder = new AlertDialog.Builder(this.Activity)
                            .SetTitle(this.Resources.GetText(Resource.String.alert_title))
                            .SetMessage(this.Resources.GetQuantityString(Resource.Plurals.alert_expiring_data_text, distance, lastSyncDate.Value.ToString("d"), distance))
                            .SetCancelable(false)
                            .SetNegativeButton(this.Resources.GetText(Resource.String.operation_cancel), (e, n) =>
                            {
                                return;
                            })
                            .SetPositiveButton(this.Resources.GetText(Resource.String.operation_sync), (e, n) =>
                            {
                                // If the user confirms, a full sync runs. Cancel leaves the data
                                // as it is until the limit is reached.
                                this.SynchronizeLocalDB(true);
                            });
                        builder.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Checks the network, the stored user and whether the sync service is already running, in
        /// that order, and only then downloads. syncAll decides whether a successful download is
        /// followed by counting local registrations and starting the upload.
        /// </summary>
        private void SynchronizeLocalDB(bool syncAll)
        {
            if (!Global.NetworkAvailable(this.Activity))
            {
                // A null dialog is passed because no progress dialog exists yet at this point.
                this.ShowError(null, this.Resources.GetText(Resource.String.alert_connectionnotavailable));
                return;
            }

            User user = Database.GetUser();

            if (user == null)
            {
                // A stored user is required because its WorkerNumber and Token make up the request
                // body.
                this.ShowError(null, this.Resources.GetText(Resource.String.alert_operation_error));
                return;
            }

            // While the service is running no download starts. Continue only closes the dialog,
            // and Stop ends the service without starting a sync.
            if (IsServiceRunning(typeof(SynchronizeService).Name))
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this.Activity)
                    .SetTitle(this.Resources.GetText(Resource.String.alert_syncdata))
                    .SetMessage(this.Resources.GetText(Resource.String.alert_syncinprogress))
                    .SetCancelable(false)
                    .SetNegativeButton(this.Resources.GetText(Resource.String.operation_continue), (e, n) =>
                    {
                        return;
                    })
                    .SetPositiveButton(this.Resources.GetText(Resource.String.operation_stop), (e, n) =>
                    {
                        App.StopSynchronizeService();
                    });
                builder.Show();

                return;
            }

            // This non-cancelable progress dialog is the one passed to ShowError, which dismisses
            // it. The success path dismisses it on the UI thread.
            AlertDialog.Builder alertManager = new AlertDialog.Builder(this.Activity)
                .SetMessage(Resources.GetText(Resource.String.alert_syncworking))
                .SetCancelable(false);

            AlertDialog alert = alertManager.Create();
            alert.Show();

            // Create a thread pool task
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate
            {
                RestRequest request = new RestRequest("api/app/app_tables/", Method.POST)
                {
                    RequestFormat = DataFormat.Json
                };
                AuthenticationRequest auth = new AuthenticationRequest()
                {
                    WorkerNumber = user.WorkerNumber,
                    Token = user.Token
                };
                // The body is the serialized AuthenticationRequest, sent as raw JSON with the
                // application/json content type.
                String jsonAuth = Newtonsoft.Json.JsonConvert.SerializeObject(auth);
                request.AddParameter("application/json", jsonAuth, ParameterType.RequestBody);
                // RestSharp timeouts are in milliseconds, so this allows 30 seconds.
                request.Timeout = 30000;

                try
                {
                    // Progress is written through Log.ErrorLog with the Activity, bracketing each
                    // table save below.
                    Log.ErrorLog(this.Activity, "START SYNC");
                    Log.ErrorLog(this.Activity, "Start request to server...");

                    rrah = this._client.ExecuteAsync(request, response =>
                    {
                        Log.ErrorLog(this.Activity, "Received response from server.");

                        // The JSON body is deserialized only on HTTP 200. The switch then works on
                        // the upper-cased Auth.Status, so "ok" and "OK" are handled the same way.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            SyncDatabaseApp db = Newtonsoft.Json.JsonConvert.DeserializeObject<SyncDatabaseApp>(response.Content);
                            switch (db.Auth.Status.ToUpper())
                            {
                                case "OK":
                                {
                                    // Options are checked before any table is saved, so a payload
                                    // without options saves nothing.
                                    if (db.Options == null)
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_corrupteddata));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Construction Sites...");
                                    // Tables are saved in a fixed order: sites, costs, workers
                                    // costs, tools, kinds of work, workers, workers planning,
                                    // tools planning, options. Each Result must have Code "1". The
                                    // first one that does not shows the version-mismatch error and
                                    // stops, so the tables after it are not saved.
                                    Result result1 = Database.SaveSites(db.ConstructionSites);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result1.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Costs...");
                                    Result result2 = Database.SaveCosts(db.Costs);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result2.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Workers Costs...");
                                    Result result3 = Database.SaveWorkersCosts(db.WorkersCosts);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result3.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Tools...");
                                    Result result4 = Database.SaveTools(db.Tools);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result4.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Kind Of Works...");
                                    Result result5 = Database.SaveKindOfWorks(db.KindOfWorks);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result5.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Workers...");
                                    Result result8 = Database.SaveWorkers(db.Workers);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result8.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Workers Planning...");
                                    Result result10 = Database.SaveWorkersPlanning(db.WorkersPlanning);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result10.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Tools Planning...");
                                    Result result11 = Database.SaveToolsPlanning(db.ToolsPlanning);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result11.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "Saving Options...");
                                    Result result12 = Database.SaveOptions(db.Options);
                                    Log.ErrorLog(this.Activity, "...completed.");
                                    if (result12.Code != "1")
                                    {
                                        this.ShowError(alert, this.Resources.GetText(Resource.String.alert_versionvstheserver));
                                        return;
                                    }

                                    Log.ErrorLog(this.Activity, "END SYNC\n");
                                    // The sync date is recorded only after every save has returned
                                    // Code "1", and it is the date CheckLastSynchronization
                                    // measures from.
                                    Result result13 = Database.UpdateLastSyncDate();

                                    // AlarmReceiver gets the title and message as extras. The same
                                    // Intent is reused for both reminders, with its message
                                    // swapped in between.
                                    Intent alarmIntent = new Intent(this.Activity, typeof(AlarmReceiver));
                                    alarmIntent.PutExtra("title", this.Resources.GetText(Resource.String.menu_item_sync_data));

                                    // Set alert after X days from now
                                    alarmIntent.PutExtra("message", this.Resources.GetQuantityString(Resource.Plurals.alert_expiring_data_text, Config.FirstSyncReminder, DateTime.Now.ToString("d"), Config.FirstSyncReminder));

                                    AlarmManager am = (AlarmManager)this.Activity.GetSystemService(Context.AlarmService);
                                    // Request code 1 with UpdateCurrent means each later sync
                                    // replaces this pending intent's extras, and setting the alarm
                                    // again replaces the earlier one instead of adding another.
                                    PendingIntent pi = PendingIntent.GetBroadcast(this.Activity, 1, alarmIntent, PendingIntentFlags.UpdateCurrent);

                                    // For example, with MaxSyncDelay 10 and FirstSyncReminder 3
                                    // this is 7 days from now, the first day the reminder window
                                    // can open.
                                    DateTime dateFirstSync = DateTime.Now.ToLocalTime().AddDays(Config.MaxSyncDelay - Config.FirstSyncReminder);
                                    Java.Util.Calendar calendar = Java.Util.Calendar.Instance;
                                    calendar.TimeInMillis = Java.Lang.JavaSystem.CurrentTimeMillis();
                                    // Java Calendar months start at 0, hence Month - 1. The
                                    // seconds and milliseconds keep the current time's values,
                                    // because the calendar was first set to now.
                                    calendar.Set(dateFirstSync.Year, dateFirstSync.Month - 1, dateFirstSync.Day);
                                    calendar.Set(Java.Util.CalendarField.HourOfDay, 9);
                                    calendar.Set(Java.Util.CalendarField.Minute, 0);
                                    // RtcWakeup fires at that wall-clock time, 09:00 local, even
                                    // if the device is asleep.
                                    am.Set(AlarmType.RtcWakeup, calendar.TimeInMillis, pi);

                                    // Set alert after X days from now
                                    alarmIntent.RemoveExtra("message");
                                    // The first message is removed just before this line and
                                    // replaced with one built from the SecondSyncReminder day
                                    // count.
                                    alarmIntent.PutExtra("message", this.Resources.GetQuantityString(Resource.Plurals.alert_expiring_data_text, Config.SecondSyncReminder, DateTime.Now.ToString("d"), Config.SecondSyncReminder));

                                    // Request code 2 keeps this pending intent separate from the
                                    // first, so both alarms stay scheduled.
                                    pi = PendingIntent.GetBroadcast(this.Activity, 2, alarmIntent, PendingIntentFlags.UpdateCurrent);

                                    // The second reminder date, set the same way but with
                                    // SecondSyncReminder days left.
                                    DateTime dateSecondSync = DateTime.Now.ToLocalTime().AddDays(Config.MaxSyncDelay - Config.SecondSyncReminder);
                                    calendar = Java.Util.Calendar.Instance;
                                    calendar.TimeInMillis = Java.Lang.JavaSystem.CurrentTimeMillis();
                                    calendar.Set(dateSecondSync.Year, dateSecondSync.Month - 1, dateSecondSync.Day);
                                    calendar.Set(Java.Util.CalendarField.HourOfDay, 9);
                                    calendar.Set(Java.Util.CalendarField.Minute, 0);
                                    am.Set(AlarmType.RtcWakeup, calendar.TimeInMillis, pi);

                                    // Everything that touches views runs on the UI thread. That
                                    // includes the fresh options, which decide whether the host
                                    // shows its extra tab.
                                    this.Activity.RunOnUiThread(new Action(() =>
                                    {
                                        this.opt = Database.GetOptions();
                                        if (this.opt.MessagesEnabled)
                                        {
                                            (this.Activity as TabBarActivity).AddTab();
                                        }
                                        else
                                        {
                                            (this.Activity as TabBarActivity).RemoveTab();
                                        }

                                        // Only adapter1 receives the new options before it
                                        // redraws.
                                        this.adapter1.UpdateOptions(this.opt);
                                        this.adapter1.NotifyDataSetChanged();
                                        // The progress dialog is closed before any result alert
                                        // appears.
                                        alert.Dismiss();

                                        // Print OK message
                                        String message = Resources.GetText(Resource.String.alert_syncdone);
                                        // With syncAll, GetRegistrationsCount(-1) decides the
                                        // outcome. Null shows an operation error. Zero shows only
                                        // the done message. Any other count adds the local_export
                                        // text and starts the upload service.
                                        if (syncAll)
                                        {
                                            int? count = Database.GetRegistrationsCount(-1);
                                            if (count != null)
                                            {
                                                if (count == 0)
                                                {
                                                    Alert.PresentOKAlert(this.Resources.GetText(Resource.String.alert_nodata), message, this.Activity);
                                                }
                                                else
                                                {
                                                    message += "\n" + Resources.GetText(Resource.String.local_export);
                                                    Alert.PresentOKAlert(this.Resources.GetText(Resource.String.alert_nodata), message, this.Activity);

                                                    App.StartSynchronizeService();
                                                }
                                                return;
                                            }

                                            this.ShowError(null, this.Resources.GetText(Resource.String.alert_operation_error));
                                            return;
                                        }

                                        // Without syncAll only the done message is shown. All
                                        // three success alerts use alert_nodata as their title.
                                        Alert.PresentOKAlert(this.Resources.GetText(Resource.String.alert_nodata), message, this.Activity);
                                    }));

                                    break;
                                }
                                // The three statuses share one block. The upper-case test inside
                                // is true only for INVALID_TOKEN and INVALID_USER, and KO falls
                                // through to the plain error.
                                case "KO":
                                case "INVALID_TOKEN":
                                case "INVALID_USER":
                                {
                                    // INVALID_TOKEN || INVALID_USER
                                    if (db.Auth.Status.ToUpper() != "OK" && db.Auth.Status.ToUpper() != "KO")
                                    {
                                        // For an invalid token or user, the server's message is
                                        // shown. OK wipes local data, logs the user out, removes
                                        // alarms and opens login.
                                        this.Activity.RunOnUiThread(new Action(() =>
                                        {
                                            AlertDialog.Builder builder = new AlertDialog.Builder(this.Activity)
                                                .SetTitle(this.Resources.GetText(Resource.String.alert_title))
                                                .SetMessage(db.Auth.Message)
                                                .SetCancelable(false)
                                                .SetPositiveButton("OK", (e, n) =>
                                                {
                                                    Result result = Database.DestroyData();
                                                    result = Database.LogoutUser();

                                                    AlarmRemover.OnRemove(this.Activity);

                                                    Intent intentLogin = new Intent(this.Activity, typeof(LoginActivity));
                                                    // NewTask together with ClearTask starts login in a
                                                    // fresh task with nothing under it, so Back cannot
                                                    // return to this screen.
                                                    intentLogin.SetFlags(ActivityFlags.ClearTop |
                                                                            ActivityFlags.NewTask |
                                                                            ActivityFlags.ClearTask);
                                                    this.StartActivity(intentLogin);

                                                    this.Activity.Finish();
                                                    this.Activity.OverridePendingTransition(Resource.Drawable.no_change, Resource.Drawable.down_out);
                                                });
                                            builder.Show();
                                        }));

                                        return;
                                    }

                                    // KO
                                    this.ShowError(alert, db.Auth.Message);

                                    break;
                                }
                                default:
                                {
                                    // Any other status ends the callback with no further action.
                                    return;
                                }
                            }

                        }
                        else
                        {
                            // RestSharp reports StatusCode 0 when no HTTP response came back, for
                            // example after a timeout or a network error. That branch reports
                            // ResponseStatus and ErrorMessage, while the other reports the HTTP
                            // code and body.
                            if (response.StatusCode == 0)
                            {
                                this.ShowError(alert, this.Resources.GetText(Resource.String.alert_connectionerror) +
                                                    "\n" + this.Resources.GetString(Resource.String.alert_answerapi, response.ResponseStatus.ToString(), response.ErrorMessage));
                                Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API GET APP TABLES: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                            }
                            else
                            {
                                this.ShowError(alert, this.Resources.GetText(Resource.String.alert_connectionerror) +
                                                    "\n" + this.Resources.GetString(Resource.String.alert_answerapi, response.StatusCode.ToString(), response.Content));
                                Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API GET APP TABLES: " + response.StatusCode.ToString() + " - " + response.Content);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    //exception handling
                    this.ShowError(alert, this.Resources.GetText(Resource.String.alert_connectionexception) +
                                          "\n" + this.Resources.GetString(Resource.String.alert_operation_api, ex.Message));
                    // This catch covers only exceptions thrown while building and starting the
                    // request. The response callback runs later, outside this try.
                    Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API GET APP TABLES TRY/CATCH: " + ex.Message);
                }
            }));
        }

        /// <summary>
        /// Counts local registrations with -1. Null shows an operation error and zero says there is
        /// nothing to sync. Otherwise it asks for confirmation, checks the network only after Yes,
        /// and starts the upload service.
        /// </summary>
        private void SynchronizeRegistrations()
        {
            int? results = Database.GetRegistrationsCount(-1);
            if (results == null)
            {
                this.ShowError(null, Resources.GetText(Resource.String.alert_operation_error));
                return;
            }

            if (results == 0)
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.alert_syncdata), Resources.GetText(Resource.String.alert_nodatatosync), this.Activity);
                return;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(this.Activity)
                .SetTitle(this.Resources.GetText(Resource.String.alert_title))
                .SetMessage(this.Resources.GetText(Resource.String.alert_localupdate))
                .SetCancelable(false)
                .SetNegativeButton(this.Resources.GetText(Resource.String.operation_no), (e, n) =>
                {
                    return;
                })
                .SetPositiveButton(this.Resources.GetText(Resource.String.operation_yes), (e, n) =>
                {
                    if (!Global.NetworkAvailable(this.Activity))
                    {
                        this.ShowError(null, this.Resources.GetText(Resource.String.alert_connectionnotavailable));
                        return;
                    }
                    // The upload runs in SynchronizeService. This screen only starts it and shows
                    // no progress.
                    App.StartSynchronizeService();
                });
            builder.Show();
        }

        /// <summary>
        /// Wipes local data, logs the user out and removes the scheduled alarms before the dialog
        /// appears. The non-cancelable dialog's only button leads to login, so the user cannot stay
        /// on this screen.
        /// </summary>
        private void DestroyLocalDB()
        {
            Result result1 = Database.DestroyData();
            Result result2 = Database.LogoutUser();

            AlarmRemover.OnRemove(this.Activity);

            AlertDialog.Builder builder = new AlertDialog.Builder(this.Activity)
                .SetTitle(this.Resources.GetText(Resource.String.alert_title))
                .SetMessage(this.Resources.GetText(Resource.String.alert_syncexpired))
                .SetCancelable(false)
                .SetPositiveButton("OK", (e, n) =>
                {
                    Intent intent = new Intent(this.Activity, typeof(LoginActivity));
                    intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);
                    this.StartActivity(intent);

                    this.Activity.Finish();
                    this.Activity.OverridePendingTransition(Resource.Drawable.no_change, Resource.Drawable.down_out);
                });
            builder.Show();
        }

        private void Logout()
        {
            // The worker number and FCM token are read before the local logout below, so the
            // server request still has them.
            AuthenticationRequest auth = new AuthenticationRequest()
            {
                WorkerNumber = Global.CurrentUser,
                Token = Keys.TokenFCM
            };

            // The local logout and alarm removal happen first, whether or not a network is
            // available.
            Result result = Database.LogoutUser();

            AlarmRemover.OnRemove(this.Activity);

            // Online, the server logout runs on a thread-pool thread and its result is only
            // written to the console. The move to login is posted right after ExecuteAsync starts,
            // without waiting for the response.
            if (Global.NetworkAvailable(this.Activity))
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object state)
                {
                    RestRequest request = new RestRequest("api/app/logout/", Method.POST)
                    {
                        RequestFormat = DataFormat.Json
                    };
                    String jsonAuth = Newtonsoft.Json.JsonConvert.SerializeObject(auth);
                    request.AddParameter("application/json", jsonAuth, ParameterType.RequestBody);

                    try
                    {
                        this._client.ExecuteAsync(request, delegate (IRestResponse response)
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                ApiResponse ar = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse>(response.Content);
                                // A 200 response whose Status is not OK is logged with the
                                // server's message. Either way the callback ends here.
                                if (ar.Status.ToUpper() != "OK")
                                {
                                    Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API POST LOGOUT: " + ar.Status + " - " + ar.Message);

                                }
                                return;
                            }

                            if (response.StatusCode == 0)
                            {
                                Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API POST LOGOUT: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                            }
                            else
                            {
                                Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API POST LOGOUT: " + response.StatusCode.ToString() + " - " + response.Content);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        //exception handling
                        Console.WriteLine("*** ERROR MANAGER_REGISTRATIONS API POST LOGOUT TRY/CATCH: " + ex.Message);
                    }

                    // The move to login goes through RunOnUiThread because this code runs on a
                    // thread-pool thread.
                    this.Activity.RunOnUiThread(new Action(() =>
                    {
                        Intent intentLogin = new Intent(this.Activity, typeof(LoginActivity));
                        intentLogin.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);
                        this.StartActivity(intentLogin);

                        this.Activity.Finish();
                        this.Activity.OverridePendingTransition(Resource.Drawable.no_change, Resource.Drawable.down_out);
                    }));
                }));
            }
            else
            {
                // Offline, the app goes straight to login with the same task-clearing flags and
                // animation.
                Intent intentLogin = new Intent(this.Activity, typeof(LoginActivity));
                intentLogin.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);
                this.StartActivity(intentLogin);

                this.Activity.Finish();
                this.Activity.OverridePendingTransition(Resource.Drawable.no_change, Resource.Drawable.down_out);
            }
        }


        // ******************************
        // ***         HELPERS        ***
        // ******************************

        private bool IsServiceRunning(string service)
        {
            // Scans the running services with no upper limit on the count. It matches on this
            // app's package name and a substring of the class name, so any class name containing
            // the given text counts. Any exception is written to the console and the method
            // returns false.
            try
            {
                ActivityManager manager = (ActivityManager)this.Activity.GetSystemService(Context.ActivityService);
                List<ActivityManager.RunningServiceInfo> procInfos = manager.GetRunningServices(Int32.MaxValue).ToList();
                foreach (ActivityManager.RunningServiceInfo runningServiceInfo in procInfos)
                {
                    if (runningServiceInfo.Service.PackageName == Global.AppPackage)
                    {
                        // Because this is a substring test, passing
                        // typeof(SynchronizeService).Name also matches longer class names that
                        // contain it.
                        if (runningServiceInfo.Service.ClassName.Contains(service))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("*** ERROR MANAGER_REGISTRATIONS IsServiceRunning(): " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Can be called from any thread, because the work is posted to the UI thread. Pass null
        /// when no progress dialog exists. Otherwise the dialog is dismissed before the error alert
        /// shows.
        /// </summary>
        private void ShowError(AlertDialog alert, string message)
        {
            this.Activity.RunOnUiThread(new Action(() =>
            {
                if (alert != null)
                {
                    alert.Dismiss();
                }
                Alert.PresentOKAlert(Resources.GetText(Resource.String.alert_title), message, this.Activity);
            }));
        }

        /// <summary>
        /// Draws the by-site list. Each row shows a date header only where the date differs from
        /// the previous row, and a working-phase bar with group totals only where the phase or date
        /// changes. Equal dates and phases must therefore be adjacent in items, or a group shows
        /// its header more than once.
        /// </summary>
        private class ManagerRegistrationsBySiteAdapter : BaseAdapter<ManagerRegistration>
        {
            /// <summary>
            /// items is the fragment's own tableItems1, so the fragment's refills show up here
            /// after NotifyDataSetChanged.
            /// </summary>
            Activity context;
            List<ManagerRegistration> items;
            Option opt;

            public ManagerRegistrationsBySiteAdapter(Activity context, List<ManagerRegistration> items, Option opt)
            {
                this.context = context;
                this.items = items;
                this.opt = opt;
            }

            /// <summary>
            /// The id is just the position, so ids do not follow a registration after the list is
            /// refilled.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            public override ManagerRegistration this[int position]
            {
                get { return this.items[position]; }
            }

            public override int Count
            {
                get { return this.items.Count; }
            }

            /// <summary>
            /// Only stores the new options. The caller still has to call NotifyDataSetChanged for
            /// rows to pick them up.
            /// </summary>
            public void UpdateOptions(Option opt)
            {
                this.opt = opt;
            }

            /// <summary>
            /// Sums the hours of every worker in every item with the same registration date and
            /// working phase code, which gives a group total. For example, two matching items with
            /// workers at 8 and 4 hours and at 6 hours give 18. Each call scans the whole list.
            /// </summary>
            private decimal GetWorkerDailyHoursBySite(DateTime date, string code)
            {
                decimal hoursCount = 0;

                List<ManagerRegistration> list = this.items.FindAll(x => x.WorkerRegistration.RegistrationDate == date && x.WorkerRegistration.WorkingPhase.WorkingPhaseCode == code);

                foreach (ManagerRegistration item in list)
                {
                    foreach (WorkerHour wh in item.Workers)
                    {
                        hoursCount += wh.WorkedHours;
                    }
                }

                return hoursCount;
            }

            /// <summary>
            /// Works the same way over each item's Tools. Items are matched by their
            /// WorkerRegistration date and phase, because by-site items carry only a worker
            /// registration.
            /// </summary>
            private decimal GetToolDailyHoursBySite(DateTime date, string code)
            {
                decimal hoursCount = 0;

                List<ManagerRegistration> list = this.items.FindAll(x => x.WorkerRegistration.RegistrationDate == date && x.WorkerRegistration.WorkingPhase.WorkingPhaseCode == code);

                foreach (ManagerRegistration item in list)
                {
                    foreach (ToolHour th in item.Tools)
                    {
                        hoursCount += th.WorkedHours;
                    }
                }

                return hoursCount;
            }

            /// <summary>
            /// Reuses convertView only when its Tag holds a SiteViewHolder. Otherwise it inflates a
            /// new row and caches its child views in a holder stored in Tag.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                SiteViewHolder holder = null;
                View view = convertView;
                if (view != null)
                {
                    holder = view.Tag as SiteViewHolder;
                }

                if (holder == null)
                {
                    holder = new SiteViewHolder();

                    // The row is inflated with a null parent, so the layout params of its root
                    // element are not applied.
                    view = this.context.LayoutInflater.Inflate(Resource.Layout.managerregistrations_bysite_row_view, null);
                    holder.Header = view.FindViewById<LinearLayout>(Resource.Id.LayoutHeader);
                    holder.Date = view.FindViewById<TextView>(Resource.Id.TextViewDate);
                    holder.viewSite = view.FindViewById<LinearLayout>(Resource.Id.LinearLayoutSite);
                    holder.Site = view.FindViewById<TextView>(Resource.Id.TextViewSite);

                    holder.TotalHoursW = view.FindViewById<TextView>(Resource.Id.TextViewTotalHoursW);

                    holder.ImgType2 = view.FindViewById<ImageView>(Resource.Id.ImageViewTypeR2);
                    holder.TotalHoursT = view.FindViewById<TextView>(Resource.Id.TextViewTotalHoursT);

                    holder.WorkersHint = view.FindViewById<TextView>(Resource.Id.TextViewWorkersHint);
                    holder.Workers = view.FindViewById<LinearLayout>(Resource.Id.LayoutWorkers);
                    holder.ToolsHint = view.FindViewById<TextView>(Resource.Id.TextViewToolsHint);
                    holder.Tools = view.FindViewById<LinearLayout>(Resource.Id.LayoutTools);
                    holder.Divider = view.FindViewById<LinearLayout>(Resource.Id.LayoutDivider);

                    view.Tag = holder;
                }

                // Colors and fonts are set on every call, because a recycled row may come from any
                // position.
                holder.Header.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MinorColor));
                holder.Date.Text = this.items[position].WorkerRegistration.RegistrationDate.ToString("d", new CultureInfo(Global.AppCulture));
                holder.Date.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                // The date header appears on the first row and wherever the date differs from the
                // row before.
                if (position == 0 || this.items[position].WorkerRegistration.RegistrationDate != this.items[position - 1].WorkerRegistration.RegistrationDate)
                {
                    holder.Header.Visibility = ViewStates.Visible;
                }
                else
                {
                    holder.Header.Visibility = ViewStates.Gone;
                }

                holder.viewSite.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MainColor));
                holder.Site.Text = this.items[position].WorkerRegistration.WorkingPhase.WorkingPhaseFormatCode + " - " + this.items[position].WorkerRegistration.WorkingPhase.WorkingPhaseDescription;
                // For example, rows (D, A), (D, A), (D, B), (E, B) show the phase bar at positions
                // 0, 2 and 3. Position 3 shows it because the date changed, even though the phase
                // is the same.
                if (position == 0 || this.items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode != this.items[position - 1].WorkerRegistration.WorkingPhase.WorkingPhaseCode
                    || this.items[position].WorkerRegistration.RegistrationDate != this.items[position - 1].WorkerRegistration.RegistrationDate)
                {
                    holder.viewSite.Visibility = ViewStates.Visible;

                    // "0.##" keeps at most two decimals and drops trailing zeros. So 18 prints
                    // "18", 7.5 prints "7.5" and 7.333 prints "7.33", using the current culture's
                    // decimal separator.
                    holder.TotalHoursW.Text = string.Format("{0:0.##}", this.GetWorkerDailyHoursBySite(this.items[position].WorkerRegistration.RegistrationDate, this.items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode));
                    // The tool total and its icon appear only when ToolRegistrationsEnabled is set
                    // in the options this adapter currently holds.
                    if (this.opt.ToolRegistrationsEnabled)
                    {
                        holder.ImgType2.Visibility = ViewStates.Visible;
                        holder.TotalHoursT.Visibility = ViewStates.Visible;
                        holder.TotalHoursT.Text = string.Format("{0:0.##}", this.GetToolDailyHoursBySite(this.items[position].WorkerRegistration.RegistrationDate, this.items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode));
                    }
                    else
                    {
                        holder.ImgType2.Visibility = ViewStates.Gone;
                        holder.TotalHoursT.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    holder.viewSite.Visibility = ViewStates.Gone;
                }

                holder.WorkersHint.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                holder.WorkersHint.Text = this.context.Resources.GetText(Resource.String.menu_item_workers) + ":";
                // A recycled row still holds the previous row's worker lines, so they are removed
                // before this row's lines are added.
                holder.Workers.RemoveAllViews();
                foreach (WorkerHour wh in this.items[position].Workers)
                {
                    View newLayout = this.context.LayoutInflater.Inflate(Resource.Layout.managerregistrations_row_view, null);

                    newLayout.FindViewById<TextView>(Resource.Id.TextViewRowResource).Text = string.Format("• {0} {1}", wh.Surname, wh.Name);
                    newLayout.FindViewById<TextView>(Resource.Id.TextViewRowHours).Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf"); 
                    newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                    // The decimal is formatted with the current culture and then made to use a
                    // dot, so it can be split. For example, 7,50 becomes "7.50": the hours show
                    // "7" and the minutes show ".50", or ",50" for IT. Adding 0.0m gives a whole
                    // number one decimal place, so 8 becomes "8.0" and has a separator too.
                    string workedHours = (wh.WorkedHours + 0.0m).ToString().Replace(",", ".");
                    // The hours text is everything before the dot. For example, "7.50" gives "7".
                    newLayout.FindViewById<TextView>(Resource.Id.TextViewRowHours).Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));
                    // An AppCulture starting with "it" in any letter case shows a comma before the
                    // fraction. Every other culture shows a dot. AppCulture needs at least two
                    // characters for this Substring.
                    if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
                    {
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                    }
                    else
                    {
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                    }

                    // A zero fraction is hidden with Invisible rather than Gone, so the row keeps
                    // its width and the hours stay aligned. For example, 8 becomes "8.0", then
                    // ".0", and is hidden, while 7.50 shows ".50", which is the decimal part and
                    // not clock minutes.
                    if (newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ",00" || newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ".00" ||
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ",0"  || newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ".0")
                    {
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Visibility = ViewStates.Invisible;
                    }
                    else
                    {
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Visibility = ViewStates.Visible;
                    }

                    holder.Workers.AddView(newLayout);
                }
                

                // With no tools, the hint and container are hidden rather than emptied. The
                // container is cleared only before it is filled again.
                if (this.items[position].Tools.Count == 0)
                { 
                    holder.ToolsHint.Visibility = ViewStates.Gone;
                    holder.Tools.Visibility = ViewStates.Gone;
                }
                else
                {
                    holder.ToolsHint.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                    holder.ToolsHint.Text = this.context.Resources.GetText(Resource.String.menu_item_tools) + ":";
                    holder.ToolsHint.Visibility = ViewStates.Visible;
                    holder.Tools.Visibility = ViewStates.Visible;
                    holder.Tools.RemoveAllViews();
                    foreach (ToolHour th in this.items[position].Tools)
                    {
                        // Tool lines use the same row layout and the same hours and fraction split
                        // as the worker lines above.
                        View newLayout = this.context.LayoutInflater.Inflate(Resource.Layout.managerregistrations_row_view, null);

                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowResource).Text = string.Format("• {0}", th.ToolDescription);
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowHours).Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                        string workedHours = (th.WorkedHours + 0.0m).ToString().Replace(",", ".");
                        newLayout.FindViewById<TextView>(Resource.Id.TextViewRowHours).Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));
                        if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
                        {
                            newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                        }
                        else
                        {
                            newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                        }

                        if (newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ",00" || newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ".00" ||
                            newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ",0"  || newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Text == ".0")
                        {
                            newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Visibility = ViewStates.Invisible;
                        }
                        else
                        {
                            newLayout.FindViewById<TextView>(Resource.Id.TextViewRowMinutes).Visibility = ViewStates.Visible;
                        }

                        holder.Tools.AddView(newLayout);
                    }
                }

                // The divider shows between rows of the same date and is hidden before a date
                // change, where the next row begins with its own header. The last row always shows
                // it.
                if (position + 1 < this.items.Count)
                {
                    if (this.items[position].WorkerRegistration.RegistrationDate != this.items[position + 1].WorkerRegistration.RegistrationDate)
                    {
                        holder.Divider.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        holder.Divider.Visibility = ViewStates.Visible;
                    }
                }
                else
                {
                    holder.Divider.Visibility = ViewStates.Visible;
                }

                return view;
            }
        }

        /// <summary>
        /// Extends Java.Lang.Object because View.Tag only accepts Java objects, and the holder is
        /// stored there.
        /// </summary>
        private class SiteViewHolder : Java.Lang.Object
        {
            public LinearLayout Header { get; set; }
            public TextView Date { get; set; }

            public LinearLayout viewSite { get; set; }
            public TextView Site { get; set; }
            
            public TextView TotalHoursW { get; set; }

            public ImageView ImgType2 { get; set; }
            public TextView TotalHoursT { get; set; }

            public TextView WorkersHint { get; set; }
            public LinearLayout Workers { get; set; }
            public TextView ToolsHint { get; set; }
            public LinearLayout Tools { get; set; }

            public LinearLayout Divider { get; set; }
        }

        /// <summary>
        /// Draws the by-resource list. Each entry is one worker or tool registration, with a date
        /// header and a resource bar that appear only where the date or the worker or tool changes.
        /// Entries of one resource on one date must be adjacent to share a bar.
        /// </summary>
        private class ManagerRegistrationsByResourceAdapter : BaseAdapter<Registration>
        {
            Activity context;
            List<Registration> items;
            Option opt;

            public ManagerRegistrationsByResourceAdapter(Activity context, List<Registration> items,  Option opt)
            {
                this.context = context;
                this.items = items;
                this.opt = opt;
            }

            /// <summary>
            /// As in the by-site adapter, the id is the position and changes when the list is
            /// refilled.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            public override Registration this[int position]
            {
                get { return this.items[position]; }
            }

            public override int Count
            {
                get { return this.items.Count; }
            }

            /// <summary>
            /// Sums WorkedHours over entries with this date and worker number. Tool entries have a
            /// null WorkerRegistration, so ?. turns their number into null and they never match.
            /// For example, two entries of 4 and 3.5 hours give 7.5.
            /// </summary>
            private decimal GetWorkerDailyHoursByResource(DateTime date, string resource)
            {
                decimal hoursCount = 0;

                List<Registration> list = this.items.FindAll(x => x.RegistrationDate == date && x.WorkerRegistration?.WorkerNumber == resource);

                foreach (Registration item in list)
                {
                    hoursCount += item.WorkerRegistration.WorkedHours;
                }

                return hoursCount;
            }

            /// <summary>
            /// Matches on the tool code. ?. covers worker entries, which have no ToolRegistration,
            /// but a tool entry's Tool must not be null.
            /// </summary>
            private decimal GetToolDailyHoursByResource(DateTime date, string resource)
            {
                decimal hoursCount = 0;

                List<Registration> list = this.items.FindAll(x => x.RegistrationDate == date && x.ToolRegistration?.Tool.ToolCode == resource);

                foreach (Registration item in list)
                {
                    hoursCount += item.ToolRegistration.WorkedHours;
                }

                return hoursCount;
            }

            /// <summary>
            /// Uses the same Tag-based reuse as the by-site adapter, but with a ResourceViewHolder
            /// and the by-resource row layout.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                ResourceViewHolder holder = null;
                View view = convertView;
                if (view != null)
                {
                    holder = view.Tag as ResourceViewHolder;
                }

                if (holder == null)
                {
                    holder = new ResourceViewHolder();

                    view = this.context.LayoutInflater.Inflate(Resource.Layout.managerregistrations_byresource_row_view, null);
                    holder.Header = view.FindViewById<LinearLayout>(Resource.Id.LayoutHeader);
                    holder.Date = view.FindViewById<TextView>(Resource.Id.TextViewDate);
                    holder.viewResource = view.FindViewById<LinearLayout>(Resource.Id.LinearLayoutResource);
                    holder.Resource = view.FindViewById<TextView>(Resource.Id.TextViewResource);

                    holder.ImgType1 = view.FindViewById<ImageView>(Resource.Id.ImageViewTypeR1);
                    holder.TotalHoursW = view.FindViewById<TextView>(Resource.Id.TextViewTotalHoursW);

                    holder.ImgType2 = view.FindViewById<ImageView>(Resource.Id.ImageViewTypeR2);
                    holder.TotalHoursT = view.FindViewById<TextView>(Resource.Id.TextViewTotalHoursT);

                    holder.Site = view.FindViewById<TextView>(Resource.Id.TextViewSite);

                    holder.Hours = view.FindViewById<TextView>(Resource.Id.TextViewHours);
                    holder.Minutes = view.FindViewById<TextView>(Resource.Id.TextViewMinutes);
                    holder.Divider = view.FindViewById<LinearLayout>(Resource.Id.LayoutDivider);

                    view.Tag = holder;
                }

                holder.Header.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MinorColor));
                holder.Date.Text = this.items[position].RegistrationDate.ToString("d", new CultureInfo(Global.AppCulture));
                holder.Date.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                // The header rule matches the by-site adapter, but compares each entry's own
                // RegistrationDate.
                if (position == 0 || this.items[position].RegistrationDate != this.items[position - 1].RegistrationDate)
                {
                    holder.Header.Visibility = ViewStates.Visible;
                }
                else
                {
                    holder.Header.Visibility = ViewStates.Gone;
                }

                holder.viewResource.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MainColor));
                // Type 1 draws a worker entry. Every other type draws a tool entry from
                // ToolRegistration.
                if (this.items[position].RegistrationType == 1)
                {
                    // The previous entry's worker number is null when that entry is a tool, so
                    // switching from a tool to a worker always shows the bar.
                    if (position == 0 || (this.items[position].WorkerRegistration.WorkerNumber != this.items[position - 1].WorkerRegistration?.WorkerNumber
                        || this.items[position].RegistrationDate != this.items[position - 1].RegistrationDate))
                    {
                        holder.viewResource.Visibility = ViewStates.Visible;

                        // The worker's name is read from the database only for rows that show the
                        // bar.
                        holder.Resource.Text = Database.GetWorkerName(this.items[position].WorkerRegistration.WorkerNumber);
                        holder.ImgType1.Visibility = ViewStates.Visible;
                        holder.TotalHoursW.Visibility = ViewStates.Visible;
                        // Icons and totals are switched on and off for both types on every call,
                        // because a recycled row may have shown the other type.
                        holder.ImgType2.Visibility = ViewStates.Gone;
                        holder.TotalHoursT.Visibility = ViewStates.Gone;

                        holder.TotalHoursW.Text = string.Format("{0:0.##}", this.GetWorkerDailyHoursByResource(this.items[position].RegistrationDate, this.items[position].WorkerRegistration.WorkerNumber));
                    }
                    else
                    {
                        holder.viewResource.Visibility = ViewStates.Gone;
                    }

                    // Each entry shows its own construction site, even when the resource bar is
                    // hidden.
                    holder.Site.Text = this.items[position].WorkerRegistration.ConstructionSite.ConstructionSiteFormatCode + " - " + this.items[position].WorkerRegistration.ConstructionSite.ConstructionSiteDescription;

                    holder.Hours.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                    holder.Minutes.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                    // The same split as in the by-site rows. For example, 6.25 gives "6" and
                    // ".25", or ",25" for an Italian culture.
                    string workedHours = (this.items[position].WorkerRegistration.WorkedHours + 0.0m).ToString().Replace(",", ".");
                    holder.Hours.Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));
                    if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
                    {
                        holder.Minutes.Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                    }
                    else
                    {
                        holder.Minutes.Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                    }

                    if (holder.Minutes.Text == ",00" || holder.Minutes.Text == ".00" || holder.Minutes.Text == ",0" || holder.Minutes.Text == ".0")
                    {
                        holder.Minutes.Visibility = ViewStates.Invisible;
                    }
                    else
                    {
                        holder.Minutes.Visibility = ViewStates.Visible;
                    }
                }
                else
                {
                    // The previous entry's tool code is null when that entry is a worker, which
                    // always shows the bar.
                    if (position == 0 || (this.items[position].ToolRegistration.Tool.ToolCode != this.items[position - 1].ToolRegistration?.Tool.ToolCode
                        || this.items[position].RegistrationDate != this.items[position - 1].RegistrationDate))
                    {
                        holder.viewResource.Visibility = ViewStates.Visible;

                        holder.Resource.Text = this.items[position].ToolRegistration.Tool.ToolDescription;
                        holder.ImgType1.Visibility = ViewStates.Gone;
                        holder.TotalHoursW.Visibility = ViewStates.Gone;
                        holder.ImgType2.Visibility = ViewStates.Visible;
                        holder.TotalHoursT.Visibility = ViewStates.Visible;

                        // The tool total sums only this tool's entries on this date, and only
                        // TotalHoursT is visible for tool rows.
                        holder.TotalHoursT.Text = string.Format("{0:0.##}", this.GetToolDailyHoursByResource(this.items[position].RegistrationDate, this.items[position].ToolRegistration.Tool.ToolCode));
                    }
                    else
                    {
                        holder.viewResource.Visibility = ViewStates.Gone;
                    }

                    // Tool entries carry their own ConstructionSite, read here the same way as for
                    // workers.
                    holder.Site.Text = this.items[position].ToolRegistration.ConstructionSite.ConstructionSiteFormatCode + " - " + this.items[position].ToolRegistration.ConstructionSite.ConstructionSiteDescription;

                    holder.Hours.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                    holder.Minutes.Typeface = Typeface.CreateFromAsset(this.context.Assets, "fonts/Roboto-Medium.ttf");
                    string workedHours = (this.items[position].ToolRegistration.WorkedHours + 0.0m).ToString().Replace(",", ".");
                    holder.Hours.Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));
                    if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
                    {
                        holder.Minutes.Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                    }
                    else
                    {
                        holder.Minutes.Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
                    }

                    // As in the worker branch, a zero fraction such as ".0" or ",00" is made
                    // Invisible so the hours keep their place.
                    if (holder.Minutes.Text == ",00" || holder.Minutes.Text == ".00" || holder.Minutes.Text == ",0" || holder.Minutes.Text == ".0")
                    {
                        holder.Minutes.Visibility = ViewStates.Invisible;
                    }
                    else
                    {
                        holder.Minutes.Visibility = ViewStates.Visible;
                    }
                }

                // Same divider rule as by site: hidden before a date change and shown on the last
                // row.
                if (position + 1 < this.items.Count)
                {
                    if (this.items[position].RegistrationDate != this.items[position + 1].RegistrationDate)
                    {
                        holder.Divider.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        holder.Divider.Visibility = ViewStates.Visible;
                    }
                }
                else
                {
                    holder.Divider.Visibility = ViewStates.Visible;
                }

                return view;
            }
        }

        /// <summary>
        /// Also a Java.Lang.Object, so it can be stored in View.Tag. It holds every child view that
        /// the by-resource row updates on reuse.
        /// </summary>
        private class ResourceViewHolder : Java.Lang.Object
        {
            public LinearLayout Header { get; set; }
            public TextView Date { get; set; }

            public LinearLayout viewResource { get; set; }
            public TextView Resource { get; set; }

            public ImageView ImgType1 { get; set; }
            public TextView TotalHoursW { get; set; }

            public ImageView ImgType2 { get; set; }
            public TextView TotalHoursT { get; set; }

            public TextView Site { get; set; }

            public TextView Hours { get; set; }
            public TextView Minutes { get; set; }

            public LinearLayout Divider { get; set; }
        }
    }
}
