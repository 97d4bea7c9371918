using System;
using Android.OS;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Carries the binder of the synchronize service once it is connected.
    /// </summary>
    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }
}
