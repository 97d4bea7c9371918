// Stand-in for the Android support libraries bound for Xamarin (Android.Support.V4, V7, Design):
// fragments and their manager, app-compat activity and dialogs, popup menus, toolbars, tabs,
// pull-to-refresh and notification builders.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        internal FragmentActivity activity;
        internal int containerId;
        internal bool detached, started;
        bool hasOptionsMenu;

        public FragmentActivity Activity => activity;

        public Context Context => activity;

        public View View { get; internal set; }

        public Bundle Arguments { get; set; }

        public bool IsAdded => activity != null;

        public Android.Content.Res.Resources Resources => activity?.Resources ?? throw new InvalidOperationException("Fragment " + GetType().Name + " not attached to a context.");

        public bool HasOptionsMenu
        {
            get => hasOptionsMenu;
            set
            {
                hasOptionsMenu = value;
                activity?.InvalidateOptionsMenu();
            }
        }

        public virtual void OnCreate(Bundle savedInstanceState) { }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnStart() { }

        public virtual void OnResume() { }

        public virtual void OnStop() { }

        public virtual void OnDestroyView() { }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public void StartActivity(Intent intent) => Host.StartActivity(intent, activity, null, -1);

        public void StartActivityForResult(Intent intent, int requestCode) => Host.StartActivity(intent, activity, this, requestCode);
    }

    public class DialogFragment : Fragment { }

    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager fragments;

        public FragmentManager SupportFragmentManager => fragments ?? (fragments = new FragmentManager(this));
    }

    /// <summary>Keeps the activity's fragments and runs their lifecycle with the activity's.</summary>
    public class FragmentManager : Java.Lang.Object
    {
        internal readonly FragmentActivity activity;
        internal readonly List<Fragment> added = new List<Fragment>();

        internal FragmentManager(FragmentActivity activity) { this.activity = activity; }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        /// <summary>The fragments whose view is on screen.</summary>
        internal IEnumerable<Fragment> Shown => added.Where(fragment => !fragment.detached && fragment.View != null).ToList();

        internal void DispatchStart()
        {
            foreach (Fragment fragment in Shown.Where(fragment => !fragment.started))
                Start(fragment);
        }

        internal void DispatchStop()
        {
            foreach (Fragment fragment in Shown.Where(fragment => fragment.started))
            {
                fragment.started = false;
                fragment.OnStop();
            }
        }

        void Start(Fragment fragment)
        {
            fragment.started = true;
            fragment.OnStart();
            fragment.OnResume();
        }

        internal void Add(int containerViewId, Fragment fragment)
        {
            fragment.activity = activity;
            fragment.containerId = containerViewId;
            fragment.detached = false;
            added.Add(fragment);
            fragment.OnCreate(null);
            Show(fragment);
        }

        internal void Attach(Fragment fragment)
        {
            if (!fragment.detached)
                return;
            fragment.detached = false;
            Show(fragment);
        }

        internal void Detach(Fragment fragment)
        {
            if (fragment.detached)
                return;
            Hide(fragment);
            fragment.detached = true;
        }

        void Show(Fragment fragment)
        {
            if (activity.ContentView != null)
            {
                var container = activity.FindViewById<ViewGroup>(fragment.containerId) ?? throw new InvalidOperationException("No view found for id 0x" + fragment.containerId.ToString("x") + " for fragment " + fragment.GetType().Name);
                fragment.View = fragment.OnCreateView(new LayoutInflater(activity), container, null);
                if (fragment.View != null)
                    container.AddView(fragment.View);
                if (activity.started)
                    Start(fragment);
            }
            activity.InvalidateOptionsMenu();
        }

        void Hide(Fragment fragment)
        {
            if (fragment.started)
            {
                fragment.started = false;
                fragment.OnStop();
            }
            if (fragment.View != null)
            {
                fragment.View.Parent?.RemoveView(fragment.View);
                fragment.OnDestroyView();
                fragment.View = null;
            }
            activity.InvalidateOptionsMenu();
        }
    }

    /// <summary>Applied at once on Commit.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<Action> operations = new List<Action>();

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            operations.Add(() => manager.Add(containerViewId, fragment));
            return this;
        }

        public FragmentTransaction Attach(Fragment fragment)
        {
            operations.Add(() => manager.Attach(fragment));
            return this;
        }

        public FragmentTransaction Detach(Fragment fragment)
        {
            operations.Add(() => manager.Detach(fragment));
            return this;
        }

        public int Commit()
        {
            // The returned 0 is fixed; Android's commit returns the back stack entry id, or a
            // negative number when addToBackStack was not called.
            Host.Looper.Run(() => operations.ForEach(operation => operation()));
            return 0;
        }
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public abstract class Style : Java.Lang.Object
        {
            internal string bigText;
        }

        public class BigTextStyle : Style
        {
            public BigTextStyle BigText(string cs)
            {
                bigText = cs;
                return this;
            }
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification next = new Notification();

            public Builder(Context context) { }

            /// <summary>
            /// The icon, color and time arguments are ignored and never reach the built
            /// Notification, unlike NotificationCompat.Builder, which stores them.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetColor(int argb) => this;
            public Builder SetWhen(long when) => this;
            public Builder SetAutoCancel(bool autoCancel) => Set(n => n.Flags = autoCancel ? n.Flags | NotificationFlags.AutoCancel : n.Flags & ~NotificationFlags.AutoCancel);
            public Builder SetContentTitle(string title) => Set(n => n.ContentTitle = title);
            public Builder SetContentText(string text) => Set(n => n.ContentText = text);
            public Builder SetStyle(Style style) => Set(n => n.BigText = style?.bigText);
            public Builder SetChannelId(string channelId) => Set(n => n.ChannelId = channelId);
            public Builder SetContentIntent(PendingIntent intent) => Set(n => n.ContentIntent = intent);

            public Builder SetProgress(int max, int progress, bool indeterminate) => Set(n =>
            {
                n.ProgressMax = max;
                n.Progress = progress;
                n.ProgressIndeterminate = indeterminate;
            });

            Builder Set(Action<Notification> change)
            {
                change(next);
                return this;
            }

            public Notification Build() => next.Copy();
        }
    }
}

