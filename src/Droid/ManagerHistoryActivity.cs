/*
 * Shows a manager's registration history for a chosen date range, grouped either by site or by
 * resource, and keeps it in step with the server. Opening the view sets the range to the current
 * month up to today. A search tap or a pull-to-refresh sets loadData and calls LoadScreen.
 * LoadScreen first fills both row lists from the local database, then GetUpdatedRegistrations
 * posts the range to the API on a pool thread. An OK reply is saved to the database and both lists
 * are re-read from it. The two nested adapters share those lists by reference, so refilling them
 * in place and notifying the adapters is enough to redraw. The popup menu only swaps which adapter
 * the ListView uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using Newtonsoft.Json;
using ProjectHours.Shared;
using RestSharp;
using XamarinBindings.MaterialProgressBar;
using Color = Android.Graphics.Color;
using IListAdapter = Android.Widget.IListAdapter;
using Fragment = Android.Support.V4.App.Fragment;
using PopupMenu = Android.Support.V7.Widget.PopupMenu;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using Result = ProjectHours.Shared.Result;

namespace ProjectHours.Droid
{
	public class ManagerHistoryActivity : Fragment
	{
		/// <summary>
		/// One client is built per fragment in OnCreate and reused for every history request.
		/// </summary>
		RestClient _client;
		/// <summary>
		/// Holds the handle returned by the most recent ExecuteAsync call.
		/// </summary>
		RestRequestAsyncHandle rrah;
		MaterialProgressBar spinner;
		LinearLayout viewDate;
		TextView lblFromDate, lblToDate;
		LinearLayout viewNoResult;
		ListView tableRegistrations;
		SwipeRefreshLayout refresher;
		PopupMenu popMenu;
		ManagerRegistrationsBySiteAdapter adapter1;
		ManagerRegistrationsByResourceAdapter adapter2;
		/// <summary>
		/// Backs the by-site adapter by reference. It must only be cleared and refilled, never
		/// reassigned, or the adapter would keep showing the old list.
		/// </summary>
		List<ManagerRegistration> tableItems1 = new List<ManagerRegistration>();
		/// <summary>
		/// Backs the by-resource adapter by reference, under the same clear-and-refill rule as
		/// tableItems1.
		/// </summary>
		List<Registration> tableItems2 = new List<Registration>();
		User user;
		Option opt;
		/// <summary>
		/// Midnight values for the chosen range. They go to the API as yyyyMMdd and are also the
		/// keys used to read cached rows.
		/// </summary>
		DateTime selectedFromDate, selectedToDate;
		/// <summary>
		/// True while a load is running. LoadScreen does nothing while it is false, and taps on
		/// rows are ignored while it is true. The load-ending paths clear it, as does ShowError.
		/// </summary>
		public bool loadData;
		/// <summary>
		/// Chooses which list and adapter are active. Row taps index into the matching list.
		/// </summary>
		bool groupBySite = true;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Global.ClientApi is the base address. Request paths in GetUpdatedRegistrations are
			// relative to it.
			_client = new RestClient(Global.ClientApi);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// The false argument lets the fragment manager attach the view itself instead of
			// adding it to container here.
			var view = inflater.Inflate(Resource.Layout.fragment_manager_history, container, false);
			// Without this, OnCreateOptionsMenu would not be called and the filter item would not
			// appear.
			HasOptionsMenu = true;

			// Options are read here so the adapters built further down have them. LoadScreen reads
			// them again on each load.
			opt = Database.GetOptions();
			DateTime now = DateTime.Now.ToLocalTime();
			// The default range runs from the 1st of the current month to today. It is reset every
			// time the view is recreated.
			selectedFromDate = new DateTime(now.Year, now.Month, 1);
			selectedToDate = new DateTime(now.Year, now.Month, now.Day);

			spinner = view.FindViewById<MaterialProgressBar>(Resource.Id.materialProgressBar);

			viewDate = view.FindViewById<LinearLayout>(Resource.Id.viewDate);
			lblFromDate = view.FindViewById<TextView>(Resource.Id.lblFromDate);
			// The "d" short-date pattern follows Global.AppLanguage, so the labels match the app
			// language rather than the device language.
			lblFromDate.Text = selectedFromDate.ToString("d", new CultureInfo(Global.AppLanguage));
			lblFromDate.Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");
			lblFromDate.Click += delegate
			{
				// DatePickerDialog months are zero-based, hence Month - 1. DateFromHandler adds
				// the 1 back.
				DatePickerDialog dateDlg = new DatePickerDialog(Activity, Resource.Style.DatePickerDialog, DateFromHandler, selectedFromDate.Year, selectedFromDate.Month - 1, selectedFromDate.Day);
				// MaxDate is in milliseconds since 1970-01-01 UTC, which keeps future days out of
				// the picker. Both ends of the range are capped at today.
				dateDlg.DatePicker.MaxDate = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
				dateDlg.DatePicker.UpdateDate(selectedFromDate.Year, selectedFromDate.Month - 1, selectedFromDate.Day);
				// An empty title removes the dialog's default date header text.
				dateDlg.SetTitle("");
				dateDlg.Show();
			};

			lblToDate = view.FindViewById<TextView>(Resource.Id.lblToDate);
			lblToDate.Text = selectedToDate.ToString("d", new CultureInfo(Global.AppLanguage));
			lblToDate.Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");
			lblToDate.Click += delegate
			{
				DatePickerDialog dateDlg = new DatePickerDialog(Activity, Resource.Style.DatePickerDialog, DateToHandler, selectedToDate.Year, selectedToDate.Month - 1, selectedToDate.Day);
				// The same cap as the from-date picker, so the range can never end in the future.
				dateDlg.DatePicker.MaxDate = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
				dateDlg.DatePicker.UpdateDate(selectedToDate.Year, selectedToDate.Month - 1, selectedToDate.Day);
				dateDlg.SetTitle("");
				dateDlg.Show();
			};

			ImageButton searchButton = view.FindViewById<ImageButton>(Resource.Id.searchButton);
			searchButton.Click += delegate
			{
				// A range whose two ends are the same day is accepted. Only a from-date later than
				// the to-date is rejected, and that goes through ShowError, which also resets the
				// loading state.
				if (selectedFromDate > selectedToDate)
				{
					ShowError(Resources.GetText(Resource.String.app_date_search_invalid));
				}
				else
				{
					// A tap during a running load is dropped, so two requests never overlap from
					// this button.
					if (!loadData)
					{
						// The button path shows the progress bar. The pull-to-refresh path below
						// relies on the refresher's own indicator instead.
						spinner.Visibility = ViewStates.Visible;
						loadData = true;
						LoadScreen();
					}
				}
			};

			viewNoResult = view.FindViewById<LinearLayout>(Resource.Id.viewNoResults);
			TextView lblNoResult = view.FindViewById<TextView>(Resource.Id.lblNoResults);
			lblNoResult.Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");

			// The refresher wraps the list. Its Refresh event is the second way a load can start.
			refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefresher);
			refresher.SetColorSchemeResources(Resource.Color.PrimaryDark);
			try
			{
				// Reaches the refresher's private circle view by reflection to give it a custom
				// background. If the field is missing or cannot be read, the exception is
				// swallowed and the refresher keeps its default look.
				Java.Lang.Reflect.Field field = refresher.Class.GetDeclaredField("mCircleView");
				field.Accessible = true;
				ImageView imageView = (ImageView)field.Get(refresher);
				imageView.SetBackgroundResource(Resource.Drawable.circle_progress_background);
			}
			catch (Exception) { }
			refresher.Refresh += delegate
			{
				// If a load is already running, the event is ignored. In that case the refresher's
				// spinner is stopped by whichever path ends the current load.
				if (!loadData)
				{
					loadData = true;
					LoadScreen();
				}
			};

			tableRegistrations = view.FindViewById<ListView>(Resource.Id.tableRegistrations);
			tableRegistrations.ItemClick += delegate (object sender, AdapterView.ItemClickEventArgs e)
			{
				// Taps are ignored while the lists may be in the middle of being cleared and
				// refilled.
				if (!loadData)
				{
					if (groupBySite)
					{
						// e.Position indexes tableItems1 here because adapter1 is the adapter
						// shown while groupBySite is true.
						ManagerRegistration registration = tableItems1[e.Position];
						// Rows whose StatusID is 0 cannot be opened, and an error alert is shown
						// instead of the detail screen.
						if ((registration.WorkerRegistration.StatusID == 0))
						{
							Alert.PresentOKAlert(Resources.GetText(Resource.String.app_error), Resources.GetText(Resource.String.app_registration_edit_select_error), Activity);
						}
						else
						{
							Intent loadRegistrations = new Intent(Activity, typeof(DetailManagerRegistrationActivity));
							// The detail screen receives only the registration ID, cast to int,
							// and loads everything else itself.
							loadRegistrations.PutExtra("UserRegistrationID", (int)registration.WorkerRegistration.UserRegistrationID);
							// Request code 1 is the one OnActivityResult checks before asking the
							// host to refresh its registrations tab.
							StartActivityForResult(loadRegistrations, 1);
							Activity.OverridePendingTransition(Resource.Animation.fade_in_fast, Resource.Animation.hold);
						}
					}
					else
					{
						Registration registration = tableItems2[e.Position];
						// A type of 1 marks a worker row. Any other value is treated as a tool row
						// and read through ToolRegistration.
						if (registration.RegistrationType == 1)
						{
							if ((registration.WorkerRegistration.StatusID == 0))
							{
								Alert.PresentOKAlert(Resources.GetText(Resource.String.app_error), Resources.GetText(Resource.String.app_registration_edit_select_error), Activity);
							}
							else
							{
								Intent loadRegistrations = new Intent(Activity, typeof(DetailManagerRegistrationActivity));
								loadRegistrations.PutExtra("UserRegistrationID", (int)registration.WorkerRegistration.UserRegistrationID);
								StartActivityForResult(loadRegistrations, 1);
								Activity.OverridePendingTransition(Resource.Animation.fade_in_fast, Resource.Animation.hold);
							}
						}
						else
						{
							// Tool rows apply the same StatusID 0 rule, using the tool
							// registration's status and ID.
							if ((registration.ToolRegistration.StatusID == 0))
							{
								Alert.PresentOKAlert(Resources.GetText(Resource.String.app_error), Resources.GetText(Resource.String.app_registration_edit_select_error), Activity);
							}
							else
							{
								Intent loadRegistrations = new Intent(Activity, typeof(DetailManagerRegistrationActivity));
								loadRegistrations.PutExtra("UserRegistrationID", (int)registration.ToolRegistration.UserRegistrationID);
								StartActivityForResult(loadRegistrations, 1);
								Activity.OverridePendingTransition(Resource.Animation.fade_in_fast, Resource.Animation.hold);
							}
						}
					}
				}
			};

			// Both adapters are built once over the shared lists. Later loads only refill those
			// lists and call NotifyDataSetChanged.
			adapter1 = new ManagerRegistrationsBySiteAdapter(Activity, tableItems1, opt);
			adapter2 = new ManagerRegistrationsByResourceAdapter(Activity, tableItems2, opt);
			// The by-site grouping is shown first, matching the initial value of groupBySite.
			tableRegistrations.Adapter = adapter1;

			// menu options
			popMenu = new PopupMenu(Activity, Activity.FindViewById<Toolbar>(Resource.Id.toolbar), (int)GravityFlags.End, 0, Resource.Style.PopupMenu);
			// The popup is anchored to the host activity's toolbar, so that toolbar must already
			// exist when this view is created.
			popMenu.Inflate(Resource.Menu.menu_history_manager);
			popMenu.MenuItemClick += delegate (object sender, PopupMenu.MenuItemClickEventArgs e)
			{
				// Checking the item keeps the menu's radio state in step with the grouping the
				// list shows.
				e.Item.SetChecked(true);

				switch (e.Item.ItemId)
				{
					// Switching adapters needs no reload, because both lists are filled on every
					// load.
					case Resource.Id.menuBySite:
						groupBySite = true;
						tableRegistrations.Adapter = adapter1;
						break;
					// Any item other than by-site selects the by-resource grouping.
					default:
						groupBySite = false;
						tableRegistrations.Adapter = adapter2;
						break;
				}
			};

			// Fills the version label by formatting Global.AppVersion into a resource string.
			view.FindViewById<TextView>(Resource.Id.lblVersion).Text = Resources.GetString(Resource.String.app_version_void, new Java.Lang.Object[] { Global.AppVersion });
			view.FindViewById<TextView>(Resource.Id.lblVersion).Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Italic.ttf");
			return view;
		}

		/// <summary>
		/// Adds the main menu and tints the filters icon white.
		/// </summary>
		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate(Resource.Menu.main, menu);

			IMenuItem filterMenu = menu.FindItem(Resource.Id.menuFilters);

			Drawable icon = filterMenu.Icon;
			// Mutate gives this drawable its own state, so the white filter does not change other
			// users of the same icon resource.
			icon.Mutate().SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
			filterMenu.SetIcon(icon);

			base.OnCreateOptionsMenu(menu, inflater);
		}

		/// <summary>
		/// The filters item only opens the grouping popup. Every item then still passes through the
		/// base handler.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.menuFilters:
					popMenu.Show();
					break;
			}

			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Refreshes the host's registrations tab after a detail screen returns without being
		/// cancelled.
		/// </summary>
		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			// A cancelled detail screen changed nothing, so nothing is refreshed.
			if (resultCode == (int)Android.App.Result.Canceled)
				return;

			// This code assumes the host activity is a TabBarActivity.
			if (requestCode == 1)
			{
				(Activity as TabBarActivity).UpdateTabRegistrations();
			}
		}

		/// <summary>
		/// Runs on every return to the foreground. LoadScreen only acts if loadData was already set
		/// to true.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			// On a first start loadData is still false, so nothing loads until a search or a
			// refresh sets it.
			LoadScreen();
		}

		/// <summary>
		/// Shows cached rows right away, then asks the API for fresh ones. The caller must set
		/// loadData to true first. The cached reads run on the calling thread.
		/// </summary>
		public void LoadScreen()
		{
			if (!loadData)
				return;

			// With no network, the load ends quietly. The indicators stop and loadData is cleared,
			// with no message and no cached rows shown.
			if (!Global.NetworkAvailable(Activity))
			{
				spinner.Visibility = ViewStates.Gone;
				refresher.Refreshing = false;
				loadData = false;
				return;
			}

			// The stored user supplies the worker number and token sent with the request, so a
			// missing user ends the load with an error.
			user = Database.GetUser();

			if (user == null)
			{
				ShowError(Resources.GetText(Resource.String.error_400_mobile));
				return;
			}

			// Options are re-read so a changed tool-registration setting shows on the next redraw.
			opt = Database.GetOptions();

			// The lists are cleared and refilled in place, because both adapters hold these exact
			// list objects.
			tableItems1.Clear();
			tableItems1.AddRange(Database.GetManagerRegistrationsBySite(1, selectedFromDate, selectedToDate));

			tableItems2.Clear();
			tableItems2.AddRange(Database.GetManagerRegistrationsByResource(1, selectedFromDate, selectedToDate));

			// Update UI
			if (Activity != null)
			{
				// Skipped when the fragment is detached. The API request below is still sent. The
				// empty-result view depends only on the by-site list, whichever grouping is
				// showing.
				Activity.RunOnUiThread(() =>
				{
					// Update the adapter
					adapter1.UpdateOptions(opt);
					// Both adapters are notified so that switching groupings later shows current
					// data without a reload.
					adapter1.NotifyDataSetChanged();
					adapter2.NotifyDataSetChanged();

					// Display No Registrations label
					if (tableItems1.Count == 0)
					{
						tableRegistrations.Visibility = ViewStates.Gone;
						viewNoResult.Visibility = ViewStates.Visible;
					}
					else
					{
						tableRegistrations.Visibility = ViewStates.Visible;
						viewNoResult.Visibility = ViewStates.Gone;
					}
				});
			}

			// Update registrations from the API
			GetUpdatedRegistrations();
		}

		/// <summary>
		/// Posts the selected range with the user's credentials and handles the reply. It reads
		/// selectedFromDate, selectedToDate and user from fields, so it must run after LoadScreen
		/// has set user.
		/// </summary>
		void GetUpdatedRegistrations()
		{
			// The request is built and started off the UI thread. All screen changes go back
			// through Activity.RunOnUiThread or ShowError.
			ThreadPool.QueueUserWorkItem(_ => 
			{
				// The dates travel in the URL path and the credentials in a JSON body, so this
				// call is a POST.
				var request = new RestRequest("api/app/registrations/manager/{start_date}/{end_date}", Method.POST)
				{
					RequestFormat = DataFormat.Json
				};
				// These two URL segments are added in this order. The callback later reads them
				// back as Parameters[0] and Parameters[1].
				request.AddUrlSegment("start_date", selectedFromDate.ToString("yyyyMMdd"));
				request.AddUrlSegment("end_date", selectedToDate.ToString("yyyyMMdd"));

				AuthenticationRequest authRequest = new AuthenticationRequest()
				{
					WorkerNumber = user.WorkerNumber,
					Token = user.Token
				};

				// The serialized AuthenticationRequest is sent as the raw request body with an
				// application/json content type.
				var JSONLogin = JsonConvert.SerializeObject(authRequest);
				request.AddParameter("application/json", JSONLogin, ParameterType.RequestBody);

				try
				{
					// The callback is not assumed to run on the UI thread. Every screen update
					// inside it is posted to the UI thread.
					rrah = _client.ExecuteAsync(request, response =>
                    {
	                    // Once the user has left, the fragment is detached and there is no screen
	                    // to show the reply on.
	                    if (Activity == null)
		                    return;

	                    // Only HTTP 200 bodies are parsed. Every other status goes to the error
	                    // branch further down.
	                    if (response.StatusCode == HttpStatusCode.OK)
	                    {
		                    HistoryManagerRegistrations deserializedResponse = JsonConvert.DeserializeObject<HistoryManagerRegistrations>(response.Content);

		                    // Upper-casing makes the status match whatever its case. A status that
		                    // matches none of the cases below is ignored.
		                    switch (deserializedResponse.Auth.Status.ToUpper())
		                    {
			                    case "OK":
				                    // API ok
				                    // Save API response and update interface
				                    Result saveResponse = Database.SaveHistoryManagerRegistrations(deserializedResponse, selectedFromDate, selectedToDate);
				                    if (saveResponse.Code != "1")
					                    Log.DebugInFile(saveResponse.ToString());

				                    // The callback may arrive after the user picked another range;
				                    // the fresh list is only shown when the request's first two
				                    // parameters still match the selected dates, so a late
				                    // response never overwrites a newer range on screen. The
				                    // response is saved to the database and the load ends either
				                    // way.
				                    if ((response.Request.Parameters[0].Value.ToString() == selectedFromDate.ToString("yyyyMMdd")) &&
						                    (response.Request.Parameters[1].Value.ToString() == selectedToDate.ToString("yyyyMMdd")))
				                    {
					                    // Both lists are read back from the database rather than
					                    // from the reply, so the screen shows exactly what was
					                    // saved.
					                    Activity.RunOnUiThread(() =>
					                    {
						                    tableItems1.Clear();
						                    tableItems1.AddRange(Database.GetManagerRegistrationsBySite(1, selectedFromDate, selectedToDate));

						                    tableItems2.Clear();
						                    tableItems2.AddRange(Database.GetManagerRegistrationsByResource(1, selectedFromDate, selectedToDate));

						                    // Update the adapter
						                    adapter1.NotifyDataSetChanged();
						                    adapter2.NotifyDataSetChanged();

						                    // Display No Registrations label
						                    if (tableItems1.Count == 0)
						                    {
							                    tableRegistrations.Visibility = ViewStates.Gone;
							                    viewNoResult.Visibility = ViewStates.Visible;
						                    }
						                    else
						                    {
							                    tableRegistrations.Visibility = ViewStates.Visible;
							                    viewNoResult.Visibility = ViewStates.Gone;
						                    }

						                    spinner.Visibility = ViewStates.Gone;
						                    refresher.Refreshing = false;
						                    loadData = false;
					                    });
				                    }
				                    else
				                    {
					                    // For a reply about an older range, only the indicators
					                    // stop. The rows for the current range stay on screen.
					                    Activity.RunOnUiThread(() =>
					                    {
						                    spinner.Visibility = ViewStates.Gone;
						                    refresher.Refreshing = false;
						                    loadData = false;
					                    });
				                    }

				                    break;

			                    // A KO status carries a message from the server. ShowError shows
			                    // it and resets the loading state.
			                    case "KO":
				                    // API returned error. Display error in a alert message.
				                    Console.WriteLine("*** ERROR MANAGER_HISTORY API GET REGISTRATIONS: " + deserializedResponse.Auth.Message);
				                    ShowError(deserializedResponse.Auth.Message);

				                    break;

			                    // An invalid token or user makes the app sign out after the user
			                    // confirms.
			                    case "INVALID_TOKEN":
			                    case "INVALID_USER":
				                    // token or user invalid
				                    Activity.RunOnUiThread(() =>
				                    {
					                    Android.Support.V7.App.AlertDialog.Builder dialog = new Android.Support.V7.App.AlertDialog.Builder(Activity);
					                    dialog.SetTitle(Resources.GetText(Resource.String.app_error));
					                    dialog.SetMessage(deserializedResponse.Auth.Message);
					                    // The dialog cannot be dismissed by tapping outside or
					                    // pressing back, so the only way forward is OK and the
					                    // sign-out.
					                    dialog.SetCancelable(false);
					                    dialog.SetPositiveButton("OK", delegate
					                    {
						                    // Local data is cleared first, then the user is logged
						                    // out. Each step's failure is only logged, so the
						                    // sign-out always goes ahead.
						                    Result deleteResponse = Database.DestroyData();

						                    if (deleteResponse.Code != "1")
						                    {
							                    Log.DebugInFile(deleteResponse.ToString());
						                    }

						                    deleteResponse = Database.LogoutUser();

						                    if (deleteResponse.Code != "1")
						                    {
							                    Log.DebugInFile(deleteResponse.ToString());
						                    }

						                    // Scheduled alarms are removed so nothing fires for
						                    // the signed-out user.
						                    AlarmRemover.OnRemove(Activity);

						                    Intent loadLogin = new Intent(Activity, typeof(LoginActivity));
						                    // ClearTask together with NewTask leaves the login
						                    // screen as the only activity in the task, so back
						                    // cannot return here.
						                    loadLogin.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask | ActivityFlags.ClearTop);
						                    StartActivity(loadLogin);
						                    Activity.Finish();
						                    Activity.OverridePendingTransition(Resource.Animation.fade_in, Resource.Animation.fade_out);
					                    });

					                    dialog.Show();
				                    });

				                    break;
		                    }
	                    }
	                    else
	                    {
		                    // API ko
		                    // error connecting to API, the request didn't even get to the api. stop process
		                    if (response.StatusCode == 0)
		                    {
			                    // A status code of 0 means no HTTP response arrived, so
			                    // RestSharp's ResponseStatus and ErrorMessage are shown instead of
			                    // a body.
			                    ShowError(Resources.GetText(Resource.String.error_300_mobile) + "\n" + Resources.GetString(Resource.String.error_code_and_description, new Java.Lang.Object[] { response.ResponseStatus.ToString(), response.ErrorMessage }));
			                    Console.WriteLine("*** ERROR MANAGER_HISTORY API GET REGISTRATIONS: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
		                    }
		                    else
		                    {
			                    // the api responded with some type of error, display the error in a alert message
			                    ShowError(Resources.GetText(Resource.String.error_300_mobile) + "\n" + Resources.GetString(Resource.String.error_code_and_description, new Java.Lang.Object[] { response.StatusCode.ToString(), response.Content }));
			                    // Any other status shows the numeric code and the raw response
			                    // body.
			                    Console.WriteLine("*** ERROR MANAGER_HISTORY API GET REGISTRATIONS: " + response.StatusCode.ToString() + " - " + response.Content);
		                    }
	                    }
                    });
				}
				catch (Exception ex)
				{
					// Catches exceptions thrown while the request is being built or started.
					// Failures after it is sent are reported through the callback instead.
					ShowError(Resources.GetText(Resource.String.error_200_mobile) + "\n" + Resources.GetString(Resource.String.error_trace, new Java.Lang.Object[] { ex.Message }));
					Console.WriteLine("*** ERROR MANAGER_HISTORY API GET REGISTRATIONS TRY/CATCH: " + ex.Message);
				}
			});
		}

		/// <summary>
		/// Stores the chosen from-date and updates its label. A new search is needed to load the
		/// new range.
		/// </summary>
		void DateFromHandler(object sender, DatePickerDialog.DateSetEventArgs e)
		{
			// The picker reports a zero-based month. For example, picking March gives e.Month 2,
			// which becomes 3 here.
			selectedFromDate = new DateTime(e.Year, e.Month + 1, e.DayOfMonth);
			lblFromDate.Text = selectedFromDate.ToString("d", new CultureInfo(Global.AppLanguage));
		}

		/// <summary>
		/// Same handling as DateFromHandler, applied to the to-date.
		/// </summary>
		void DateToHandler(object sender, DatePickerDialog.DateSetEventArgs e)
		{
			selectedToDate = new DateTime(e.Year, e.Month + 1, e.DayOfMonth);
			lblToDate.Text = selectedToDate.ToString("d", new CultureInfo(Global.AppLanguage));
		}

		/// <summary>
		/// Can be called from any thread. It shows the alert on the UI thread and resets the
		/// spinner, the refresher and loadData there, so a new load can start.
		/// </summary>
		void ShowError(string message)
		{
			Activity.RunOnUiThread(() =>
			{
				Alert.PresentOKAlert(Resources.GetText(Resource.String.app_error), message, Activity);
				spinner.Visibility = ViewStates.Gone;
				refresher.Refreshing = false;
				loadData = false;
			});
		}

		/// <summary>
		/// Draws one row per site entry. Date headers and site bars are shown only where the date
		/// or the working phase changes from the row above, so rows are expected to arrive grouped
		/// by date and phase.
		/// </summary>
		class ManagerRegistrationsBySiteAdapter : BaseAdapter<ManagerRegistration>
		{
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
			/// Positions serve as IDs, so IDs are not stable when the list is refilled.
			/// </summary>
			public override long GetItemId(int position)
			{
				return position;
			}

			public override ManagerRegistration this[int position]
			{
				get { return items[position]; }
			}

			public override int Count
			{
				get { return items.Count; }
			}

			public void UpdateOptions(Option opt)
			{
				this.opt = opt;
			}

			/// <summary>
			/// Sums the hours of all workers in every row with this date and phase code. For
			/// example, two matching rows with workers of 4 and 3.5 hours and 2 hours give 9.5.
			/// </summary>
			decimal GetWorkerDailyHoursBySite(DateTime date, string code)
			{
				decimal totalHours = 0;

				// The search covers the whole list, not only neighbouring rows, so the total holds
				// even if rows of one phase are split up.
				List<ManagerRegistration> filteredItems = items.FindAll(x => x.WorkerRegistration.RegistrationDate == date && x.WorkerRegistration.WorkingPhase.WorkingPhaseCode == code);

				foreach (ManagerRegistration registration in filteredItems)
				{
					foreach (WorkerHour worker in registration.Workers)
					{
						totalHours += worker.WorkedHours;
					}
				}

				return totalHours;
			}

			/// <summary>
			/// Works like the worker total but sums each matching row's tool hours.
			/// </summary>
			decimal GetToolDailyHoursBySite(DateTime date, string code)
			{
				decimal totalHours = 0;

				List<ManagerRegistration> filteredItems = items.FindAll(x => x.WorkerRegistration.RegistrationDate == date && x.WorkerRegistration.WorkingPhase.WorkingPhaseCode == code);

				foreach (ManagerRegistration registration in filteredItems)
				{
					foreach (ToolHour tool in registration.Tools)
					{
						totalHours += tool.WorkedHours;
					}
				}

				return totalHours;
			}

			/// <summary>
			/// Builds a by-site row, reusing a recycled view when it carries a SiteViewHolder.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				SiteViewHolder holder = null;

				var view = convertView;
				// A recycled view without a SiteViewHolder tag falls through to a fresh inflate.
				holder = view?.Tag as SiteViewHolder;

				if (holder == null)
				{
					holder = new SiteViewHolder();

					// The layout is inflated with a null parent, and the ListView attaches it.
					var view1 = context.LayoutInflater.Inflate(Resource.Layout.view_manager_registration_history_site, null);

					// header
					holder.Header = view1.FindViewById<LinearLayout>(Resource.Id.viewDate);
					holder.Date = view1.FindViewById<TextView>(Resource.Id.lblDate);

					// site 
					holder.viewSite = view1.FindViewById<LinearLayout>(Resource.Id.viewConstructionSite);
					holder.Site = view1.FindViewById<TextView>(Resource.Id.lblConstructionSite);
					holder.TotalHoursW = view1.FindViewById<TextView>(Resource.Id.lblTotalHoursW);
					holder.ImgType2 = view1.FindViewById<ImageView>(Resource.Id.imgT);
					holder.TotalHoursT = view1.FindViewById<TextView>(Resource.Id.lblTotalHoursT);

					// workers
					holder.WorkersHint = view1.FindViewById<TextView>(Resource.Id.lblWorkersHint);
					holder.Workers = view1.FindViewById<LinearLayout>(Resource.Id.viewWorkers);

					// tools
					holder.ToolsHint = view1.FindViewById<TextView>(Resource.Id.lblToolsHint);
					holder.Tools = view1.FindViewById<LinearLayout>(Resource.Id.viewTools);

					// divider
					holder.Divider = view1.FindViewById<LinearLayout>(Resource.Id.viewDivider);

					// Storing the holder in the tag lets the next recycle skip every FindViewById
					// lookup.
					view1.Tag = holder;
					view = view1;
				}

				// Colors are set on every call because a recycled view may come from any row.
				holder.Header.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MinorColor));

				holder.Date.Text = items[position].WorkerRegistration.RegistrationDate.ToString("d", new CultureInfo(Global.AppCulture));
				holder.Date.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");

				// A header is shown on the first row and wherever the date differs from the row
				// above.
				if (position == 0)
				{
					holder.Header.Visibility = ViewStates.Visible;
				}
				else if (items[position].WorkerRegistration.RegistrationDate != items[position - 1].WorkerRegistration.RegistrationDate)
				{
					holder.Header.Visibility = ViewStates.Visible;
				}
				else
				{
					holder.Header.Visibility = ViewStates.Gone;
				}

				holder.viewSite.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MainColor));

				// The bar shows the working phase's format code and description, joined by " - ".
				holder.Site.Text = items[position].WorkerRegistration.WorkingPhase.WorkingPhaseFormatCode + " - " + items[position].WorkerRegistration.WorkingPhase.WorkingPhaseDescription;

				// The site bar opens each run of rows that share a date and phase code. Only that
				// first row shows the run's totals.
				if (position == 0
						|| items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode != items[position - 1].WorkerRegistration.WorkingPhase.WorkingPhaseCode
						|| (items[position].WorkerRegistration.RegistrationDate != items[position - 1].WorkerRegistration.RegistrationDate))
				{
					holder.viewSite.Visibility = ViewStates.Visible;

					// The "0.##" format drops trailing zeros. For example, 9.5 prints as "9.5", 8
					// as "8" and 7.333 as "7.33".
					holder.TotalHoursW.Text = String.Format("{0:0.##}", GetWorkerDailyHoursBySite(items[position].WorkerRegistration.RegistrationDate, items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode));
					// Tool totals and their icon appear only when the options allow tool
					// registrations.
					if (opt.ToolRegistrationsEnabled)
					{
						holder.ImgType2.Visibility = ViewStates.Visible;
						holder.TotalHoursT.Visibility = ViewStates.Visible;
						holder.TotalHoursT.Text = String.Format("{0:0.##}", GetToolDailyHoursBySite(items[position].WorkerRegistration.RegistrationDate, items[position].WorkerRegistration.WorkingPhase.WorkingPhaseCode));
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

				// workers
				holder.WorkersHint.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
				holder.WorkersHint.Text = context.Resources.GetText(Resource.String.app_workers) + ":";
				// A recycled row still holds the previous row's worker lines, so they are removed
				// before adding new ones.
				holder.Workers.RemoveAllViews();

				foreach (WorkerHour registration in items[position].Workers)
				{
					// One split line is inflated per worker, showing the name, whole hours and
					// fractional part.
					var view2 = context.LayoutInflater.Inflate(Resource.Layout.view_manager_registration_split_item, null);
					view2.FindViewById<TextView>(Resource.Id.lblDescription).Text = string.Format("• {0} {1}", registration.Surname, registration.Name);
					view2.FindViewById<TextView>(Resource.Id.lblHour).Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
					view2.FindViewById<TextView>(Resource.Id.lblMin).Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
					// Worked hours are split at the decimal point into whole hours and a
					// fractional part. The comma is first turned into a point so either culture's
					// separator works, for example "7,50" gives "7" and "50". Adding 0.0m gives a
					// whole number one decimal place, so 8 becomes "8.0" and has a separator too.
					string workedHours = (registration.WorkedHours + 0.0m).ToString().Replace(",", ".");
					// Everything before the point becomes the hour text. For example, "7.5" gives
					// "7".
					view2.FindViewById<TextView>(Resource.Id.lblHour).Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));

					if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
						view2.FindViewById<TextView>(Resource.Id.lblMin).Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
					else
						view2.FindViewById<TextView>(Resource.Id.lblMin).Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);

					// A zero fraction such as ".0" or ".00" is hidden with Invisible rather than
					// Gone, so the hour column keeps its width and lines stay aligned.
					if (view2.FindViewById<TextView>(Resource.Id.lblMin).Text == ",00" || view2.FindViewById<TextView>(Resource.Id.lblMin).Text == ".00" || view2.FindViewById<TextView>(Resource.Id.lblMin).Text == ",0" || view2.FindViewById<TextView>(Resource.Id.lblMin).Text == ".0")
						view2.FindViewById<TextView>(Resource.Id.lblMin).Visibility = ViewStates.Invisible;
					else
						view2.FindViewById<TextView>(Resource.Id.lblMin).Visibility = ViewStates.Visible;

					// Each finished worker line is added under the workers hint.
					holder.Workers.AddView(view2);
				}

				// tools
				if (items[position].Tools.Count == 0)
				{
					// With no tools, the section is hidden. Stale child views may remain inside it
					// but are not visible.
					holder.ToolsHint.Visibility = ViewStates.Gone;
					holder.Tools.Visibility = ViewStates.Gone;
				}
				else
				{
					holder.ToolsHint.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
					holder.ToolsHint.Text = context.Resources.GetText(Resource.String.app_tools) + ":";
					holder.ToolsHint.Visibility = ViewStates.Visible;
					holder.Tools.Visibility = ViewStates.Visible;

					// Old tool lines from a recycled row are removed before refilling.
					holder.Tools.RemoveAllViews();

					foreach (ToolHour registration in items[position].Tools)
					{
						var view3 = context.LayoutInflater.Inflate(Resource.Layout.view_manager_registration_split_item, null);
						view3.FindViewById<TextView>(Resource.Id.lblDescription).Text = string.Format("• {0}", registration.ToolDescription);
						view3.FindViewById<TextView>(Resource.Id.lblHour).Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
						view3.FindViewById<TextView>(Resource.Id.lblMin).Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
						// The hours split the same way as for workers. For example, 2 becomes
						// "2.0", giving "2" and a hidden ".0".
						string workedHours = (registration.WorkedHours + 0.0m).ToString().Replace(",", ".");
						view3.FindViewById<TextView>(Resource.Id.lblHour).Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));

						if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
							view3.FindViewById<TextView>(Resource.Id.lblMin).Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
						else
							view3.FindViewById<TextView>(Resource.Id.lblMin).Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);

						if (view3.FindViewById<TextView>(Resource.Id.lblMin).Text == ",00" || view3.FindViewById<TextView>(Resource.Id.lblMin).Text == ".00" || view3.FindViewById<TextView>(Resource.Id.lblMin).Text == ",0" || view3.FindViewById<TextView>(Resource.Id.lblMin).Text == ".0")
							view3.FindViewById<TextView>(Resource.Id.lblMin).Visibility = ViewStates.Invisible;
						else
							view3.FindViewById<TextView>(Resource.Id.lblMin).Visibility = ViewStates.Visible;

						holder.Tools.AddView(view3);
					}
				}

				// divider
				if (position + 1 < items.Count)
				{
					// The divider is hidden before a date change, because the next row starts with
					// its own header. It shows between rows of the same date.
					if (items[position].WorkerRegistration.RegistrationDate != items[position + 1].WorkerRegistration.RegistrationDate)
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
					// The last row always shows its divider.
					holder.Divider.Visibility = ViewStates.Visible;
				}

				return view;
			}
		}

		/// <summary>
		/// Derives from Java.Lang.Object so it can be stored in a view's Tag.
		/// </summary>
		class SiteViewHolder : Java.Lang.Object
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
		/// Draws a flat mix of worker and tool rows. A resource bar opens each run of rows with the
		/// same date and worker or tool.
		/// </summary>
		class ManagerRegistrationsByResourceAdapter : BaseAdapter<Registration>
		{
			Activity context;
			List<Registration> items;
			Option opt;

			public ManagerRegistrationsByResourceAdapter(Activity context, List<Registration> items, Option opt)
			{
				this.context = context;
				this.items = items;
				this.opt = opt;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override Registration this[int position]
			{
				get { return items[position]; }
			}

			public override int Count
			{
				get { return items.Count; }
			}

			/// <summary>
			/// Totals the worker hours of rows with this date and worker number. Tool rows have no
			/// worker registration, so the null-conditional gives null and they never match.
			/// </summary>
			decimal GetWorkerDailyHoursByResource(DateTime date, string resource)
			{
				decimal totalHours = 0;

				List<Registration> filteredItems = items.FindAll(x => (x.RegistrationDate == date) && (x.WorkerRegistration?.WorkerNumber == resource));

				foreach (Registration registration in filteredItems)
				{
					totalHours += registration.WorkerRegistration.WorkedHours;
				}

				return totalHours;
			}

			/// <summary>
			/// Totals the tool hours of rows with this date and tool code. Worker rows drop out
			/// through the null-conditional.
			/// </summary>
			decimal GetToolDailyHoursByResource(DateTime date, string resource)
			{
				decimal totalHours = 0;

				List<Registration> filteredItems = items.FindAll(x => (x.RegistrationDate == date) && (x.ToolRegistration?.Tool.ToolCode == resource));

				foreach (Registration registration in filteredItems)
				{
					totalHours += registration.ToolRegistration.WorkedHours;
				}

				return totalHours;
			}

			/// <summary>
			/// Builds a by-resource row. Worker and tool rows share one layout and switch which
			/// icon and total they show.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				ResourceViewHolder holder = null;

				var view = convertView;
				// The same holder-in-tag reuse as the by-site adapter.
				holder = view?.Tag as ResourceViewHolder;

				if (holder == null)
				{
					holder = new ResourceViewHolder();

					var view1 = context.LayoutInflater.Inflate(Resource.Layout.view_manager_registration_history_resource, null);

					holder.Header = view1.FindViewById<LinearLayout>(Resource.Id.viewDate);
					holder.Date = view1.FindViewById<TextView>(Resource.Id.lblDate);

					holder.viewResource = view1.FindViewById<LinearLayout>(Resource.Id.viewResource);
					holder.Resource = view1.FindViewById<TextView>(Resource.Id.lblResource);
					holder.ImgType1 = view1.FindViewById<ImageView>(Resource.Id.imgV);
					holder.TotalHoursW = view1.FindViewById<TextView>(Resource.Id.lblTotalHoursW);
					holder.ImgType2 = view1.FindViewById<ImageView>(Resource.Id.imgT);
					holder.TotalHoursT = view1.FindViewById<TextView>(Resource.Id.lblTotalHoursT);
					holder.Site = view1.FindViewById<TextView>(Resource.Id.lblConstructionSite);
					holder.Hours = view1.FindViewById<TextView>(Resource.Id.lblHour);
					holder.Minutes = view1.FindViewById<TextView>(Resource.Id.lblMin);

					holder.Divider = view1.FindViewById<LinearLayout>(Resource.Id.viewDivider);

					view1.Tag = holder;
					view = view1;
				}

				holder.Header.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MinorColor));

				// Dates use Global.AppCulture here, while the range labels above use
				// Global.AppLanguage.
				holder.Date.Text = items[position].RegistrationDate.ToString("d", new CultureInfo(Global.AppCulture));
				holder.Date.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");

				// A header is shown on the first row and at each date change, as in the by-site
				// adapter.
				if (position == 0)
				{
					holder.Header.Visibility = ViewStates.Visible;
				}
				else if (items[position].RegistrationDate != items[position - 1].RegistrationDate)
				{
					holder.Header.Visibility = ViewStates.Visible;
				}
				else
				{
					holder.Header.Visibility = ViewStates.Gone;
				}

				holder.viewResource.SetBackgroundColor(Colors.ConvertToColorDROID(Colors.MainColor));

				if (items[position].RegistrationType == 1)
				{
					// worker
					if (position == 0
					    || (items[position].WorkerRegistration.WorkerNumber != items[position - 1].WorkerRegistration?.WorkerNumber)
					    || ((items[position].RegistrationDate != items[position - 1].RegistrationDate)))
					{
						// This is the first row of a worker's run. A preceding tool row yields a
						// null worker number through ?., so it counts as a change.
						holder.viewResource.Visibility = ViewStates.Visible;
						// The bar's name comes from a database lookup by worker number, made each
						// time this row is drawn.
						holder.Resource.Text = Database.GetWorkerName(items[position].WorkerRegistration.WorkerNumber);
						holder.ImgType1.Visibility = ViewStates.Visible;
						holder.TotalHoursW.Visibility = ViewStates.Visible;
						holder.ImgType2.Visibility = ViewStates.Gone;
						holder.TotalHoursT.Visibility = ViewStates.Gone;
						// The worker icon and total are shown and the tool ones hidden, so a
						// recycled tool row does not keep its tool total.
						holder.TotalHoursW.Text = String.Format("{0:0.##}", GetWorkerDailyHoursByResource(items[position].RegistrationDate, items[position].WorkerRegistration.WorkerNumber));
					}
					else
					{
						holder.viewResource.Visibility = ViewStates.Gone;
					}

					// Each row's body shows the construction site where these hours were booked.
					holder.Site.Text = items[position].WorkerRegistration.ConstructionSite.ConstructionSiteFormatCode + " - " + items[position].WorkerRegistration.ConstructionSite.ConstructionSiteDescription;

					holder.Hours.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
					holder.Minutes.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");

					// The same split into whole hours and a fraction as in the by-site adapter.
					// For example, 6.25 gives "6" and ".25".
					string workedHours = (items[position].WorkerRegistration.WorkedHours + 0.0m).ToString().Replace(",", ".");
					holder.Hours.Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));

					if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
						holder.Minutes.Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
					else
						holder.Minutes.Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);

					// Hidden zero fractions keep their space, so hours stay aligned across rows.
					if (holder.Minutes.Text == ",00" || holder.Minutes.Text == ".00" || holder.Minutes.Text == ",0" || holder.Minutes.Text == ".0")
						holder.Minutes.Visibility = ViewStates.Invisible;
					else
						holder.Minutes.Visibility = ViewStates.Visible;
				}
				else
				{
					// tool
					if (position == 0
					    || (items[position].ToolRegistration.Tool.ToolCode != items[position - 1].ToolRegistration?.Tool.ToolCode)
					    || ((items[position].RegistrationDate != items[position - 1].RegistrationDate)))
					{
						// This is the first row of a tool's run, found the same way as for workers
						// but by tool code.
						holder.viewResource.Visibility = ViewStates.Visible;
						holder.Resource.Text = items[position].ToolRegistration.Tool.ToolDescription;
						holder.ImgType1.Visibility = ViewStates.Gone;
						holder.TotalHoursW.Visibility = ViewStates.Gone;
						holder.ImgType2.Visibility = ViewStates.Visible;
						holder.TotalHoursT.Visibility = ViewStates.Visible;
						// The tool total covers every row in the list with this date and tool
						// code.
						holder.TotalHoursT.Text = String.Format("{0:0.##}", GetToolDailyHoursByResource(items[position].RegistrationDate, items[position].ToolRegistration.Tool.ToolCode));
					}
					else
					{
						holder.viewResource.Visibility = ViewStates.Gone;
					}

					// The body shows the construction site from the tool registration.
					holder.Site.Text = items[position].ToolRegistration.ConstructionSite.ConstructionSiteFormatCode + " - " + items[position].ToolRegistration.ConstructionSite.ConstructionSiteDescription;

					holder.Hours.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
					holder.Minutes.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");

					// A zero fraction is hidden below. For example, 3 becomes "3.0", giving "3"
					// and a hidden ".0".
					string workedHours = (items[position].ToolRegistration.WorkedHours + 0.0m).ToString().Replace(",", ".");
					holder.Hours.Text = workedHours.Substring(0, workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase));

					if (Global.AppCulture.Substring(0, 2).ToUpper() == "IT")
						holder.Minutes.Text = "," + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);
					else
						holder.Minutes.Text = "." + workedHours.Substring(workedHours.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) + 1);

					// Invisible rather than Gone keeps the hour column aligned.
					if (holder.Minutes.Text == ",00" || holder.Minutes.Text == ".00" || holder.Minutes.Text == ",0" || holder.Minutes.Text == ".0")
						holder.Minutes.Visibility = ViewStates.Invisible;
					else
						holder.Minutes.Visibility = ViewStates.Visible;
				}

				// divider
				if (position + 1 < items.Count)
				{
					// The divider shows only when the next row has the same date.
					if (items[position].RegistrationDate != items[position + 1].RegistrationDate)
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
					// The last row always shows its divider.
					holder.Divider.Visibility = ViewStates.Visible;
				}

				return view;
			}
		}

		/// <summary>
		/// Caches the by-resource row's views in the Tag. It derives from Java.Lang.Object for the
		/// same reason as SiteViewHolder.
		/// </summary>
		class ResourceViewHolder : Java.Lang.Object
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
