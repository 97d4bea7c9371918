/*
 * Cover the registrations tab of site manager 2001. The tests check the sync on the first visit
 * and the listing of pending groups by site or by resource. They also check the age of the local
 * reference data at every start, the upload from the menu, and logout. Pending groups come from
 * TestApp.SavePendingGroup with the given worker and tool hours, and the swipe refresher lists
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>A site manager's registrations tab: the list, the reference data's age, the upload.</summary>
    public class ManagerRegistrationsTests
    {
        [Fact]
        public void TheFirstVisitSyncsTheTablesAndListsThePendingGroupsBySiteOrByResource()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("2001");
                // The first visit after sign-in syncs the tables and records today as the last
                // sync.
                Assert.Contains("Sincronizzazione completata.", Device.Device.Screen());
                Assert.Equal(DateTime.Today, Database.GetLastSyncDate());
                device.Execute("dialog positive");
                // Workers at 8.5 and 4 hours and a tool at 3 give a site row of 12.5 worker hours,
                // printed "12,5", and 3 tool hours.
                TestApp.SavePendingGroup(8.5m, 4m, 3m);

                device.Execute("refresh swipe_refresher");
                string bySite = Device.Device.Screen();
                device.Execute("menu menu_filter");
                device.Execute("popup GroupedByResource");
                string byResource = Device.Device.Screen();

                Assert.Contains("TextViewSite \"012.001.002 - Strutture in c.a.\" | TextViewTotalHoursW \"12,5\" | ImageViewTypeR2 | TextViewTotalHoursT \"3\"", bySite);
                // 8.5 hours splits into "8" and ",5".
                Assert.Contains("TextViewRowResource \"• Verdi Giuseppe\" | TextViewRowHours \"8\" | TextViewRowMinutes \",5\"", bySite);
                Assert.Contains("TextViewRowResource \"• Neri Paolo\" | TextViewRowHours \"4\" |", bySite);
                Assert.Contains("TextViewResource \"Verdi Giuseppe\"", byResource);
                Assert.Contains("TextViewResource \"Gru a torre\"", byResource);
            }
        }

        [Fact]
        public void TheAgeOfTheReferenceDataIsCheckedAtEveryStart()
        {
            using (TestApp.StartOffice())
            {
                TestApp.SignInOnDevice("2001");

                // Moves the last sync back so that exactly FirstSyncReminder days remain before
                // MaxSyncDelay runs out. For example, with a 30-day limit and a 3-day reminder,
                // the sync is set 27 days ago.
                SetLastSync(DateTime.Today.AddDays(-(Config.MaxSyncDelay - Config.FirstSyncReminder)));
                // A new Device on the app's assembly starts the app again, which runs the age
                // check.
                new Device.Device(typeof(Database).Assembly).Execute("wait 0");
                Assert.Contains("I dati locali scadranno tra " + Config.FirstSyncReminder + " giorni", Device.Device.Screen());
                Assert.Contains(Database.GetSites(null), site => site.ConstructionSiteCode == "012001000000");

                // One day past the limit, the start wipes the reference tables and the signed-in
                // worker. Its dialog then leads to the login.
                SetLastSync(DateTime.Today.AddDays(-(Config.MaxSyncDelay + 1)));
                Device.Device device = new Device.Device(typeof(Database).Assembly);
                device.Execute("wait 0");
                Assert.Contains("I dati locali sono scaduti.", Device.Device.Screen());
                Assert.Empty(Database.GetSites(null));
                Assert.Null(Database.GetUser().WorkerNumber);
                device.Execute("dialog positive");
                Assert.IsType<LoginActivity>(Host.CurrentActivity);
            }
        }

        [Fact]
        public void SyncingFromTheMenuUploadsThePendingGroupsWhichLeaveTheList()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("2001");
                device.Execute("dialog positive");
                TestApp.SavePendingGroup(8, 4, 3);

                device.Execute("menu menu_sync");
                device.Execute("dialog positive");
                // Polls every 50 ms, up to 200 times, until no service runs and no group with
                // status -1 remains. The assertions below fail if time runs out.
                for (int i = 0; i < 200 && (Host.RunningServices.Any() || !Database.GetManagerRegistrations(-1).Count.Equals(0)); i++)
                    Thread.Sleep(50);
                device.Execute("refresh swipe_refresher");

                Assert.Empty(Database.GetManagerRegistrationsBySite());
                var uploaded = Assert.Single(office.State.ManagerRegistrations);
                Assert.Equal(new[] { "1002", "1003" }, uploaded.Workers.Select(w => w.WorkerNumber));
                Assert.Equal("GRU01", Assert.Single(uploaded.Tools).ToolCode);
                Assert.Contains("LinearLayoutNoResult", Device.Device.Screen());
            }
        }

        [Fact]
        public void LogoutFromTheMenuSignsOut()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("2001");
                device.Execute("dialog positive");

                device.Execute("menu menu_logout");

                Assert.IsType<LoginActivity>(Host.CurrentActivity);
                Assert.Empty(Host.Alarms);
                // No alarm is left, and the office records exactly one logout, for 2001.
                Assert.Equal("2001", Assert.Single(office.State.Logouts).WorkerNumber);
            }
        }

        /// <summary>
        /// Writes the date as yyyyMMdd on the signed-in user's row only.
        /// </summary>
        static void SetLastSync(DateTime day) => TestApp.Execute("UPDATE TbUser SET LastSyncDate='" + day.ToString("yyyyMMdd") + "' WHERE IsLogin=1");
    }
}
