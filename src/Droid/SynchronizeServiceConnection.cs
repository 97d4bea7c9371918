/*
 * Links an Android bound-service connection to SynchronizeService. The binder exposes the service
 * instance. Once bound, the connection records the binder, raises ServiceConnected and starts
 * synchronization on a background task using the stored worker's site-manager mode.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;

namespace ProjectHours.Droid
{
    public class SynchronizeServiceBinder : Binder
    {
        protected SynchronizeService service;

        public SynchronizeService Service
        {
            get { return service; }
        }

        public bool IsBound
        {
            get;
            set;
        }

        public SynchronizeServiceBinder(SynchronizeService service)
        {
            this.service = service;
        }
    }

    public class SynchronizeServiceConnection : Java.Lang.Object, IServiceConnection
    {
        protected SynchronizeServiceBinder binder;

        public SynchronizeServiceBinder Binder
        {
            get { return binder; }
            set { binder = value; }
        }

        /// <summary>
        /// Starting with an empty delegate lets the event be raised even when no handler is
        /// subscribed.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public SynchronizeServiceConnection(SynchronizeServiceBinder binder)
        {
            if (binder != null)
            {
                this.binder = binder;
            }
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // The cast yields null for any binder that is not a SynchronizeServiceBinder; in that
            // case the connection is left untouched and no sync starts.
            SynchronizeServiceBinder serviceBinder = service as SynchronizeServiceBinder;
            
            if (serviceBinder != null)
            {
                binder = serviceBinder;
                binder.IsBound = true;

                System.Console.WriteLine("*** SERVICE CONNECTION: OnServiceConnected Called");
                
                ServiceConnected(this, new ServiceConnectedEventArgs() { Binder = service });

                // The database read and the synchronization run off the calling thread, after
                // subscribers have already been notified.
                new System.Threading.Tasks.Task(() =>
                {
                    serviceBinder.Service.StartSynchronize(Shared.Database.GetWorker().SiteManagerMode);
                }).Start();
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            binder.IsBound = false;
            System.Console.WriteLine("*** SERVICE CONNECTION: Service unbound");
        }
    }
}
