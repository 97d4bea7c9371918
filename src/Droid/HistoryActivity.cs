/*
 * Shows the registrations saved between a chosen start and end date as a list grouped by day,
 * first from the local database and then again after a server request has updated that store. The
 * date labels, the search button and the swipe refresher all lead to LoadScreen, which reads local
 * rows into tableItems and then calls GetUpdatedRegistrations to post the range to the API from a
 * pool thread. The public loadData flag marks a load in progress: it must be true for LoadScreen
 * to do anything. It is cleared when a load succeeds, when the network is missing, or on any
 * ShowError call. HistoryAdapter renders the shared tableItems list, choosing a worker or a tool
 * row layout from each registration's type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using PhotoView;
using ProjectHours.Shared;
using RestSharp;
using XamarinBindings.MaterialProgressBar;

namespace ProjectHours.Droid
{
    public class HistoryActivity : Android.Support.V4.App.Fragment {
        /// <summary>
        /// REST client made once in OnCreate with Global.ClientApi as its base address and reused
        /// for every history request.
        /// </summary>
        private RestClient _client;

        /// <summary>
        /// Handle of the most recently started asynchronous request; replaced on each
        /// GetUpdatedRegistrations call.
        /// </summary>
        private RestRequestAsyncHandle rrah;

        private MaterialProgressBar spinner;
        private LinearLayout viewDate;
        private TextView lblFromDate;
        private TextView lblToDate;

        private LinearLayout viewNoResult;

        private ListView tableRegistrations;
        private SwipeRefreshLayout refresher;
        private HistoryAdapter adapter;
        /// <summary>
        /// This same list instance is handed to HistoryAdapter, so it must only be cleared and
        /// refilled in place. Assigning a new list would leave the adapter showing the old one.
        /// </summary>
        private List<Registration> tableItems = new List<Registration>();

        private User user;
        private Option opt;
        /// <summary>
        /// The range sent to the server and used for local reads. It starts as the first of the
        /// current month through today and is changed by the two date handlers.
        /// </summary>
        private DateTime selectedFromDate;
        private DateTime selectedToDate;

        /// <summary>
        /// Busy flag for a load in progress. Search taps, pull to refresh and list clicks are
        /// ignored while it is true, and LoadScreen does nothing unless it is true.
        /// </summary>
        public bool loadData = false;

        #region EVENTI
        public override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            _client = new RestClient(Global.ClientApi);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Use this to return your custom view for this Fragment
            View view = inflater.Inflate(Resource.Layout.fragment_history, container, false);

            // Options are read here so the adapter can be built with them; LoadScreen reads them
            // again before each redraw.
            opt = Database.GetOptions();

            DateTime now = DateTime.Now.ToLocalTime();
            // Example: on the 17th of a month the range runs from day 1 of that month to the 17th,
            // both at midnight.
            selectedFromDate = new DateTime(now.Year, now.Month, 1);
            selectedToDate = new DateTime(now.Year, now.Month, now.Day);

            spinner = view.FindViewById<MaterialProgressBar>(Resource.Id.spinner);

            viewDate = view.FindViewById<LinearLayout>(Resource.Id.viewShadowDate);

            lblFromDate = view.FindViewById<TextView>(Resource.Id.lblFromDate);
            lblFromDate.Text = selectedFromDate.ToString("d", new CultureInfo(Global.AppLanguage));
            lblFromDate.Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");
            lblFromDate.Click += (sender, e) => {
                // Android's date picker counts months from 0, so a month of March is passed as 2;
                // DateFromHandler adds the 1 back.
                DatePickerDialog pickerFrom = new DatePickerDialog(Activity, Resource.Style.WorkerImagesTheme, DateFromHandler, selectedFromDate.Year, selectedFromDate.Month - 1, selectedFromDate.Day);
                // The picker expects milliseconds since the Unix epoch, so no date after now can
                // be picked.
                pickerFrom.DatePicker.MaxDate = (Int64)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // Moves the picker to the stored date so it opens on the current selection.
                pickerFrom.DatePicker.UpdateDate(selectedFromDate.Year, selectedFromDate.Month - 1, selectedFromDate.Day);
                pickerFrom.SetTitle("");
                pickerFrom.Show();
            };


            lblToDate = view.FindViewById<TextView>(Resource.Id.lblToDate);
            lblToDate.Text = selectedToDate.ToString("d", new CultureInfo(Global.AppLanguage));
            lblToDate.Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");
            lblToDate.Click += (sender, e) => {
                DatePickerDialog pickerTo = new DatePickerDialog(Activity, Resource.Style.WorkerImagesTheme, DateToHandler, selectedToDate.Year, selectedToDate.Month - 1, selectedToDate.Day);
                pickerTo.DatePicker.MaxDate = (Int64)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                pickerTo.DatePicker.UpdateDate(selectedToDate.Year, selectedToDate.Month - 1, selectedToDate.Day);
                pickerTo.SetTitle("");
                pickerTo.Show();
            };

            ImageButton btnSearch = view.FindViewById<ImageButton>(Resource.Id.btnSearch);
            btnSearch.Click += (sender, e) => {
                // A reversed range is refused with an alert before any load starts. Equal dates
                // are allowed and cover a single day.
                if (selectedFromDate > selectedToDate) {
                    ShowError(Resources.GetText(Resource.String.ErrorInvalidDate));
                } else {
                    // While a load is running the tap is dropped, so pressing search repeatedly
                    // does not start parallel requests.
                    if (!loadData) {
                        spinner.Visibility = ViewStates.Visible;
                        loadData = true;
                        LoadScreen();
                    }
                }
            };

            viewNoResult = view.FindViewById<LinearLayout>(Resource.Id.viewNoResult);
            viewNoResult.FindViewById<TextView>(Resource.Id.lblNoResult).Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");

            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresher);
            refresher.SetColorSchemeResources(Resource.Color.colorAccent);
            // Reaches the refresher's private circle image through Java reflection to give it the
            // progress drawable. If the field cannot be read, the exception is swallowed and the
            // default look is kept.
            try {
                Java.Lang.Reflect.Field mCircleViewField = refresher.Class.GetDeclaredField("mCircleView");
                mCircleViewField.Accessible = true;
                ImageView mCircleView = (ImageView)mCircleViewField.Get(refresher);
                mCircleView.SetBackgroundResource(Resource.Drawable.progress);
            } catch (Exception x) {

            }
            // Pull to refresh reuses the current range. Unlike the search button it neither checks
            // the date order nor shows the spinner; the refresher's own indicator is cleared when
            // the load ends.
            refresher.Refresh += (sender, e) => {
                if (!loadData) {
                    loadData = true;
                    LoadScreen();
                } else {
                    return;
                }
            };

            tableRegistrations = view.FindViewById<ListView>(Resource.Id.table);
            // Clicks are ignored during a load because tableItems is being cleared and refilled,
            // and the tapped position may no longer match a row.
            tableRegistrations.ItemClick += (sender, e) => {
                if (!loadData) {
                    Registration registration = tableItems[e.Position];

                    // Type 1 opens the worker detail screen and every other type is treated as a
                    // tool registration. Both pass the registration ID and use request code 1,
                    // which OnActivityResult checks.
                    if (registration.RegistrationType == 1) {
                        Intent intent = new Intent(Activity, typeof(DetailWorkerRegistrationActivity));
                        intent.PutExtra("RegistrationID", registration.WorkerRegistration.RegistrationID);
                        StartActivityForResult(intent, 1);
                        Activity.OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.slide_out_left);
                    } else {
                        Intent intent = new Intent(Activity, typeof(DetailToolRegistrationActivity));
                        intent.PutExtra("RegistrationID", registration.ToolRegistration.RegistrationID);
                        StartActivityForResult(intent, 1);
                        Activity.OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.slide_out_left);
                    }
                } else {
                    return;
                }
            };

            // The options given here are replaced through UpdateOptions on every load.
            adapter = new HistoryAdapter(Activity, tableItems, opt);
            tableRegistrations.Adapter = adapter;

            view.FindViewById<TextView>(Resource.Id.lblVersion).Text = Resources.GetString(Resource.String.TabAppVersion, Global.AppVersion);
            view.FindViewById<TextView>(Resource.Id.lblVersion).Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Italic.ttf");

            return view;
        }

        /// <summary>
        /// Handles the return from a detail screen that was started with request code 1.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);

            // A cancelled result, such as leaving with Back, changes nothing.
            if (resultCode == (int)Android.App.Result.Canceled) {//back
                return;
            }

            // Any non-cancelled result from a detail screen asks the host tab activity to update
            // its registrations tab. The cast fails if the host is not a TabBarActivity.
            if (requestCode == 1) {//detail view
                ((TabBarActivity)Activity).UpdateTabRegistrations();
            }
        }

        /// <summary>
        /// Runs each time the fragment starts. It reloads only if loadData is already true at that
        /// moment; otherwise LoadScreen returns at once.
        /// </summary>
        public override void OnStart() {
            base.OnStart();

            LoadScreen();
        }

        /// <summary>
        /// Shows the local rows for the selected range, then starts a server refresh. Callers set
        /// loadData to true first, and the flag stays set until the server reply or an error clears
        /// it.
        /// </summary>
        public void LoadScreen() {
            if (!loadData) {
                return;
            }

            // Without a network the saved entries are not reloaded either; the flag, the spinner
            // and the refresh indicator are reset so the user can try again.
            if (!Global.NetworkAvailable(Activity)) {
                spinner.Visibility = ViewStates.Gone;
                refresher.Refreshing = false;
                loadData = false;
                return;
            }

            // Without a stored user there is no worker number or token to send, so the load ends
            // with an error alert, which also clears the busy state.
            user = Database.GetUser();
            if (user == null) {
                ShowError(Resources.GetText(Resource.String.ErrorDatas));
                return;
            }

            // Options may have changed since the view was built, so they are read again and pushed
            // to the adapter before the redraw.
            opt = Database.GetOptions();

            // Local rows are shown right away, so the list is already filled while the server
            // request is still running.
            tableItems.Clear();
            tableItems.AddRange(Database.GetRegistrations(1, selectedFromDate, selectedToDate));

            // Activity is null when the fragment is detached. The UI update is then skipped, but
            // the server request below still starts.
            if (Activity != null) {
                Activity.RunOnUiThread(() => {
                    adapter.UpdateOptions(opt);
                    adapter.NotifyDataSetChanged();

                    // An empty range hides the list and shows the no-result panel instead.
                    if (tableItems.Count == 0) {
                        tableRegistrations.Visibility = ViewStates.Gone;
                        viewNoResult.Visibility = ViewStates.Visible;
                    } else {
                        tableRegistrations.Visibility = ViewStates.Visible;
                        viewNoResult.Visibility = ViewStates.Gone;
                    }
                });
            }

            // Started after the local display; its reply or error is what clears the spinner and
            // loadData.
            GetUpdatedRegistrations();
        }

        /// <summary>
        /// Posts the selected range with the user's credentials. On a valid reply it stores the
        /// result in the database and redraws the list if that range is still selected.
        /// </summary>
        private void GetUpdatedRegistrations() {
            // Runs on a pool thread, so every UI change from here on goes through RunOnUiThread or
            // ShowError.
            ThreadPool.QueueUserWorkItem(o => {
                RestRequest request = new RestRequest("api/app/registrations/{start_date}/{end_date}", RestSharp.Method.POST) {
                    RequestFormat = DataFormat.Json
                };
                // Dates go into the URL as eight digits, year then month then day with no
                // separators. The reply check below compares against the same format.
                request.AddUrlSegment("start_date", selectedFromDate.ToString("yyyyMMdd"));
                request.AddUrlSegment("end_date", selectedToDate.ToString("yyyyMMdd"));

                // Worker number and token are sent in a JSON body, not as URL parameters.
                AuthenticationRequest userRequest = new AuthenticationRequest {
                    WorkerNumber = user.WorkerNumber,
                    Token = user.Token
                };
                string json = JsonConvert.SerializeObject(userRequest);

                request.AddParameter("application/json", json, ParameterType.RequestBody);

                try {
                    // RestSharp calls this callback on a background thread when the request
                    // completes or fails.
                    rrah = _client.ExecuteAsync(request, response => {
                        // Once the user has left, the fragment is detached and there is no screen
                        // to show the reply on.
                        if (Activity == null) {
                            return;
                        }

                        // Only HTTP 200 is parsed. The body is expected to carry an Auth block
                        // whose Status picks the branch.
                        if (response.StatusCode == HttpStatusCode.OK) {
                            HistoryRegistrations getHistoryRegistrationsResponse = JsonConvert.DeserializeObject<HistoryRegistrations>(response.Content);
                            // Status is upper-cased, so "ok" and "OK" are handled the same. A
                            // status not listed below matches no case and nothing further happens.
                            switch (getHistoryRegistrationsResponse.Auth.Status.ToUpper()) {
                                case "OK": {
                                    ProjectHours.Shared.Result result = Database.SaveHistoryRegistrations(getHistoryRegistrationsResponse, selectedFromDate, selectedToDate);

                                    // Only refresh the list if the dates sent match the current
                                    // selection; a response for an older range is saved but not
                                    // shown, because the user may have picked new dates while the
                                    // request was running. Either way the load ends here.
                                    // Parameters[0] and [1] are the two URL segments, in the order
                                    // they were added.
                                    if (response.Request.Parameters[0].Value.ToString() == selectedFromDate.ToString("yyyyMMdd") && response.Request.Parameters[1].Value.ToString() == selectedToDate.ToString("yyyyMMdd")) {
                                        // Views must be changed on the UI thread. The rows are
                                        // re-read from the database that was just saved rather
                                        // than taken from the reply directly.
                                        Activity.RunOnUiThread(() => {
                                            tableItems.Clear();
                                            tableItems.AddRange(Database.GetRegistrations(1, selectedFromDate, selectedToDate));

                                            adapter.NotifyDataSetChanged();

                                            if (tableItems.Count == 0) {
                                                tableRegistrations.Visibility = ViewStates.Gone;
                                                viewNoResult.Visibility = ViewStates.Visible;
                                            } else {
                                                tableRegistrations.Visibility = ViewStates.Visible;
                                                viewNoResult.Visibility = ViewStates.Gone;
                                            }

                                            spinner.Visibility = ViewStates.Gone;
                                            refresher.Refreshing = false;
                                            loadData = false;
                                        });
                                    } else {
                                        // The range changed while the request was running. The
                                        // saved data is left for the next load, and only the busy
                                        // state is cleared.
                                        Activity.RunOnUiThread(() => {
                                            spinner.Visibility = ViewStates.Gone;
                                            refresher.Refreshing = false;
                                            loadData = false;
                                        });
                                    }
                                    break; 
                                }
                                // "KO" shares this block with the two credential errors; the check
                                // inside tells them apart.
                                case "KO":
                                case "INVALID_TOKEN":
                                case "INVALID_USER": {
                                    if (getHistoryRegistrationsResponse.Auth.Status.ToUpper() == "INVALID_TOKEN" || getHistoryRegistrationsResponse.Auth.Status.ToUpper() == "INVALID_USER") {
                                        Activity.RunOnUiThread(() => {
                                            // The alert cannot be dismissed without pressing OK,
                                            // so the user has to go through the logout below.
                                            Android.Support.V7.App.AlertDialog.Builder alert = new Android.Support.V7.App.AlertDialog.Builder(Activity).SetTitle(Resources.GetText(Resource.String.AlertTitle)).SetMessage(getHistoryRegistrationsResponse.Auth.Message).SetCancelable(false).SetPositiveButton("OK", (e, args) => {
                                                // Local data is deleted and the user logged out
                                                // before alarms are removed and the login screen is
                                                // opened.
                                                ProjectHours.Shared.Result logoutRes = Database.DestroyData();

                                                logoutRes = Database.LogoutUser();

                                                AlarmRemover.OnRemove(Activity);

                                                Intent intent = new Intent(Activity, typeof(LoginActivity));
                                                // These flags start the login screen in a fresh task
                                                // and clear the existing one, so Back cannot return
                                                // to this screen.
                                                intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask | ActivityFlags.ClearTop);
                                                StartActivity(intent);
                                                Activity.Finish();
                                                Activity.OverridePendingTransition(Resource.Drawable.push_right_in, Resource.Drawable.push_right_out);
                                            });
                                            alert.Show();
                                        });
                                    } else {
                                        // A "KO" status shows the server's own message, and
                                        // ShowError also ends the load.
                                        Console.WriteLine("*** ERROR HISTORY API GET REGISTRATIONS: " + getHistoryRegistrationsResponse.Auth.Message);
                                        ShowError(getHistoryRegistrationsResponse.Auth.Message);
                                    }
                                    break;
                                }
                            }
                        } else {
                            // A status code of 0 means no HTTP response arrived, so the transport
                            // status and error text are shown instead of a body.
                            if (response.StatusCode == 0) {
                                ShowError(Resources.GetText(Resource.String.ErrorTimeOut) + "\n" + Resources.GetString(Resource.String.ErrorMask, response.ResponseStatus.ToString(), response.ErrorMessage));
                                Console.WriteLine("*** ERROR HISTORY API GET REGISTRATIONS: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                            } else {
                                // Any other HTTP code shows that code together with the raw
                                // response body.
                                ShowError(Resources.GetText(Resource.String.ErrorTimeOut) + "\n" + Resources.GetString(Resource.String.ErrorMask, response.StatusCode.ToString(), response.Content));
                                Console.WriteLine("*** ERROR HISTORY API GET REGISTRATIONS: " + response.StatusCode.ToString() + " - " + response.Content);
                            }
                        }
                    });
                } catch (Exception ex) {
                    // Catches only exceptions thrown while starting the request; failures inside
                    // the callback are not handled here.
                    ShowError(Resources.GetText(Resource.String.ErrorGeneric) + "\n" + Resources.GetString(Resource.String.ErrorException, ex.Message));
                    Console.WriteLine("*** ERROR HISTORY API GET REGISTRATIONS TRY/CATCH: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Stores the picked start date, converting the 0-based e.Month, so 2 from the picker
        /// becomes March. The label is refreshed, but no load starts until search or refresh.
        /// </summary>
        private void DateFromHandler(object sender, DatePickerDialog.DateSetEventArgs e) {
            selectedFromDate = new DateTime(e.Year, e.Month + 1, e.DayOfMonth);
            lblFromDate.Text = selectedFromDate.ToString("d", new CultureInfo(Global.AppLanguage));
        }

        private void DateToHandler(object sender, DatePickerDialog.DateSetEventArgs e) {
            // Same month conversion for the end date; the order of the two dates is checked only
            // when search is pressed.
            selectedToDate = new DateTime(e.Year, e.Month + 1, e.DayOfMonth);
            lblToDate.Text = selectedToDate.ToString("d", new CultureInfo(Global.AppLanguage));
        }

        /// <summary>
        /// Shows an alert on the UI thread and ends the current load by hiding both progress
        /// indicators and clearing loadData. Every error path therefore leaves the screen ready for
        /// another search. It needs an attached Activity.
        /// </summary>
        private void ShowError(string message) {
            Activity.RunOnUiThread(() => {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), message, Activity);

                spinner.Visibility = ViewStates.Gone;
                refresher.Refreshing = false;
                loadData = false;
            });
        }
        #endregion

        #region ADAPTER
        /// <summary>
        /// Adapter over the fragment's tableItems list. Rows from the same day are grouped under
        /// one header that shows that day's totals.
        /// </summary>
        private class HistoryAdapter : BaseAdapter<Registration> {
            Android.App.Activity context;
            List<Registration> items;
            private Option opt;

            /// <summary>
            /// Keeps a reference to the caller's list rather than a copy, so the fragment's changes
            /// appear after NotifyDataSetChanged.
            /// </summary>
            public HistoryAdapter(Android.App.Activity context, List<Registration> items, Option opt) {
                this.context = context;
                this.items = items;
                this.opt = opt;
            }

            /// <summary>
            /// IDs are list positions, so they do not stay the same across reloads.
            /// </summary>
            public override long GetItemId(int position) {
                return position;
            }

            /// <summary>
            /// The registration type doubles as the view type: 1 for worker rows, 2 for tool rows.
            /// </summary>
            public override int GetItemViewType(int position) {
                return items[position].RegistrationType;
            }

            public override Registration this[int position] {
                get { return items[position]; }
            }

            public override int Count {
                get { return items.Count; }
            }

            /// <summary>
            /// Lets the fragment pass freshly read options, which decide whether tool totals appear
            /// in the day headers.
            /// </summary>
            public void UpdateOptions(Option opt) {
                this.opt = opt;
            }

            /// <summary>
            /// Reuses the recycled row when its tag holds the right holder type; otherwise it
            /// inflates the layout for the row's type. A type other than 1 or 2 matches no case,
            /// and convertView is returned as it came in.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent) {
                View view = convertView;
                int type = GetItemViewType(position);
                switch (type) {
                    case 1: {
                            WorkerViewHolder holder = null;

                            // The cast yields null when the recycled row carries a ToolViewHolder,
                            // which forces a fresh worker layout below.
                            if (view != null) {
                                holder = view.Tag as WorkerViewHolder;
                            }

                            if (holder == null) {
                                holder = new WorkerViewHolder();
                                view = context.LayoutInflater.Inflate(Resource.Layout.table_history_worker, null);
                                holder.Header = view.FindViewById<LinearLayout>(Resource.Id.viewShadowDay);
                                holder.Date = view.FindViewById<TextView>(Resource.Id.lblDate);
                                holder.TotalHoursW = view.FindViewById<TextView>(Resource.Id.lblTotalHoursWDay);
                                holder.ImgType2 = view.FindViewById<ImageView>(Resource.Id.imgType2);
                                holder.TotalHoursT = view.FindViewById<TextView>(Resource.Id.lblTotalHoursTDay);
                                holder.Site = view.FindViewById<TextView>(Resource.Id.lblSite);
                                holder.Phase = view.FindViewById<TextView>(Resource.Id.lblPhase);
                                holder.Hours = view.FindViewById<TextView>(Resource.Id.lblHours);
                                holder.ImgType = view.FindViewById<ImageView>(Resource.Id.imgType);
                                holder.Divider = view.FindViewById<LinearLayout>(Resource.Id.divider);
                                view.Tag = holder;
                            }

                            holder.Header.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MinorColor));
                            holder.Date.Text = items[position].WorkerRegistration.RegistrationDate.ToString("d", new CultureInfo(Global.AppCulture));
                            holder.Date.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
                            // A header appears on the first row and wherever the date differs from
                            // the row above, so rows from the same day must be adjacent. Example:
                            // dates A, A, B give headers on rows 0 and 2.
                            if (position == 0 || items[position].RegistrationDate != items[position - 1].RegistrationDate) {
                                holder.Header.Visibility = ViewStates.Visible;
                                // "{0:0.##}" keeps at most two decimals and drops trailing zeros:
                                // 8 prints as "8", 7.5 as "7.5" and 7.333 as "7.33".
                                holder.TotalHoursW.Text = String.Format("{0:0.##}", Database.GetWorkerDailyHours(Global.CurrentUser, items[position].RegistrationDate, 1));
                                // The tool total and its icon appear only when tool registrations
                                // are enabled in the options.
                                if (opt.ToolRegistrationsEnabled) {
                                    holder.ImgType2.Visibility = ViewStates.Visible;
                                    holder.TotalHoursT.Visibility = ViewStates.Visible;
                                    holder.TotalHoursT.Text = String.Format("{0:0.##}", Database.GetToolDailyHours(items[position].RegistrationDate, 1));
                                } else {
                                    holder.ImgType2.Visibility = ViewStates.Gone;
                                    holder.TotalHoursT.Visibility = ViewStates.Gone;
                                }
                            } else {
                                holder.Header.Visibility = ViewStates.Gone;
                            }

                            holder.Site.Text = items[position].WorkerRegistration.ConstructionSite.ConstructionSiteFormatCode + " - " + items[position].WorkerRegistration.ConstructionSite.ConstructionSiteDescription;

                            // A blank or whitespace phase code hides the phase line.
                            if (!String.IsNullOrWhiteSpace(items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode)) {
                                holder.Phase.Visibility = ViewStates.Visible;
                                holder.Phase.Text = items[position].WorkerRegistration.WorkingPhase.WorkingPhaseFormatCode + " - " + items[position].WorkerRegistration.WorkingPhase.WorkingPhaseDescription;
                            } else {
                                holder.Phase.Visibility = ViewStates.Gone;
                            }

                            // Hours use the app culture, so the decimal separator follows the
                            // app's language setting.
                            holder.Hours.Text = context.Resources.GetText(Resource.String.WorkedHours) + ": " + String.Format(new CultureInfo(Global.AppCulture), "{0:0.##}", items[position].WorkerRegistration.WorkedHours);
                            
                            holder.ImgType.SetColorFilter(Colors.ConvertToColorDROID(Colors.Green));
                            // The divider is hidden on the last row of a day and shown between
                            // same-day rows and on the final row. Example: dates A, A, B give
                            // dividers visible, hidden, visible.
                            if (position + 1 < items.Count) {
                                if (items[position].RegistrationDate != items[position + 1].RegistrationDate) {
                                    holder.Divider.Visibility = ViewStates.Gone;
                                } else {
                                    holder.Divider.Visibility = ViewStates.Visible;
                                }
                            } else {
                                holder.Divider.Visibility = ViewStates.Visible;
                            }
                            break;
                        }
                    // Tool rows mirror the worker layout, reading from ToolRegistration and adding
                    // a tool line.
                    case 2: {
                            ToolViewHolder holder = null;

                            if (view != null) {
                                holder = view.Tag as ToolViewHolder;
                            }

                            // A recycled worker row gives a null holder here, so the tool layout
                            // is inflated.
                            if (holder == null) {
                                holder = new ToolViewHolder();
                                view = context.LayoutInflater.Inflate(Resource.Layout.table_history_tool, null);
                                holder.Header = view.FindViewById<LinearLayout>(Resource.Id.viewShadowDay);
                                holder.Date = view.FindViewById<TextView>(Resource.Id.lblDate);
                                holder.TotalHoursW = view.FindViewById<TextView>(Resource.Id.lblTotalHoursWDay);
                                holder.ImgType2 = view.FindViewById<ImageView>(Resource.Id.imgType2);
                                holder.TotalHoursT = view.FindViewById<TextView>(Resource.Id.lblTotalHoursTDay);
                                holder.Site = view.FindViewById<TextView>(Resource.Id.lblSite);
                                holder.Phase = view.FindViewById<TextView>(Resource.Id.lblPhase);
                                holder.Tool = view.FindViewById<TextView>(Resource.Id.lblTool);
                                holder.Hours = view.FindViewById<TextView>(Resource.Id.lblHours);
                                holder.ImgType = view.FindViewById<ImageView>(Resource.Id.imgType);
                                holder.Divider = view.FindViewById<LinearLayout>(Resource.Id.divider);
                                view.Tag = holder;
                            }

                            holder.Header.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MinorColor));
                            holder.Date.Text = items[position].ToolRegistration.RegistrationDate.ToString("d", new CultureInfo(Global.AppCulture));
                            holder.Date.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
                            // Same day grouping as for worker rows; the header totals are the
                            // day's worker hours and, if enabled, its tool hours.
                            if (position == 0 || items[position].RegistrationDate != items[position - 1].RegistrationDate) {
                                holder.Header.Visibility = ViewStates.Visible;
                                holder.TotalHoursW.Text = String.Format("{0:0.##}", Database.GetWorkerDailyHours(Global.CurrentUser, items[position].RegistrationDate, 1));
                                if (opt.ToolRegistrationsEnabled) {
                                    holder.ImgType2.Visibility = ViewStates.Visible;
                                    holder.TotalHoursT.Visibility = ViewStates.Visible;
                                    holder.TotalHoursT.Text = String.Format("{0:0.##}", Database.GetToolDailyHours(items[position].RegistrationDate, 1));
                                } else {
                                    holder.ImgType2.Visibility = ViewStates.Gone;
                                    holder.TotalHoursT.Visibility = ViewStates.Gone;
                                }
                            } else {
                                holder.Header.Visibility = ViewStates.Gone;
                            }

                            holder.Site.Text = items[position].ToolRegistration.ConstructionSite.ConstructionSiteFormatCode + " - " + items[position].ToolRegistration.ConstructionSite.ConstructionSiteDescription;

                            if (!String.IsNullOrWhiteSpace(items[position].ToolRegistration.WorkingPhase.WorkingPhaseCode)) {
                                holder.Phase.Visibility = ViewStates.Visible;
                                holder.Phase.Text = items[position].ToolRegistration.WorkingPhase.WorkingPhaseFormatCode + " - " + items[position].ToolRegistration.WorkingPhase.WorkingPhaseDescription;
                            } else {
                                holder.Phase.Visibility = ViewStates.Gone;
                            }

                            // The tool line is the code and description joined by " - ".
                            holder.Tool.Text = items[position].ToolRegistration.Tool.ToolCode + " - " + items[position].ToolRegistration.Tool.ToolDescription;
                            holder.Hours.Text = context.Resources.GetText(Resource.String.WorkedHours) + ": " + String.Format(new CultureInfo(Global.AppCulture), "{0:0.##}", items[position].ToolRegistration.WorkedHours);
                            
                            holder.ImgType.SetColorFilter(Colors.ConvertToColorDROID(Colors.Green));
                            // Same divider rule as for worker rows.
                            if (position + 1 < items.Count) {
                                if (items[position].RegistrationDate != items[position + 1].RegistrationDate) {
                                    holder.Divider.Visibility = ViewStates.Gone;
                                } else {
                                    holder.Divider.Visibility = ViewStates.Visible;
                                }
                            } else {
                                holder.Divider.Visibility = ViewStates.Visible;
                            }
                            break;
                        }
                }

                return view;
            }
        }

        /// <summary>
        /// Holds the looked-up views of a worker row. It extends Java.Lang.Object so it can be
        /// stored in View.Tag.
        /// </summary>
        private class WorkerViewHolder : Java.Lang.Object {
            public LinearLayout Header { get; set; }
            public TextView Date { get; set; }
            public TextView TotalHoursW { get; set; }
            public ImageView ImgType2 { get; set; }
            public TextView TotalHoursT { get; set; }
            public TextView Site { get; set; }
            public TextView Phase { get; set; }
            public TextView Hours { get; set; }
            public ImageView ImgType { get; set; }
            public LinearLayout Divider { get; set; }
        }

        /// <summary>
        /// Holder for a tool row: the same views as WorkerViewHolder plus the tool label.
        /// </summary>
        private class ToolViewHolder : Java.Lang.Object {
            public LinearLayout Header { get; set; }
            public TextView Date { get; set; }
            public TextView TotalHoursW { get; set; }
            public ImageView ImgType2 { get; set; }
            public TextView TotalHoursT { get; set; }
            public TextView Site { get; set; }
            public TextView Phase { get; set; }
            public TextView Tool { get; set; }
            public TextView Hours { get; set; }
            public ImageView ImgType { get; set; }
            public LinearLayout Divider { get; set; }
        }
        #endregion
    }
}
