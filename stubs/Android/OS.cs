// Stand-in for Mono.Android's Android.OS: bundles, binders, handlers and the platform version.
using System;
using System.Collections.Generic;
using Android.StandIn;

namespace Android.OS
{
    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The device runs Android 8.0 (Oreo), where notification channels exist.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.O;
        }
    }

    public enum BuildVersionCodes { O = 26 }

    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal void Put(string key, object value) => values[key] = value;

        public void PutString(string key, string value) => values[key] = value;

        public void PutInt(string key, int value) => values[key] = value;

        public string GetString(string key) => values.TryGetValue(key, out object value) ? value as string : null;

        public ICollection<string> KeySet() => values.Keys;
    }

    /// <summary>Posts to the UI thread's queue.</summary>
    public class Handler : Java.Lang.Object
    {
        /// <summary>
        /// Posts always go to the host's one UI looper, whichever thread made the Handler. Android
        /// binds a Handler to the creating thread's Looper.
        /// </summary>
        public bool PostDelayed(Action action, long delayMillis)
        {
            Host.Looper.Post(action, delayMillis);
            return true;
        }
    }

    public sealed class Message : Java.Lang.Object { }
}
