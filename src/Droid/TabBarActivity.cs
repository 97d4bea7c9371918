using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using ProjectHours.Shared;
using Fragment = Android.Support.V4.App.Fragment;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Hosts the tabs of the signed-in worker: a site manager's registrations and history, or a
    /// worker's history; then the messages (while the options enable them) and the settings.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class TabBarActivity : AppCompatActivity
    {
        TabLayout tabs;
        TabLayout.Tab messagesTab;
        ManagerRegistrationsActivity registrations;
        Fragment current;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_tabbar);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));

            tabs = FindViewById<TabLayout>(Resource.Id.tabs);
            tabs.TabSelected += (sender, e) => Show(e.Tab);

            if (Database.GetWorker().SiteManagerMode)
            {
                registrations = new ManagerRegistrationsActivity();
                tabs.AddTab(NewTab(Resource.String.tab_Registrations, registrations));
                tabs.AddTab(NewTab(Resource.String.tab_History, new ManagerHistoryActivity()));
            }
            else
            {
                tabs.AddTab(NewTab(Resource.String.tab_History, new HistoryActivity()));
            }
            messagesTab = NewTab(Resource.String.tab_Messages, new MessagesActivity());
            tabs.AddTab(NewTab(Resource.String.tab_Settings, new SettingsActivity()));

            if (Database.GetOptions()?.MessagesEnabled == true)
                AddTab();
        }

        /// <summary>
        /// Back closes the messages search while it is open; otherwise it leaves as usual.
        /// </summary>
        public override void OnBackPressed()
        {
            var searchView = ((MessagesActivity)messagesTab.Tag).searchView;
            if (searchView != null && searchView.IsSearchOpen)
                searchView.CloseSearch();
            else
                base.OnBackPressed();
        }

        TabLayout.Tab NewTab(int title, Fragment fragment)
        {
            TabLayout.Tab tab = tabs.NewTab().SetText(Resources.GetText(title));
            tab.Tag = fragment;
            return tab;
        }

        /// <summary>
        /// Puts the tab's fragment on screen; the one shown before keeps its state.
        /// </summary>
        void Show(TabLayout.Tab tab)
        {
            var fragment = (Fragment)tab.Tag;
            var transaction = SupportFragmentManager.BeginTransaction();
            if (current != null)
                transaction.Detach(current);
            if (fragment.IsAdded)
                transaction.Attach(fragment);
            else
                transaction.Add(Resource.Id.tabcontent, fragment);
            transaction.Commit();
            current = fragment;
            SupportActionBar.Title = tab == messagesTab ? Resources.GetText(Resource.String.tab_Messages) : tab.Text;
        }

        /// <summary>
        /// Adds the messages tab, before the settings, unless it is there already.
        /// </summary>
        public void AddTab()
        {
            if (messagesTab.Position >= 0)
                return;
            tabs.AddTab(messagesTab, tabs.TabCount - 1);
            UpdateTabBadge();
        }

        /// <summary>
        /// Removes the messages tab, if it is there.
        /// </summary>
        public void RemoveTab()
        {
            tabs.RemoveTab(messagesTab);
        }

        /// <summary>
        /// Shows the number of unread messages on the messages tab.
        /// </summary>
        public void UpdateTabBadge()
        {
            int unread = Database.GetMessages(null).Count(message => !message.FlagRead);
            string title = Resources.GetText(Resource.String.tab_Messages);
            messagesTab.SetText(unread > 0 ? title + " (" + unread + ")" : title);
        }

        /// <summary>
        /// The registrations tab reloads from the database when it is next shown, or now if it is.
        /// </summary>
        public void UpdateTabRegistrations()
        {
            if (registrations == null)
                return;
            registrations.loadData = true;
            if (registrations.View != null)
                registrations.LoadScreen();
        }
    }
}
