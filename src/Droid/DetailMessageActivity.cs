/*
 * Shows one locally stored message and reports it as read to the server. OnCreate takes the
 * message ID from the intent, loads the message from the local database, and fills the toolbar, a
 * private or public label, the title, the date and a WebView holding the message HTML. OnStart
 * then calls LoadScreen. For an unread message, with a network and a stored user, LoadScreen sends
 * a PUT on a pool thread and calls Database.UpdateMessage only when the server's status is OK.
 * Back and Up both return the message ID as the activity result. The two nested web clients send
 * link taps and new-window requests to external apps instead of the WebView.
 */
using System;
using System.Threading;
using System.Net;
using System.Linq;
using System.Net.WebSockets;
using System.Globalization; 
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using ProjectHours.Shared;
using Newtonsoft.Json;
using RestSharp;
using Android.Graphics;
using Android.Util;
using Android.Webkit;
using Android.Content;
using Android.Graphics.Drawables;
using static Android.Support.V7.App.AppCompatActivity;
using Message = ProjectHours.Shared.Message;
using Result = ProjectHours.Shared.Result;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
// JSON https://developer.xamarin.com/recipes/android/web_services/consume_web_service/consume_a_web_service/
// JSON https://developer.xamarin.com/recipes/android/web_services/consume_web_service/parse_return_json_from_web_service/
// GET https://developer.xamarin.com/recipes/android/web_services/consume_web_service/consume_a_rest_service_with_basic_auth/
// GET https://developer.xamarin.com/recipes/android/web_services/consume_web_service/consume_a_rest_service_with_token/
// PUT https://developer.xamarin.com/recipes/android/web_services/consume_web_service/write_to_web_service_with_json/
// Complete JSON REST https://developer.xamarin.com/guides/android/advanced_topics/web_services/accessing_rest_services_with_the_restsharp_library/
// RestSharp https://www.nuget.org/packages/RestSharpUpdated/

