/*
 * Reacts to a refreshed Firebase instance ID token by posting it, together with the current worker
 * number, to the register_device API. Registration is skipped when no user is signed in. The HTTP
 * call runs on a thread-pool thread, so the callback returns at once. Results are only logged.
 */
using System;
using Android.App;
using Firebase.Iid;
using RestSharp;
using ProjectHours.Shared;
using Newtonsoft.Json;
using System.Threading;
using System.Net;
using ProjectHours.Droid;

namespace ProjectHours.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseInstanceIdService : FirebaseInstanceIdService
    {
        public override void OnTokenRefresh()
        {
            string refreshedToken = FirebaseInstanceId.Instance.Token;
            System.Console.WriteLine("*** FIREBASE INSTANCE ID SERVICE: Refreshed token: " + refreshedToken);

            // A null, empty or whitespace user skips registration, and the token is then only
            // logged.
            if (!string.IsNullOrWhiteSpace(Global.CurrentUser))
            {
                SendRegistrationToServer(refreshedToken);
            }
        }

        void SendRegistrationToServer(string token)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                RestClient restClient = new RestClient(Global.ClientApi);
                RestRequest restRequest = new RestRequest("api/app/register_device/{register}", Method.POST)
                {
                    RequestFormat = DataFormat.Json
                };

                // Fills the {register} placeholder in the resource path from a boolean.
                restRequest.AddUrlSegment("register", true);

                AuthenticationRequest authenticationRequest = new AuthenticationRequest
                {
                    WorkerNumber = Global.CurrentUser,
                    Token = token
                };

                var json = JsonConvert.SerializeObject(authenticationRequest);
                restRequest.AddParameter("application/json", json, ParameterType.RequestBody);

                try
                {
                    // The catch only covers exceptions thrown while starting the request; failures
                    // of the request itself arrive through the callback's response.
                    restClient.ExecuteAsync(restRequest, (RestSharp.IRestResponse response) =>
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            // A status code of 0 means no HTTP response was received, so the
                            // transport status and error message are logged instead of the body.
                            if (response.StatusCode == 0)
                            {
                                System.Console.WriteLine("*** ERROR FIREBASE_INSTANCE_ID_SERVICE API POST REGISTER DEVICE: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                            }
                            else
                            {
                                System.Console.WriteLine("*** ERROR FIREBASE_INSTANCE_ID_SERVICE API POST REGISTER DEVICE: " + response.StatusCode.ToString() + " - " + response.Content);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("*** ERROR FIREBASE_INSTANCE_ID_SERVICE API POST REGISTER DEVICE TRY/CATCH: " + e.Message);
                }
            });
        }
    }
}
