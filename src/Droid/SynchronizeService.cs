/*
 * Uploads locally stored registrations to a REST API from an Android service and reports progress
 * through notifications and an event. StartSynchronize posts worker registrations and then tool
 * registrations, and StartSynchronizeManager posts manager registrations instead. Both send one
 * request at a time: the calling thread queues the request on the thread pool and blocks on the
 * shared wait handle until the response callback or the catch block signals it. Each result is
 * written back to the Database with status 1 or -1 and an optional message, and failures are
 * counted for the final notification. OnDestroy clears isStarted, aborts the current request and
 * releases the wait, so the running loop can mark what is left as failed and exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using RestSharp;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Newtonsoft.Json;
using ProjectHours.Shared;
using Result = ProjectHours.Shared.Result;

namespace ProjectHours.Droid
{
    [Service]
    public class SynchronizeService : Service
    {
        /// <summary>
        /// Holds the binder created by the latest OnBind call, which is built around this service
        /// instance.
        /// </summary>
        IBinder binder;
        /// <summary>
        /// The wait handle the sync loops block on for the current request; OnDestroy also sets it
        /// so a loop blocked on a request that will never answer can move on.
        /// </summary>
        EventWaitHandle handle;
        /// <summary>
        /// Handle of the request currently in flight, kept so OnDestroy can abort it.
        /// </summary>
        RestRequestAsyncHandle rrah;
        /// <summary>
        /// Set by OnStartCommand and cleared by OnDestroy; the sync loops check it before each
        /// registration to detect that the service was stopped.
        /// </summary>
        bool isStarted;

        /// <summary>
        /// Payload of SynchronizeHandler: Expired is true when the server rejects the token or
        /// user, Error is true when the user or the registration lists can't be loaded, and both
        /// are false for progress ticks and for completion.
        /// </summary>
        public class SynchronizeEventArgs : EventArgs
        {
            public bool Expired { get; set; }
            public bool Error { get; set; }
            public string Message { get; set; }
        }

        public override void OnCreate()
        {
            base.OnCreate();

            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: OnCreate called");
        }

        /// <summary>
        /// Only records that the service is running and does not start any upload; a bound client
        /// has to call StartSynchronize itself.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: service started");

            isStarted = true;

            // NotSticky tells Android not to recreate the service if the process is killed, so an
            // interrupted sync is not resumed automatically.
            return StartCommandResult.NotSticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: Client now bound to service");

            // A new binder is built on every bind and stored in the field, so the field refers to
            // the most recent one.
            binder = new SynchronizeServiceBinder(this);
            return binder;
        }

        /// <summary>
        /// Runs on the caller's thread and blocks it until all uploads are done, so it must not be
        /// called on the UI thread; with managerMode it hands the whole job to
        /// StartSynchronizeManager.
        /// </summary>
        public void StartSynchronize(bool managerMode)
        {
            if (managerMode)
            {
                StartSynchronizeManager();
                return;
            }

            RestClient _client = new RestClient(Global.ClientApi);

            User user = Database.GetUser();

            // Without a stored user there is no token to authenticate with, so the run ends with
            // an Error event and a request to stop the service.
            if (user == null)
            {
                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = true, Message = Resources.GetText(Resource.String.error_error) });
                App.StopSynchronizeService();
                return;
            }

            List<WorkerRegistration> WorkerRegistrations = Database.GetWorkerRegistrations(-1);
            List<ToolRegistration> ToolRegistrations = Database.GetToolRegistrations(-1);

            // A null from either list query aborts the whole run, while empty lists are allowed
            // and lead straight to the finish notification.
            if (WorkerRegistrations == null || ToolRegistrations == null)
            {
                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = true, Message = Resources.GetText(Resource.String.error_error) });
                App.StopSynchronizeService();
                return;
            }

            // Clears the upload flags before sending starts; OnDestroy makes the same two calls
            // with true. The returned Result is overwritten and not checked.
            Result result = Database.UpdateWorkerRegistrationStatusForUpload(false);

            result = Database.UpdateToolRegistrationStatusForUpload(false);

            // The worker and tool counts share one progress counter, so the bar runs from 0 to 100
            // across both lists.
            int total = WorkerRegistrations.Count + ToolRegistrations.Count;
            int count = 0;
            int error = 0;

            // The same channel id is used for the progress notification and the final
            // notification, and on Android O and later a notification is only shown if its channel
            // exists.
            string CHANNEL_ID = Global.AppPackage + ".sync";

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this)
                        .SetSmallIcon(Resource.Drawable.ic_stat)
                        .SetColor(ContextCompat.GetColor(this, Resource.Color.colorPrimary))
                        .SetContentTitle(Resources.GetString(Resource.String.notification_sync))
                        .SetProgress(100, total == 0 ? 0 : 100 * count / total, false)
                        .SetContentText(Resources.GetString(Resource.String.notification_sync_partial, count, total));


            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // CHANNEL_ID MUST BE EQUAL TO THE NOTIFICATION CHANNEL YOU WANT A NOTIFICATION SENDED
                builder.SetChannelId(CHANNEL_ID);
            }

            Notification notification = builder.Build();

            NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                notificationManager.CreateNotificationChannel(new NotificationChannel(CHANNEL_ID, Resources.GetString(Resource.String.channel_sync), NotificationImportance.High));
            }

            // Notification id 0 is reused for every update and for the final message, so each post
            // replaces the previous one in the shade.
            notificationManager.Notify(0, builder.Build());

            // WORKERREGISTRATION
            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: WorkerRegistration");
            // Registrations are sent strictly one after another, because each iteration waits on
            // the handle before the next one starts.
            foreach (WorkerRegistration wr in WorkerRegistrations)
            {
                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 1");

                // IF SERVICE WAS TERMINATED
                if (!isStarted)
                {
                    System.Console.WriteLine("*** SYNCHRONIZE SERVICE: EXIT");

                    // After a stop, the registrations returned for argument 0 are all written with
                    // status -1 and added to the error count, and the loop ends. The tool loop
                    // then hits the same check on its first item.
                    List<WorkerRegistration> wrs = Database.GetWorkerRegistrations(0);

                    if (wrs != null)
                    {
                        error = error + wrs.Count;
                        foreach (WorkerRegistration wrn in wrs)
                        {
                            result = Database.UpdateWorkerRegistrationStatus(wrn.RegistrationID, -1, "");
                        }
                    }

                    break;
                }

                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 2");

                // The counter is advanced before the request is sent, so the bar shows the item
                // being uploaded. For example, with 3 items the first step gives 100*1/3 = 33,
                // then 66 and 100 by integer division. Inside the loop total is at least 1, so no
                // zero guard is needed.
                count++;
                builder.SetProgress(100, 100 * count / total, false);
                builder.SetContentText(Resources.GetString(Resource.String.notification_sync_partial, count, total));
                notificationManager.Notify(0, builder.Build());

                // A fresh AutoResetEvent is stored in the field before the work item is queued, so
                // the callback and the catch block signal the same handle the caller waits on
                // below.
                handle = new AutoResetEvent(false);

                // NON ASYNC SERVICE CALL
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // FORM
                    RestRequest request = new RestRequest("api/app/worker_registration/", Method.POST)
                    {
                        RequestFormat = DataFormat.Json
                    };

                    // The user's worker number and token go into Auth on every request, next to
                    // the registration's own worker number and its codes for site, phase and cost.
                    SyncWorkerRegistration json = new SyncWorkerRegistration
                    {
                        Auth = new AuthenticationRequest
                        {
                            WorkerNumber = user.WorkerNumber,
                            Token = user.Token
                        },
                        WorkerNumber = wr.WorkerNumber,
                        RegistrationDate = wr.RegistrationDate,
                        ConstructionSiteCode = wr.ConstructionSite.ConstructionSiteCode,
                        WorkingPhaseCode = wr.WorkingPhase.WorkingPhaseCode,
                        CostCode = wr.Cost.CostCode,
                        WorkedHours = wr.WorkedHours,
                        Notes = wr.Notes
                    };

                    // Each attachment's FilePayload is filled with the base64 of its image from
                    // the images folder. This changes the attachment objects that were loaded from
                    // Database, and they are then sent as part of the JSON.
                    foreach (Attachment an in wr.Attachments)
                    {
                        an.FilePayload = Helper.ImageToBase64(Path.Combine(Global.ImagesFolderPath, an.FileName));
                    }

                    json.Attachments = wr.Attachments;

                    string jsonString = JsonConvert.SerializeObject(json);

                    request.AddParameter("application/json", jsonString, ParameterType.RequestBody);

                    // This try only covers building and starting the request; the response lambda
                    // runs later on another thread, so its exceptions are not caught here.
                    try
                    {
                        System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 4");

                        // MAKE ASYNC CALL
                        rrah = _client.ExecuteAsync(request, response =>
                        {
                            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 5");

                            // Only an HTTP 200 body is parsed as an ApiResponse; the per-item
                            // result then depends on the Status string inside that body.
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(response.Content);

                                // Status is upper-cased, so the match ignores case.
                                switch (apiResponse.Status.ToUpper())
                                {
                                    // REGISTRATION UPLOADED
                                    case "OK":
                                        result = Database.UpdateWorkerRegistrationStatus(wr.RegistrationID, 1, "");
                                        break;

                                    // TOKEN EXPIRED, LOGOUT
                                    case "INVALID_TOKEN":
                                    // A rejected token or user raises an Expired event and asks
                                    // for the service to stop. It is not counted as an error, and
                                    // the item's status is not changed.
                                    case "INVALID_USER":
                                        SynchronizeHandler(this, new SynchronizeEventArgs { Expired = true, Error = false, Message = apiResponse.Message });
                                        App.StopSynchronizeService();
                                        break;

                                    // OTHER ERRORS
                                    default:
                                        // Any other API status counts as a failure, and the status
                                        // and message are stored on the registration as "STATUS:
                                        // message".
                                        error++;

                                        result = Database.UpdateWorkerRegistrationStatus(wr.RegistrationID, -1, apiResponse.Status + ": " + apiResponse.Message);

                                        System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST WORKER REGISTRATION: " + apiResponse.Status + " - " + apiResponse.Message);
                                        break;
                                }
                            }
                            else
                            {
                                // Any non-200 response counts as a failure and stores a "Server
                                // Error" message on the registration.
                                error++;

                                // RestSharp reports status code 0 when no HTTP response arrived at
                                // all, so the transport's ResponseStatus and ErrorMessage are
                                // recorded instead of a status code and body.
                                if (response.StatusCode == 0)
                                {
                                    result = Database.UpdateWorkerRegistrationStatus(wr.RegistrationID, -1, "Server Error " + Resources.GetString(Resource.String.error_api_response, response.ResponseStatus.ToString(), response.ErrorMessage));
                                    System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST WORKER REGISTRATION: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                                }
                                else
                                {
                                    result = Database.UpdateWorkerRegistrationStatus(wr.RegistrationID, -1, "Server Error " + Resources.GetString(Resource.String.error_api_response, response.StatusCode.ToString(), response.Content));
                                    System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST WORKER REGISTRATION: " + response.StatusCode.ToString() + " - " + response.Content);
                                }
                            }

                            // Every branch of the callback ends here, which releases the WaitOne
                            // at the end of this loop iteration.
                            handle.Set();
                        });
                    }
                    catch (Exception ex)
                    {
                        // A synchronous failure while starting the request is counted and recorded
                        // as an "App Error". The handle is also set here, since no callback will
                        // fire.
                        error++;

                        result = Database.UpdateWorkerRegistrationStatus(wr.RegistrationID, -1, "App Error " + Resources.GetString(Resource.String.error_app, ex.Message));

                        handle.Set();
                        System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST WORKER REGISTRATION TRY/CATCH: " + ex.Message);
                    }

                    return;
                });

                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 3");

                // One progress event per registration is raised once the work is queued, possibly
                // before the response arrives; subscribers get no per-item result.
                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = false, Message = string.Empty });

                // Blocks until the callback, the catch block or OnDestroy sets the handle.
                handle.WaitOne();
            }

            // TOOLREGISTRATION
            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: ToolRegistration");
            // Carries on with the same count, total and error as the worker loop. For example,
            // after 2 workers out of 4 items in all, the tool steps show 75 and then 100.
            foreach (ToolRegistration tr in ToolRegistrations)
            {
                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 1");

                // IF SERVICE WAS TERMINATED
                if (!isStarted)
                {
                    System.Console.WriteLine("*** SYNCHRONIZE SERVICE: EXIT");

                    List<ToolRegistration> trs = Database.GetToolRegistrations(0);

                    if (trs != null)
                    {
                        error = error + trs.Count;
                        foreach (ToolRegistration trn in trs)
                        {
                            result = Database.UpdateToolRegistrationStatus(trn.RegistrationID, -1, "");
                        }
                    }

                    break;
                }

                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 2");

                count++;
                builder.SetProgress(100, 100 * count / total, false);
                builder.SetContentText(Resources.GetString(Resource.String.notification_sync_partial, count, total));
                notificationManager.Notify(0, builder.Build());

                handle = new AutoResetEvent(false);

                // NON ASYNC SERVICE CALL
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // FORM
                    RestRequest request = new RestRequest("api/app/tool_registration/", Method.POST)
                    {
                        RequestFormat = DataFormat.Json
                    };

                    // Tool registrations carry no attachments; they add kind-of-work and tool
                    // codes in place of the cost code.
                    SyncToolRegistration json = new SyncToolRegistration
                    {
                        Auth = new AuthenticationRequest
                        {
                            WorkerNumber = user.WorkerNumber,
                            Token = user.Token
                        },
                        WorkerNumber = tr.WorkerNumber,
                        RegistrationDate = tr.RegistrationDate,
                        ConstructionSiteCode = tr.ConstructionSite.ConstructionSiteCode,
                        WorkingPhaseCode = tr.WorkingPhase.WorkingPhaseCode,
                        KindOfWorkCode = tr.KindOfWork.KindOfWorkCode,
                        ToolCode = tr.Tool.ToolCode,
                        WorkedHours = tr.WorkedHours,
                        Notes = tr.Notes
                    };

                    string jsonString = JsonConvert.SerializeObject(json);

                    request.AddParameter("application/json", jsonString, ParameterType.RequestBody);

                    try
                    {
                        System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 4");

                        // MAKE ASYNC CALL
                        rrah = _client.ExecuteAsync(request, response =>
                        {
                            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 5");

                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(response.Content);

                                // Same status handling as the worker loop, but results are written
                                // through UpdateToolRegistrationStatus.
                                switch (apiResponse.Status.ToUpper())
                                {
                                    // REGISTRATION UPLOADED
                                    case "OK":
                                        result = Database.UpdateToolRegistrationStatus(tr.RegistrationID, 1, "");
                                        break;

                                    // TOKEN EXPIRED, LOGOUT
                                    case "INVALID_TOKEN":
                                    case "INVALID_USER":
                                        SynchronizeHandler(this, new SynchronizeEventArgs { Expired = true, Error = false, Message = apiResponse.Message });
                                        App.StopSynchronizeService();
                                        break;

                                    // OTHER ERRORS
                                    default:
                                        error++;

                                        result = Database.UpdateToolRegistrationStatus(tr.RegistrationID, -1, apiResponse.Status + ": " + apiResponse.Message);

                                        // This log line prints the HTTP status and raw body, not
                                        // the API status and message that are stored on the
                                        // registration.
                                        System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST TOOL REGISTRATION: " + response.StatusCode.ToString() + " - " + response.Content);
                                        break;
                                }
                            }
                            else
                            {
                                // Any non-200 response counts as a failure, with the status-code-0
                                // case handled the same way as for worker registrations.
                                error++;

                                if (response.StatusCode == 0)
                                {
                                    result = Database.UpdateToolRegistrationStatus(tr.RegistrationID, -1, "Server Error " + Resources.GetString(Resource.String.error_api_response, response.ResponseStatus.ToString(), response.ErrorMessage));
                                    System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST TOOL REGISTRATION: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                                }
                                else
                                {
                                    result = Database.UpdateToolRegistrationStatus(tr.RegistrationID, -1, "Server Error " + Resources.GetString(Resource.String.error_api_response, response.StatusCode.ToString(), response.Content));
                                    System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST TOOL REGISTRATION: " + response.StatusCode.ToString() + " - " + response.Content);
                                }
                            }

                            handle.Set();
                        });
                    }
                    catch (Exception ex)
                    {
                        // Counted and recorded as an "App Error" with the exception message, and
                        // the handle is set so the loop can continue.
                        error++;

                        result = Database.UpdateToolRegistrationStatus(tr.RegistrationID, -1, "App Error " + Resources.GetString(Resource.String.error_app, ex.Message));

                        handle.Set();
                        System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST TOOL REGISTRATION TRY/CATCH: " + ex.Message);
                    }

                    return;
                });

                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 3");

                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = false, Message = string.Empty });

                // Blocks until this tool registration's request ends or the service is destroyed.
                handle.WaitOne();
            }

            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 6");

            // Final event with no error flags; it is raised even when the loops ended early
            // because the service was stopped.
            SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = false, Message = string.Empty });

            // FINISH NOTIFICATION
            builder = new NotificationCompat.Builder(this)
                        .SetSmallIcon(Resource.Drawable.ic_stat)
                        .SetColor(ContextCompat.GetColor(this, Resource.Color.colorPrimary))
                        .SetContentTitle(Resources.GetString(Resource.String.notification_sync))
                        .SetStyle(new NotificationCompat.BigTextStyle())
                        .SetAutoCancel(true)
                        .SetContentIntent(PendingIntent.GetActivity(this, 0, new Intent(), PendingIntentFlags.OneShot));

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // CHANNEL_ID MUST BE EQUAL TO THE NOTIFICATION CHANNEL YOU WANT A NOTIFICATION SENDED
                builder.SetChannelId(CHANNEL_ID);
            }

            // The finish text depends only on the error count. For example, 1 failure out of 4
            // uses the notification_sync_fail plural with quantity 1 and the arguments (1, 4).
            if (error == 0)
            {
                builder.SetContentText(Resources.GetString(Resource.String.notification_sync_ok));
                builder.SetStyle(new NotificationCompat.BigTextStyle().BigText(Resources.GetString(Resource.String.notification_sync_ok)));
            }
            else
            {
                builder.SetContentText(Resources.GetQuantityString(Resource.Plurals.notification_sync_fail, error, error, total));
                builder.SetStyle(new NotificationCompat.BigTextStyle().BigText(Resources.GetQuantityString(Resource.Plurals.notification_sync_fail, error, error, total)));
            }

            notification = builder.Build();
            // Assigning Flags replaces the whole flag set with AutoCancel alone.
            notification.Flags = NotificationFlags.AutoCancel;
            // Sound and lights go only on the final notification, not on the progress updates.
            notification.Defaults = NotificationDefaults.Sound | NotificationDefaults.Lights;

            notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                notificationManager.CreateNotificationChannel(new NotificationChannel(CHANNEL_ID, Resources.GetString(Resource.String.channel_sync), NotificationImportance.High));
            }

            notificationManager.Notify(0, notification);

            // Requests a stop once everything has been processed, which in turn leads to OnDestroy
            // if the service is stopped.
            App.StopSynchronizeService();
        }


        /// <summary>
        /// Uploads manager registrations, one request per registration, using the same blocking
        /// pattern as StartSynchronize. Each registration is keyed by its worker registration's
        /// UserRegistrationID, and .Value throws if that id is null.
        /// </summary>
        public void StartSynchronizeManager()
        {
            RestClient _client = new RestClient(Global.ClientApi);

            User user = Database.GetUser();

            if (user == null)
            {
                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = true, Message = Resources.GetText(Resource.String.error_error) });
                App.StopSynchronizeService();
                return;
            }

            // Only manager registrations are loaded here; worker and tool lists are not sent by
            // this path.
            List<ManagerRegistration> ManagerRegistrations = Database.GetManagerRegistrations(-1);

            if (ManagerRegistrations == null)
            {
                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = true, Message = Resources.GetText(Resource.String.error_error) });
                App.StopSynchronizeService();
                return;
            }

            // Makes the same two upload-flag calls as StartSynchronize, passing false.
            Result result = Database.UpdateWorkerRegistrationStatusForUpload(false);

            result = Database.UpdateToolRegistrationStatusForUpload(false);

            // Progress counts manager registrations only, so with 4 of them the bar moves 25, 50,
            // 75, 100.
            int total = ManagerRegistrations.Count;
            int count = 0;
            int error = 0;

            string CHANNEL_ID = Global.AppPackage + ".sync";

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this)
                        .SetSmallIcon(Resource.Drawable.ic_stat)
                        .SetColor(ContextCompat.GetColor(this, Resource.Color.colorPrimary))
                        .SetContentTitle(Resources.GetString(Resource.String.notification_sync))
                        .SetProgress(100, total == 0 ? 0 : 100 * count / total, false)
                        .SetContentText(Resources.GetString(Resource.String.notification_sync_partial, count, total));


            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // CHANNEL_ID MUST BE EQUAL TO THE NOTIFICATION CHANNEL YOU WANT A NOTIFICATION SENDED
                builder.SetChannelId(CHANNEL_ID);
            }

            Notification notification = builder.Build();

            NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                notificationManager.CreateNotificationChannel(new NotificationChannel(CHANNEL_ID, Resources.GetString(Resource.String.channel_sync), NotificationImportance.High));
            }

            notificationManager.Notify(0, builder.Build());

            // MANAGERREGISTRATION
            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: ManagerRegistration");
            foreach (ManagerRegistration mr in ManagerRegistrations)
            {
                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 1");

                // IF SERVICE WAS TERMINATED
                if (!isStarted)
                {
                    System.Console.WriteLine("*** SYNCHRONIZE SERVICE: EXIT");

                    // On a stop, the remaining manager registrations returned for argument 0 are
                    // marked -1 and counted as errors, and the loop ends.
                    List<ManagerRegistration> mrs = Database.GetManagerRegistrations(0);

                    if (mrs != null)
                    {
                        error = error + mrs.Count;
                        foreach (ManagerRegistration mrr in mrs)
                        {
                            result = Database.UpdateManagerRegistrationStatus(mrr.WorkerRegistration.UserRegistrationID.Value, -1, "");
                        }
                    }

                    break;
                }

                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 2");

                count++;
                builder.SetProgress(100, 100 * count / total, false);
                builder.SetContentText(Resources.GetString(Resource.String.notification_sync_partial, count, total));
                notificationManager.Notify(0, builder.Build());

                handle = new AutoResetEvent(false);

                // NON ASYNC SERVICE CALL
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // FORM
                    RestRequest request = new RestRequest("api/app/manager_registration/", Method.POST)
                    {
                        RequestFormat = DataFormat.Json
                    };

                    // The body nests the worker registration data under WorkerRegistration and
                    // adds the Workers and Tools lists taken as they are from the manager
                    // registration; Auth holds the user's credentials.
                    SyncManagerRegistration syncJSON = new SyncManagerRegistration
                    {
                        Auth = new AuthenticationRequest
                        {
                            WorkerNumber = user.WorkerNumber,
                            Token = user.Token
                        }
                    };

                    // Unlike the worker loop, this payload sends start and end times and no worker
                    // number or worked hours.
                    SyncWorkerRegistration workerRegistrationJSON = new SyncWorkerRegistration
                    {
                        RegistrationDate = mr.WorkerRegistration.RegistrationDate,
                        ConstructionSiteCode = mr.WorkerRegistration.ConstructionSite.ConstructionSiteCode,
                        WorkingPhaseCode = mr.WorkerRegistration.WorkingPhase.WorkingPhaseCode,
                        CostCode = mr.WorkerRegistration.Cost.CostCode,
                        StartTime = mr.WorkerRegistration.StartTime,
                        EndTime = mr.WorkerRegistration.EndTime,
                        Notes = mr.WorkerRegistration.Notes
                    };

                    // The images are read into base64 on the thread-pool thread just before
                    // serialization, as in the worker loop.
                    foreach (Attachment an in mr.WorkerRegistration.Attachments)
                    {
                        an.FilePayload = Helper.ImageToBase64(Path.Combine(Global.ImagesFolderPath, an.FileName));
                    }

                    workerRegistrationJSON.Attachments = mr.WorkerRegistration.Attachments;
                    syncJSON.WorkerRegistration = workerRegistrationJSON;

                    syncJSON.Workers = mr.Workers;
                    syncJSON.Tools = mr.Tools;

                    string jsonString = JsonConvert.SerializeObject(syncJSON);

                    request.AddParameter("application/json", jsonString, ParameterType.RequestBody);

                    try
                    {
                        System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 4");

                        // MAKE ASYNC CALL
                        rrah = _client.ExecuteAsync(request, response =>
                        {
                            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 5");

                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(response.Content);

                                // Same status handling as the other loops, but results are written
                                // through UpdateManagerRegistrationStatus.
                                switch (apiResponse.Status.ToUpper())
                                {
                                    // REGISTRATION UPLOADED
                                    case "OK":
                                        result = Database.UpdateManagerRegistrationStatus(mr.WorkerRegistration.UserRegistrationID.Value, 1, "");
                                        break;

                                    // TOKEN EXPIRED, LOGOUT
                                    case "INVALID_TOKEN":
                                    case "INVALID_USER":
                                        // An Expired event and a stop request; the item is not
                                        // counted as an error and keeps its status.
                                        SynchronizeHandler(this, new SynchronizeEventArgs { Expired = true, Error = false, Message = apiResponse.Message });
                                        App.StopSynchronizeService();
                                        break;

                                    // OTHER ERRORS
                                    default:
                                        error++;

                                        result = Database.UpdateManagerRegistrationStatus(mr.WorkerRegistration.UserRegistrationID.Value, -1, apiResponse.Status + ": " + apiResponse.Message);

                                        System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST MANAGER REGISTRATION: " + apiResponse.Status + " - " + apiResponse.Message);
                                        break;
                                }
                            }
                            else
                            {
                                error++;

                                // Status code 0 again means no HTTP response, so the transport
                                // error is recorded.
                                if (response.StatusCode == 0)
                                {
                                    result = Database.UpdateManagerRegistrationStatus(mr.WorkerRegistration.UserRegistrationID.Value, -1, "Server Error " + Resources.GetString(Resource.String.error_api_response, response.ResponseStatus.ToString(), response.ErrorMessage));
                                    System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST MANAGER REGISTRATION: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
                                }
                                else
                                {
                                    result = Database.UpdateManagerRegistrationStatus(mr.WorkerRegistration.UserRegistrationID.Value, -1, "Server Error " + Resources.GetString(Resource.String.error_api_response, response.StatusCode.ToString(), response.Content));
                                    System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST MANAGER REGISTRATION: " + response.StatusCode.ToString() + " - " + response.Content);
                                }
                            }

                            handle.Set();
                        });
                    }
                    catch (Exception ex)
                    {
                        error++;

                        // A synchronous failure while starting the request is recorded as "App
                        // Error", and the handle is released so the caller is not stuck.
                        result = Database.UpdateManagerRegistrationStatus(mr.WorkerRegistration.UserRegistrationID.Value, -1, "App Error " + Resources.GetString(Resource.String.error_app, ex.Message));

                        handle.Set();
                        System.Console.WriteLine("*** ERROR SYNCHRONIZE SERVICE API POST MANAGER REGISTRATION TRY/CATCH: " + ex.Message);
                    }

                    return;
                });

                System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 3");

                SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = false, Message = string.Empty });

                // One manager registration in flight at a time; this waits for its callback, the
                // catch block or OnDestroy.
                handle.WaitOne();
            }

            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: STEP 6");

            SynchronizeHandler(this, new SynchronizeEventArgs { Expired = false, Error = false, Message = string.Empty });

            // FINISH NOTIFICATION
            builder = new NotificationCompat.Builder(this)
                        .SetSmallIcon(Resource.Drawable.ic_stat)
                        .SetColor(ContextCompat.GetColor(this, Resource.Color.colorPrimary))
                        .SetContentTitle(Resources.GetString(Resource.String.notification_sync))
                        .SetStyle(new NotificationCompat.BigTextStyle())
                        .SetAutoCancel(true)
                        .SetContentIntent(PendingIntent.GetActivity(this, 0, new Intent(), PendingIntentFlags.OneShot));

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // CHANNEL_ID MUST BE EQUAL TO THE NOTIFICATION CHANNEL YOU WANT A NOTIFICATION SENDED
                builder.SetChannelId(CHANNEL_ID);
            }

            // The finish text is picked from the error count against the number of manager
            // registrations.
            if (error == 0)
            {
                builder.SetContentText(Resources.GetString(Resource.String.notification_sync_ok));
                builder.SetStyle(new NotificationCompat.BigTextStyle().BigText(Resources.GetString(Resource.String.notification_sync_ok)));
            }
            else
            {
                builder.SetContentText(Resources.GetQuantityString(Resource.Plurals.notification_sync_fail, error, error, total));
                builder.SetStyle(new NotificationCompat.BigTextStyle().BigText(Resources.GetQuantityString(Resource.Plurals.notification_sync_fail, error, error, total)));
            }

            notification = builder.Build();
            notification.Flags = NotificationFlags.AutoCancel;
            notification.Defaults = NotificationDefaults.Sound | NotificationDefaults.Lights;

            notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                notificationManager.CreateNotificationChannel(new NotificationChannel(CHANNEL_ID, Resources.GetString(Resource.String.channel_sync), NotificationImportance.High));
            }

            notificationManager.Notify(0, notification);

            // Requests a stop at the end of the manager run, the same as the worker and tool path.
            App.StopSynchronizeService();
        }

        /// <summary>
        /// Stops a running sync: clearing the flag makes the loop stop at its next check, aborting
        /// the request cuts off the network call, and setting the handle wakes a thread blocked in
        /// WaitOne.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            System.Console.WriteLine("*** SYNCHRONIZE SERVICE: service has been terminated");

            // Cleared first, so that when the blocked loop wakes up it already sees the stop and
            // takes its exit branch.
            isStarted = false;

            if (rrah != null)
            {
                // Aborts only the most recent request started; it does nothing to requests that
                // have already finished.
                rrah.Abort();
            }

            if (handle != null)
            {
                // Releases the handle of the current iteration, or of the last one if the loop has
                // already ended.
                handle.Set();
            }

            // IF SERVICE WAS TERMINATED - BACK TO PENDING SYNCHRONIZE
            Result result = Database.UpdateWorkerRegistrationStatusForUpload(true);

            // The upload flags for worker and tool registrations are set back with true; this runs
            // after the manager path as well.
            result = Database.UpdateToolRegistrationStatusForUpload(true);
        }


        public void Test()
        {

        }


        /// <summary>
        /// Starts out with an empty delegate, so raising the event with no subscribers doesn't
        /// throw. Handlers may be called from the sync thread or from the response callback thread.
        /// </summary>
        public event EventHandler<SynchronizeEventArgs> SynchronizeHandler = delegate { };
    }
}
