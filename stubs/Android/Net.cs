// Stand-in for Mono.Android's Android.Net: connectivity (the device can go offline) and Uri.
using System;
using Android.StandIn;

namespace Android.Net
{
    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>Null while the device is offline.</summary>
        public NetworkInfo ActiveNetworkInfo => Host.Online ? new NetworkInfo() : null;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public ConnectivityType Type => ConnectivityType.Wifi;
    }

    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        /// <summary>The decoded path: /sdcard/photo.jpg of file:///sdcard/photo.jpg.</summary>
        public string Path => System.Uri.TryCreate(text, UriKind.Absolute, out System.Uri uri) ? uri.LocalPath : text;

        public override string ToString() => text;
    }
}