namespace Android.Support.V4.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static int GetColor(Context context, int id) => Host.Table.GetColor(id);

        public static Drawable GetDrawable(Context context, int id) => Host.LoadDrawable(id);
    }
}

namespace Android.Support.V4.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context) { }

        public bool Refreshing { get; set; }

        public event EventHandler Refresh;

        public void SetColorSchemeResources(params int[] colorResIds)
        {
            // Each color is only looked up, which still throws for a missing one, and none is
            // applied to the layout as Android's SwipeRefreshLayout does.
            foreach (int id in colorResIds)
                Host.Table.GetColor(id);
        }

        /// <summary>The user pulls the list down.</summary>
        public void PullToRefresh()
        {
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }

        public override string Describe() => Refreshing ? "refreshing" : null;
    }
}

namespace Android.Support.V7.App
{
    public abstract class ActionBar : Java.Lang.Object
    {
        public abstract string Title { get; set; }

        public bool DisplayHomeAsUp { get; private set; }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;

        /// <summary>
        /// The flag is ignored here; on Android it enables or disables the home button.
        /// </summary>
        public void SetHomeButtonEnabled(bool enabled) { }
    }

    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        sealed class ToolbarActionBar : ActionBar
        {
            readonly Android.Support.V7.Widget.Toolbar toolbar;

            internal ToolbarActionBar(Android.Support.V7.Widget.Toolbar toolbar) { this.toolbar = toolbar; }

            public override string Title
            {
                get => toolbar.Title;
                set => toolbar.Title = value;
            }
        }

        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            SupportActionBar = toolbar == null ? null : new ToolbarActionBar(toolbar);
        }
    }

    public class AlertDialog : Dialog, IDialogInterface
    {
        internal string message;
        internal bool cancelable = true;
        internal View view;
        internal readonly Dictionary<int, (string Label, EventHandler<DialogClickEventArgs> Handler)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();
        internal string[] items;
        internal EventHandler<DialogClickEventArgs> itemsHandler;

        public const int ButtonPositive = -1;
        public const int ButtonNegative = -2;

        public string Title => title;
        public string Message => message;
        public bool Cancelable => cancelable;
        public View CustomView => view;
        public IReadOnlyList<string> Items => items;

        /// <summary>A button or list item is tapped: its handler runs and the dialog closes.</summary>
        public bool Click(int which)
        {
            EventHandler<DialogClickEventArgs> handler;
            if (which >= 0)
            {
                if (items == null || which >= items.Length)
                    return false;
                handler = itemsHandler;
            }
            else
            {
                if (!buttons.TryGetValue(which, out var button))
                    return false;
                handler = button.Handler;
            }
            Dismiss();
            handler?.Invoke(this, new DialogClickEventArgs(which));
            return true;
        }

        public override string Describe()
        {
            var lines = new List<string> { "alert" + (title != null ? " \"" + title + "\"" : "") + (message != null ? ": " + message.Replace("\n", "\\n") : "") };
            if (items != null)
                lines.AddRange(items.Select((item, i) => "  " + i + ": " + item));
            foreach (var button in buttons.OrderBy(b => -b.Key))
                lines.Add("  [" + (button.Key == ButtonPositive ? "positive" : "negative") + "] " + button.Value.Label);
            return string.Join("\n", lines);
        }

        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Every Create and Show returns this one AlertDialog, so later setter calls change a
            /// dialog already shown; Android's Builder builds a new AlertDialog on each create().
            /// </summary>
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) { dialog.owner = context as Android.App.Activity; }

            public Builder SetTitle(string title) { dialog.title = title; return this; }
            public Builder SetMessage(string message) { dialog.message = message; return this; }
            public Builder SetCancelable(bool cancelable) { dialog.cancelable = cancelable; return this; }
            public Builder SetView(View view) { dialog.view = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.buttons[ButtonPositive] = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.buttons[ButtonNegative] = (text, handler); return this; }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.items = items;
                dialog.itemsHandler = handler;
                return this;
            }

            public AlertDialog Create() => dialog;

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }

        public string Title { get; set; }

        public override string Describe() => Title != null ? "title \"" + Title + "\"" : null;
    }

    public class PopupMenu : Java.Lang.Object
    {
        readonly Context context;

        /// <summary>
        /// The gravity and the style arguments are ignored, where Android's PopupMenu uses them to
        /// place and style the popup.
        /// </summary>
        public PopupMenu(Context context, View anchor, int gravity, int popupStyleAttr, int popupStyleRes)
        {
            this.context = context;
            if (anchor == null)
                throw new ArgumentNullException(nameof(anchor));
        }

        public IMenu Menu { get; } = new Android.Views.Menu();

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(IMenuItem item) { Item = item; }

            public IMenuItem Item { get; }
        }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Inflate(int menuRes) => new MenuInflater(context).Inflate(menuRes, Menu);

        public void Show() => Host.ShowPopup(this);

        public void Dismiss() => Host.DismissPopup(this);

        /// <summary>An item of the shown popup is tapped.</summary>
        public void Click(IMenuItem item)
        {
            Dismiss();
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(item));
        }
    }
}