namespace ProjectHours.Droid
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class DetailMessageActivity : AppCompatActivity
    {
        #region Variables

        // Web API
        private RestClient _client;
        /// <summary>
        /// Handle returned by the most recent ExecuteAsync call; each request replaces it.
        /// </summary>
        private RestRequestAsyncHandle rrah; 

        /// <summary>
        /// Read from the intent in OnCreate, with 0 when the extra is absent, and put back into the
        /// result intent on Back and Up.
        /// </summary>
        public int MessageID; // MessageID passed through Itent from previous page
        /// <summary>
        /// OnCreate replaces this with the database lookup, which may give null; LoadScreen tests
        /// for that case.
        /// </summary>
        private Message msg = new Message();

        User user;

        #endregion

        #region Lifecycle

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            // Set our view from the "banner_MessageTemp" layout resource
            SetContentView(Resource.Layout.banner_MessageTemp);

            // ToolBar
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarId);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = string.Empty;
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
      
            // Web API
            _client = new RestClient(Global.ClientApi);

            // A missing extra gives 0, which is then looked up like any other ID.
            MessageID = Intent.GetIntExtra("MessageID", 0);

            msg = Database.GetMessage(MessageID);
            // Unknown ID: show an error, hide the content and return before msg is used;
            // LoadScreen still runs from OnStart and returns at once.
            if(msg == null)
            {
                ShowError(Resources.GetText(Resource.String.err_MessageNotFound));
                FindViewById<ScrollView>(Resource.Id.svTemp).Visibility = ViewStates.Gone;
                return;
            }

            // The label's text and background colour follow the private flag; the same TextView is
            // looked up again for each property.
            if (msg.FlagPrivate)
            {
                FindViewById<TextView>(Resource.Id.txtIconTemp).Text = Resources.GetText(Resource.String.label_Private);
                FindViewById<TextView>(Resource.Id.txtIconTemp).SetBackgroundColor(Colors.ConvertToColorDROID(Colors.PrivateMsg));
            } else
            {
                FindViewById<TextView>(Resource.Id.txtIconTemp).Text = Resources.GetText(Resource.String.label_Public);
                FindViewById<TextView>(Resource.Id.txtIconTemp).SetBackgroundColor(Colors.ConvertToColorDROID(Colors.PublicMsg));
            }

            FindViewById<TextView>(Resource.Id.txtIconTemp).Typeface = Typeface.CreateFromAsset(Assets, "fonts/Roboto-Medium.ttf");
            FindViewById<TextView>(Resource.Id.txtTitleTemp).Typeface = Typeface.CreateFromAsset(Assets, "fonts/Roboto-Medium.ttf");

            FindViewById<TextView>(Resource.Id.txtTitleTemp).Text = msg.MessageTitle;
            // "g" formats the short date followed by the short time, in the culture named by
            // Global.AppCulture.
            FindViewById<TextView>(Resource.Id.txtDateTemp).Text = msg.MessageDate.ToString("g", new CultureInfo(Global.AppCulture));

            // The clients are set before the content loads so that taps on links in the HTML pass
            // through them. Multiple-window support makes links that ask for a new window reach
            // MyWebChromeClient.OnCreateWindow.
            FindViewById<WebView>(Resource.Id.webContentTemp).SetWebViewClient(new MyWebViewClient(this));
            FindViewById<WebView>(Resource.Id.webContentTemp).SetWebChromeClient(new MyWebChromeClient(this));
            FindViewById<WebView>(Resource.Id.webContentTemp).Settings.SetSupportMultipleWindows(true);
            // The asset base URL makes relative paths in the HTML resolve to files in the app's
            // assets folder. The history URL passed last is null.
            FindViewById<WebView>(Resource.Id.webContentTemp).LoadDataWithBaseURL("file:///android_asset/", msg.MessageHTML, "text/html", "utf-8", null);
        }

        /// <summary>
        /// Up, the Home item, does the same as OnBackPressed: the result carries MessageID and the
        /// slide animation follows Finish. The base handler is still called afterwards for every
        /// item.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Intent res = new Intent();
                    res.PutExtra("MessageID", MessageID);
                    SetResult(Android.App.Result.Ok, res);

                    this.Finish();
                    OverridePendingTransition(Resource.Animator.slideInLeft, Resource.Animator.slideOutRight);
                break;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// SetResult comes before base.OnBackPressed, which finishes the activity.
        /// OverridePendingTransition after it replaces the default exit animation.
        /// </summary>
        public override void OnBackPressed()
        {
            Intent res = new Intent();
            res.PutExtra("MessageID", MessageID);
            SetResult(Android.App.Result.Ok, res);

            base.OnBackPressed();
            OverridePendingTransition(Resource.Animator.slideInLeft, Resource.Animator.slideOutRight);
        }

        /// <summary>
        /// Runs on every start, including a return from an external browser, so LoadScreen's checks
        /// decide each time whether to send a request. msg is the object loaded in OnCreate and is
        /// not reloaded here.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            LoadScreen();
        }
        #endregion

        #region Get Remote API Data

        private void LoadScreen()
        {
            // Unknown, already read messages and offline devices skip the server call entirely;
            // nothing is queued for later.
            if (msg == null || msg.FlagRead) return;

            if (Global.NetworkAvailable(this) == false) return;
            
            // Without a stored user, the not-found error text is shown and no request is sent.
            user = Database.GetUser();
            if (user == null)
            {
                ShowError(Resources.GetText(Resource.String.err_MessageNotFound));
                return;
            }

            // Non-blocking thread (for async/Await)
            ThreadPool.QueueUserWorkItem(state =>
            {
                // The message ID travels in the URL segment, while the JSON body carries only the
                // worker number and token.
                var req = new RestRequest("api/app/messages/{message_id}", Method.PUT);
                req.RequestFormat = DataFormat.Json;
                req.AddUrlSegment("message_id", msg.MessageID.ToString());

                AuthenticationRequest authReq = new AuthenticationRequest();
                authReq.WorkerNumber = user.WorkerNumber;
                authReq.Token = user.Token;
                var json = JsonConvert.SerializeObject(authReq);
                req.AddParameter("application/json", json, ParameterType.RequestBody);

                try
                {
                    // The callback runs when the response arrives. UI work inside it goes through
                    // RunOnUiThread or ShowError, both of which post to the UI thread.
                    rrah = _client.ExecuteAsync(req, response =>
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // The status is upper-cased before matching, so "ok" and "OK" both hit
                            // the first case; any status not listed is ignored.
                            ApiResponse res = JsonConvert.DeserializeObject<ApiResponse>(response.Content);
                            switch (res.Status.ToUpper())
                            {
                                case "OK":
                                    // Only an OK status updates the local message.
                                    Result updateRes = Database.UpdateMessage(msg.MessageID);
                                break;
                                case "KO":
                                    System.Console.WriteLine($"*** ERROR DETAIL_MESSAGE API PUT MESSAGE: {res.Message}");
                                break;
                                // Both authentication failures show a dialog that cannot be
                                // cancelled. Its OK button destroys local data, logs the user out,
                                // removes alarms through AlarmRemover, and opens LoginActivity in
                                // a new task with the back stack cleared.
                                case "INVALID_TOKEN":
                                case "INVALID_USER":
                                    RunOnUiThread(() => {
                                        Android.Support.V7.App.AlertDialog.Builder AlertDialog = new Android.Support.V7.App.AlertDialog.Builder(this)
                                            .SetTitle(Resources.GetText(Resource.String.title_Error))
                                            .SetMessage(res.Message)
                                            .SetCancelable(false)
                                            .SetPositiveButton("OK", delegate {
                                                Result userDestroyDataResult = Database.DestroyData();
                                                Result userLogoutResult = Database.LogoutUser();
                                                AlarmRemover.OnRemove(this);
                                                Intent intent = new Intent(this, typeof(LoginActivity));
                                                intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.ClearTask);
                                                StartActivity(intent);
                                                this.Finish();

                                                OverridePendingTransition(Resource.Animator.slideInRight, Resource.Animator.slideOutLeft);
                                            });
                                        AlertDialog.Show();

                                    });
                                break;
                            }
                        } else
                        {
                            // A status code of 0 means no HTTP response came back, so RestSharp's
                            // ResponseStatus and ErrorMessage are shown instead of a body.
                            if(response.StatusCode == 0)
                            {
                                ShowError(Resources.GetText(Resource.String.err_Server) + "\n" + Resources.GetString(Resource.String.placeholder_ApiResponseErrorStatus, response.ResponseStatus.ToString(), response.ErrorMessage));
                                System.Console.WriteLine($"*** ERROR DETAIL_MESSAGE API PUT MESSAGE: {response.ResponseStatus.ToString()} - {response.ErrorMessage}");
                            } else
                            {
                                ShowError(Resources.GetText(Resource.String.err_Server) + "\n" + Resources.GetString(Resource.String.placeholder_ApiResponseErrorStatus, response.StatusCode.ToString(), response.Content));
                                System.Console.WriteLine($"*** ERROR DETAIL_MESSAGE API PUT MESSAGE: {response.StatusCode.ToString()} - {response.Content}");
                            }
                        }

                    });
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown while the request is being started reach this block;
                    // exceptions inside the response callback happen outside this try.
                    ShowError(Resources.GetText(Resource.String.err_ExecuteAsyncRequestFailed) + "\n" + Resources.GetString(Resource.String.placeholder_ApiRequestErrorReason, ex.Message));
                    System.Console.WriteLine($"*** ERROR DETAIL_MESSAGE API PUT MESSAGE TRY/CATCH: {ex.Message}");
                }
            });
        }

        #endregion

        #region ERRORS

        /// <summary>
        /// Posts the alert to the UI thread, so pool threads and request callbacks can call this
        /// method.
        /// </summary>
        private void ShowError(string message)
        {
            RunOnUiThread(() => {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.title_Error), message, this);
            });
        }
        #endregion

        #region CLASSES

        private class MyWebViewClient : WebViewClient
        {
            private DetailMessageActivity activity;

            public MyWebViewClient(DetailMessageActivity act)
            {
                activity = act;
            }

            //display url links in external browser of device and not in webview
            //https://stackoverflow.com/questions/1390329/opening-links-on-device-browser-with-mobile-web-app-with-phonegap
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // Only http and https links go to an external app, and the prefix comparison is
                // case-sensitive. Returning true keeps the WebView from loading them; other
                // schemes return false and load in place.
                if (url.StartsWith("http://", StringComparison.InvariantCulture) ||
                   url.StartsWith("https://", StringComparison.InvariantCulture))
                {
                    try
                    {
                        // If no app can handle the intent, StartActivity throws and the empty
                        // catch drops the exception, so the tap does nothing.
                        Intent actView = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                        activity.StartActivity(actView);
                    } catch { }
                    return true;
                }
                return false;
            }
        }

        private class MyWebChromeClient : WebChromeClient
        {
            private DetailMessageActivity activity;

            public MyWebChromeClient(DetailMessageActivity act)
            {
                activity = act;
            }

            public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Android.OS.Message resultMsg)
            {
                // The hit test's Extra holds the URL of the touched link, and it becomes the
                // intent data.
                WebView.HitTestResult result = view.GetHitTestResult();
                string data = result.Extra;
                Context context = view.Context;
                // As in MyWebViewClient, a touch that is not on a link or a link that no app
                // opens is ignored.
                try
                {
                    Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(data));
                    context.StartActivity(browserIntent);
                } catch { }
                // Returning false tells the WebView that no new window was created, so resultMsg
                // is never sent.
                return false;
            }
        }
        #endregion
    }
}
