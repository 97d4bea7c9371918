// Stand-in for the rest of Mono.Android (Android.Util, Android.Runtime, Android.Resource, Java.Util)
// and for the bound Java libraries the app uses: Firebase messaging, MaterialSearchView and
// MaterialProgressBar. Namespaces the app imports without using get one placeholder type each.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
            public const int SimpleSpinnerItem = 17367048;
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }
}

namespace Android.Runtime
{
    /// <summary>Names the app's generated Resource class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Java.Util
{
    public enum CalendarField { Year = 1, Month = 2, DayOfMonth = 5, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14 }

    /// <summary>A calendar in the device's local time.</summary>
    public class Calendar : Java.Lang.Object
    {
        DateTime time = DateTime.Now;

        public static Calendar Instance => new Calendar();

        public long TimeInMillis
        {
            get => new DateTimeOffset(time).ToUnixTimeMilliseconds();
            set => time = DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime;
        }

        /// <summary>month is 0-based, as in Java.</summary>
        public void Set(int year, int month, int date) => time = new DateTime(year, 1, 1, time.Hour, time.Minute, time.Second, time.Millisecond).AddMonths(month).AddDays(date - 1);

        /// <summary>
        /// Only HourOfDay and Minute are handled here, and any other field throws
        /// NotSupportedException, whereas Java's Calendar sets every field.
        /// </summary>
        public void Set(CalendarField field, int value)
        {
            switch (field)
            {
                case CalendarField.HourOfDay: time = time.Date.AddHours(value).AddMinutes(time.Minute).AddSeconds(time.Second).AddMilliseconds(time.Millisecond); break;
                case CalendarField.Minute: time = time.Date.AddHours(time.Hour).AddMinutes(value).AddSeconds(time.Second).AddMilliseconds(time.Millisecond); break;
                default: throw new NotSupportedException(field.ToString());
            }
        }
    }

    public class Locale : Java.Lang.Object
    {
        public Locale(string language, string country)
        {
            Language = language;
            Country = country;
        }

        public string Language { get; }

        public string Country { get; }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>The device's messaging token; the device can refresh it.</summary>
        public string Token => Host.MessagingToken;
    }

    public class FirebaseInstanceIdService : Service
    {
        public virtual void OnTokenRefresh() { }

        public override Android.OS.IBinder OnBind(Intent intent) => null;
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }

        public override Android.OS.IBinder OnBind(Intent intent) => null;
    }

    public class RemoteMessage : Java.Lang.Object
    {
        readonly Notification notification;

        public RemoteMessage(string from, IDictionary<string, string> data, Notification notification)
        {
            From = from;
            Data = data;
            this.notification = notification;
        }

        public string From { get; }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => notification;

        public class Notification : Java.Lang.Object
        {
            public Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }

            public string Body { get; }
        }
    }
}

namespace Com.Materialsearchview
{
    /// <summary>A search bar over the toolbar: opened from its menu item, it reports the typed query.</summary>
    public class MaterialSearchView : Android.Widget.FrameLayout
    {
        IOnQueryTextListener queryListener;
        ISearchViewListener searchListener;

        public MaterialSearchView(Context context) : base(context) { Visibility = ViewStates.Gone; }

        public interface IOnQueryTextListener
        {
            bool OnQueryTextChange(string newText);
            bool OnQueryTextSubmit(string query);
        }

        public interface ISearchViewListener
        {
            void OnSearchViewClosed();
            void OnSearchViewShown();
        }

        public string Hint { get; private set; }

        public string Query { get; private set; } = "";

        public void SetHint(string hint) => Hint = hint;

        /// <summary>
        /// Suggestions are dropped in this stub, while the MaterialSearchView library shows them in
        /// a list as the user types.
        /// </summary>
        public void SetSuggestions(string[] suggestions) { }

        public void SetOnQueryTextListener(IOnQueryTextListener listener) => queryListener = listener;

        public void SetOnSearchViewListener(ISearchViewListener listener) => searchListener = listener;

        /// <summary>Tapping the item opens the search.</summary>
        public void SetMenuItem(IMenuItem menuItem) => ((MenuItem)menuItem).click = ShowSearch;

        public void ShowSearch()
        {
            Visibility = ViewStates.Visible;
            searchListener?.OnSearchViewShown();
        }

        public bool IsSearchOpen => Visibility == ViewStates.Visible;

        /// <summary>Closing empties the query, so the listener shows the whole list again.</summary>
        public void CloseSearch()
        {
            SetQuery("", false);
            Visibility = ViewStates.Gone;
            searchListener?.OnSearchViewClosed();
        }

        public void SetQuery(string query, bool submit)
        {
            Query = query ?? "";
            queryListener?.OnQueryTextChange(Query);
            if (submit)
                queryListener?.OnQueryTextSubmit(Query);
        }

        public override string Describe() => (Query.Length > 0 ? "\"" + Query + "\"" : "hint \"" + Hint + "\"") + " (search open)";
    }
}

namespace XamarinBindings.MaterialProgressBar
{
    public class MaterialProgressBar : Android.Widget.ProgressBar
    {
        public MaterialProgressBar(Context context) : base(context) { }

        public override string Describe() => "spinning";
    }
}

// Namespaces the app imports but takes nothing from.
namespace Android.Animation { public sealed class ValueAnimator : Java.Lang.Object { } }
namespace Android.Annotation { public sealed class TargetApiAttribute : Attribute { } }
namespace Android.Media { public sealed class MediaPlayer : Java.Lang.Object { } }
namespace Android.Database.Sqlite { public sealed class SQLiteDatabase : Java.Lang.Object { } }
namespace PhotoView { public sealed class PhotoViewAttacher : Java.Lang.Object { } }
namespace Behaviors.Animations { public sealed class ScaleBehavior : Java.Lang.Object { } }