namespace Android.Support.Design.Widget
{
    public class TabLayout : ViewGroup
    {
        readonly List<Tab> tabs = new List<Tab>();
        Tab selected;

        public TabLayout(Context context) : base(context) { }

        public class Tab : Java.Lang.Object
        {
            internal TabLayout parent;

            public string Text { get; private set; }

            public Java.Lang.Object Tag { get; set; }

            public int Position => parent?.tabs.IndexOf(this) ?? -1;

            public Tab SetText(string text)
            {
                Text = text;
                return this;
            }

            /// <summary>
            /// A tab not added to a layout does nothing when selected, while Android's Tab.select
            /// throws IllegalArgumentException.
            /// </summary>
            public void Select() => parent?.SelectTab(this);
        }

        public class TabSelectedEventArgs : EventArgs
        {
            public TabSelectedEventArgs(Tab tab) { Tab = tab; }

            public Tab Tab { get; }
        }

        public event EventHandler<TabSelectedEventArgs> TabSelected;

        public int TabCount => tabs.Count;

        public Tab NewTab() => new Tab();

        public Tab GetTabAt(int index) => index >= 0 && index < tabs.Count ? tabs[index] : null;

        /// <summary>The first tab added is selected, as on Android.</summary>
        public void AddTab(Tab tab) => AddTab(tab, tabs.Count);

        public void AddTab(Tab tab, int position)
        {
            tab.parent = this;
            tabs.Insert(position, tab);
            if (selected == null)
                SelectTab(tab);
        }

        public void RemoveTab(Tab tab)
        {
            int position = tabs.IndexOf(tab);
            if (position < 0)
                return;
            tabs.RemoveAt(position);
            tab.parent = null;
            if (selected == tab)
            {
                selected = null;
                if (tabs.Count > 0)
                    SelectTab(tabs[Math.Max(0, position - 1)]);
            }
        }

        void SelectTab(Tab tab)
        {
            // Selecting the current tab again raises no event here, while Android reports it as a
            // reselection.
            if (selected == tab)
                return;
            selected = tab;
            TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
        }

        public override string Describe() => string.Join(" | ", tabs.Select((tab, i) => i + ": " + tab.Text + (tab == selected ? " *" : "")));
    }
}
