/*
 * A single App instance, made by the static constructor and reached through Current, owns the one
 * service connection that every caller shares. StartSynchronizeService starts the synchronization
 * service and binds to it on a background task. When the connection raises its ServiceConnected
 * event, the instance re-raises it as SynchronizeServiceConnected, and from then on
 * SynchronizeService can be read. StopSynchronizeService unbinds and stops the service, but only
 * when isBound shows that the earlier BindService call returned true.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Util;
using ProjectHours.Shared;
using static Android.App.Application;

namespace ProjectHours.Droid
{
    public class App
    {
        static Android.Content.Context Context => Android.App.Application.Context;

        /// <summary>
        /// It starts with an empty delegate so the connection handler can raise it without a null
        /// check, even when nothing has subscribed.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> SynchronizeServiceConnected = delegate { };

        /// <summary>
        /// Null until the connection has received a binder, that is until
        /// SynchronizeServiceConnected has fired.
        /// </summary>
        public SynchronizeService SynchronizeService
        {
            get
            {
                if (synchronizeServiceConnection.Binder == null)
                {
                    return null;
                }

                return synchronizeServiceConnection.Binder.Service;
            }
        }

        /// <summary>
        /// The instance constructor assigns it, so it exists once the static constructor has
        /// created Current; constructing another App would replace it for every caller.
        /// </summary>
        protected static SynchronizeServiceConnection synchronizeServiceConnection;

        static App current;
        public static App Current
        {
            get
            {
                return current;
            }
        }

        /// <summary>
        /// It holds the value BindService returned. StopSynchronizeService reads it to decide
        /// whether unbinding and stopping happen at all.
        /// </summary>
        static bool isBound;

        static App()
        {
            current = new App();
        }

        protected App()
        {
            synchronizeServiceConnection = new SynchronizeServiceConnection(null);
            synchronizeServiceConnection.ServiceConnected += (sender, e) =>
            {
                Console.WriteLine("*** APP: Service Connected");
                SynchronizeServiceConnected(this, e);
            };
        }

        public static void StartSynchronizeService()
        {
            // StartService and BindService run on a thread-pool task. The method therefore returns
            // before isBound is set, and isBound changes only when the task has run.
            Task t = new Task(() =>
            {
                Console.WriteLine("*** APP: Calling StartService");
                var task_start = new Intent(Context, typeof(SynchronizeService));
                Context.StartService(task_start);

                // Bind to service
                Console.WriteLine("*** APP: Calling service binding");
                var task_bind = new Intent(Context, typeof(SynchronizeService));
                // AutoCreate lets the bind create the service if it is not running. The binder,
                // and with it SynchronizeServiceConnected, arrives later through the connection.
                isBound = Context.BindService(task_bind, synchronizeServiceConnection, Bind.AutoCreate);
            });
            t.Start();
        }

        public static void StopSynchronizeService()
        {
            Console.WriteLine("*** APP: StopSynchronizeService");

            if (synchronizeServiceConnection != null)
            {
                // If no bind succeeded, nothing is unbound or stopped, even if StartService
                // already ran.
                if (isBound == true)
                {
                    Console.WriteLine($"*** APP: Unbinding from {nameof(SynchronizeService)}");
                    // The binder is still read after unbinding; if it was never set, the
                    // SynchronizeService getter gives null.
                    Context.UnbindService(synchronizeServiceConnection);
                    isBound = false;

                    if (Current.SynchronizeService != null)
                    {
                        Console.WriteLine($"*** APP: Stopping the {nameof(SynchronizeService)}");
                        Current.SynchronizeService.StopSelf();
                    }
                    else
                    {
                        // Not connected yet: the started service is stopped through its intent.
                        Context.StopService(new Intent(Context, typeof(SynchronizeService)));
                    }
                }
            }
        }
    }
}
