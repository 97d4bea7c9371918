// Stand-in for Mono.Android's Android.Content, Android.Content.Res and Android.Content.PM: contexts,
// intents, resources and assets, backed by the stand-in host (Android.StandIn.Host).
using System;
using System.Collections.Generic;
using System.IO;
using Android.StandIn;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, ClearTop = 0x4000000, ClearTask = 0x8000 }

    [Flags]
    public enum Bind { AutoCreate = 1 }

    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string AlarmService = "alarm";
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string NotificationService = "notification";

        public virtual Android.Content.Res.Resources Resources => Host.Resources;

        public Android.Content.Res.AssetManager Assets => Host.Assets;

        public Context ApplicationContext => Host.ApplicationContext;

        public string PackageName => Host.PackageName;

        public Java.Lang.Object GetSystemService(string name) => Host.GetSystemService(name);

        /// <summary>The app's external files folder, under the device's data folder.</summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            string path = Path.Combine(Host.DataDirectory, "external", type ?? "");
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public virtual void StartActivity(Intent intent) => Host.StartActivity(intent, this as Android.App.Activity, null, -1);

        public ComponentName StartService(Intent service) => Host.StartService(service);

        public bool StopService(Intent service) => Host.StopService(service);

        /// <summary>
        /// The flags argument is ignored, so the service is created even without AutoCreate, and
        /// true is always returned. Android creates a service for a binding only when AutoCreate is
        /// given.
        /// </summary>
        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => Host.BindService(service, conn);

        public void UnbindService(IServiceConnection conn) => Host.UnbindService(conn);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute { }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName, string className)
        {
            PackageName = packageName;
            ClassName = className;
        }

        public string PackageName { get; }

        public string ClassName { get; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }

        public int Which { get; }
    }

    public interface IDialogInterface { }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, Android.OS.IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }

        Intent(Intent other)
        {
            Component = other.Component;
            Action = other.Action;
            Data = other.Data;
            Type = other.Type;
            Flags = other.Flags;
            extras = new Dictionary<string, object>(other.extras);
        }

        internal Intent Copy() => new Intent(this);

        /// <summary>
        /// The packageContext is ignored. Component holds the class's Type itself, unlike
        /// Mono.Android, where it is a ComponentName.
        /// </summary>
        public Intent(Context packageContext, Type type) { Component = type; }

        public Intent(string action) { Action = action; }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>The class this intent names, or null for an intent meant for another app.</summary>
        public Type Component { get; }

        public string Action { get; }

        public Android.Net.Uri Data { get; private set; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Android.OS.Bundle Extras
        {
            get
            {
                if (extras.Count == 0)
                    return null;
                var bundle = new Android.OS.Bundle();
                foreach (var extra in extras)
                    bundle.Put(extra.Key, extra.Value);
                return bundle;
            }
        }

        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }

        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }

        public Intent PutExtra(string name, string[] value) { extras[name] = value; return this; }

        internal Intent PutExtra(string name, Intent value) { extras[name] = value; return this; }

        public void RemoveExtra(string name) => extras.Remove(name);

        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out object value) && value is int number ? number : defaultValue;

        public string GetStringExtra(string name) => extras.TryGetValue(name, out object value) ? value as string : null;

        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }

        public Intent SetType(string type) { Type = type; return this; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        /// <summary>
        /// The keys differ from Android's form (act=, dat=, typ=, cmp=). Extras are printed in full
        /// here, where Android prints only "(has extras)".
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if (Component != null) parts.Add("component=" + Component.Name);
            if (Action != null) parts.Add("action=" + Action);
            if (Data != null) parts.Add("data=" + Data);
            if (Type != null) parts.Add("type=" + Type);
            foreach (var extra in extras)
                parts.Add(extra.Key + "=" + (extra.Value is string[] list ? "[" + string.Join(", ", list) : extra.Value is Intent inner ? "{" + inner : extra.Value + "") + (extra.Value is string[] ? "]" : extra.Value is Intent ? "}" : ""));
            return "Intent { " + string.Join(", ", parts) + " }";
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        /// <summary>Assets are the files under the app's Assets/ folder.</summary>
        public Stream Open(string fileName)
        {
            // A missing asset throws System.IO.FileNotFoundException here, unlike Android, which
            // throws Java.IO.FileNotFoundException.
            string path = Path.Combine(Host.AppDirectory, "Assets", fileName);
            if (!File.Exists(path))
                throw new FileNotFoundException(fileName);
            return File.OpenRead(path);
        }
    }

    public class Configuration : Java.Lang.Object
    {
        public Java.Util.Locale Locale => Host.Locale;
    }

    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        public Configuration Configuration { get; } = new Configuration();

        public Android.Util.DisplayMetrics DisplayMetrics => Host.DisplayMetrics;

        public string GetText(int id) => Host.Table.GetText(id);

        public string GetString(int id) => Host.Table.GetText(id);

        public string GetString(int id, params Java.Lang.Object[] formatArgs) => ResourceTable.JavaFormat(Host.Table.GetText(id), Unbox(formatArgs));

        public string GetQuantityString(int id, int quantity, params Java.Lang.Object[] formatArgs) => ResourceTable.JavaFormat(Host.Table.GetQuantityText(id, quantity), Unbox(formatArgs));

        /// <summary>
        /// The defPackage argument is ignored, and the lookup covers only this app's resource
        /// table.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) => Host.Table.IdOf(defType, name);

        static object[] Unbox(Java.Lang.Object[] args) => Array.ConvertAll(args ?? new Java.Lang.Object[0], arg => arg?.Unbox());
    }
}
