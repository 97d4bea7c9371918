/*
 * Signs a worker in against the web API, or skips the form when a worker is already stored
 * locally. The login posts worker number and password as JSON from a pool thread. The response
 * callback checks the HTTP status, then the service's own status, stores the returned worker and
 * opens the tabs. Every failure path goes through ShowError, which switches to the UI thread and
 * re-enables the button that was disabled at submission.
 */
using System;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using Firebase.Iid;
using Newtonsoft.Json;
using ProjectHours.Shared;
using RestSharp;
using Result = ProjectHours.Shared.Result;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Sign-in screen: worker number and password. Started by the splash and by every logout; a
    /// worker still signed in goes straight on to the tabs.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginActivity : AppCompatActivity
    {
        /// <summary>
        /// Built only when the form is shown; the stored-user path returns before it exists.
        /// </summary>
        private RestClient _client;

        EditText txtWorkerNumber;
        EditText txtPassword;
        Button btnLogin;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Every query filters on Global.CurrentUser, which only LoginUser sets otherwise.
            User user = Database.GetUser();
            // A stored worker with a number counts as signed in, and the Firebase token is
            // refreshed before the tabs open, as on a fresh login.
            if (user != null && !string.IsNullOrEmpty(user.WorkerNumber))
            {
                Global.CurrentUser = user.WorkerNumber;
                Keys.TokenFCM = FirebaseInstanceId.Instance.Token;
                OpenTabs();
                return;
            }

            SetContentView(Resource.Layout.activity_login);

            _client = new RestClient(Global.ClientApi);

            txtWorkerNumber = FindViewById<EditText>(Resource.Id.txtWorkerNumber);
            txtPassword = FindViewById<EditText>(Resource.Id.txtPassword);
            btnLogin = FindViewById<Button>(Resource.Id.btnLogin);
            btnLogin.Click += (sender, e) => SignIn();
        }

        private void SignIn()
        {
            // The worker number is trimmed but the password is sent exactly as typed, so spaces in
            // it count.
            string workerNumber = txtWorkerNumber.Text.Trim();
            string password = txtPassword.Text;

            if (string.IsNullOrEmpty(workerNumber))
            {
                ShowError(Resources.GetText(Resource.String.login_EmptyWorkerNumber));
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                ShowError(Resources.GetText(Resource.String.login_EmptyPassword));
                return;
            }
            // The checks run in order and stop at the first failure, so only one message appears.
            if (!Global.NetworkAvailable(this))
            {
                ShowError(Resources.GetText(Resource.String.general_no_connection));
                return;
            }

            // Stays disabled until ShowError re-enables it or the tabs replace this screen, so a
            // second tap cannot post a second login.
            btnLogin.Enabled = false;

            ThreadPool.QueueUserWorkItem(state =>
            {
                var req = new RestRequest("api/app/login/", Method.POST);
                req.RequestFormat = DataFormat.Json;
                var json = JsonConvert.SerializeObject(new LoginRequest { WorkerNumber = workerNumber, Password = password });
                req.AddParameter("application/json", json, ParameterType.RequestBody);

                try
                {
                    // The response callback may run off the UI thread, so every path out of it
                    // ends in ShowError or RunOnUiThread.
                    _client.ExecuteAsync(req, response =>
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            // Status 0 means no HTTP response arrived: the transport error is shown.
                            if (response.StatusCode == 0)
                                ShowError(Resources.GetText(Resource.String.err_Server) + "\n" + Resources.GetString(Resource.String.placeholder_ApiResponseErrorStatus, response.ResponseStatus.ToString(), response.ErrorMessage));
                            else
                                ShowError(Resources.GetText(Resource.String.err_Server) + "\n" + Resources.GetString(Resource.String.placeholder_ApiResponseErrorStatus, response.StatusCode.ToString(), response.Content));
                            return;
                        }

                        LoginResponse login = JsonConvert.DeserializeObject<LoginResponse>(response.Content);
                        // A refused login arrives inside a 200 response. The status is compared
                        // upper-cased, so "ok" and "Ok" also pass.
                        if (login.Auth.Status.ToUpper() != "OK")
                        {
                            ShowError(login.Auth.Message);
                            return;
                        }

                        Keys.TokenFCM = FirebaseInstanceId.Instance.Token;
                        // Persisting the worker is what lets the next start skip this form; any
                        // code other than "1" keeps the user here.
                        Result result = Database.LoginUser(login.Worker);
                        if (result.Code != "1")
                        {
                            ShowError(Resources.GetText(Resource.String.login_NotSaved));
                            return;
                        }

                        RunOnUiThread(OpenTabs);
                    });
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown while issuing the request land here; the response
                    // itself is handled in the callback.
                    ShowError(Resources.GetText(Resource.String.err_ExecuteAsyncRequestFailed) + "\n" + Resources.GetString(Resource.String.placeholder_ApiRequestErrorReason, ex.Message));
                }
            });
        }

        /// <summary>
        /// The tabs replace the login, which leaves the back stack.
        /// </summary>
        private void OpenTabs()
        {
            StartActivity(new Intent(this, typeof(TabBarActivity)));
            Finish();
            // Called after Finish, so the slide animation replaces the default transition.
            OverridePendingTransition(Resource.Animator.slideInRight, Resource.Animator.slideOutLeft);
        }

        /// <summary>
        /// Safe to call from any thread; the sign-in button is usable again.
        /// </summary>
        private void ShowError(string message)
        {
            RunOnUiThread(() =>
            {
                btnLogin.Enabled = true;
                Alert.PresentOKAlert(Resources.GetText(Resource.String.title_Error), message, this);
            });
        }
    }
}
