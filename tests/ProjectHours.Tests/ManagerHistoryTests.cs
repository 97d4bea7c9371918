/*
 * Exercise the history tab of site manager 2001: searching the month, grouping the result by site
 * or by resource, opening an accepted group, and listing stored groups with the office gone. Every
 * test goes through OpenHistory, which signs in and so must run while an office is up.
 */
using System;
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>A site manager's history tab against the office.</summary>
    public class ManagerHistoryTests
    {
        static readonly DateTime FirstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        /// <summary>
        /// Signs in as 2001, dismisses the dialog shown after sign-in, and switches to tab 1, the
        /// history. It needs a running office.
        /// </summary>
        static Device.Device OpenHistory()
        {
            Device.Device device = TestApp.SignInOnDevice("2001");
            device.Execute("dialog positive");
            device.Execute("tab 1");
            return device;
        }

        [Fact]
        public void SearchingStoresAndListsTheMonthsGroupsBySiteAndByResource()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = OpenHistory();

                device.Execute("tap searchButton");
                string bySite = Device.Device.Screen();
                device.Execute("menu menuFilters");
                device.Execute("popup menuByResource");
                string byResource = Device.Device.Screen();

                // The month holds one group, on phase 012001001000, with two workers and one tool.
                ManagerRegistration group = Assert.Single(Database.GetManagerRegistrationsBySite(1, FirstOfMonth, DateTime.Today));
                Assert.Equal(("012001001000", 2, 1), (group.WorkerRegistration.WorkingPhase.WorkingPhaseCode, group.Workers.Count, group.Tools.Count));
                // Grouped by site, the group shows its worker total, 16, and its tool total, 7, on
                // one row.
                Assert.Contains("lblConstructionSite \"012.001.001 - Scavi e fondazioni\" | lblTotalHoursW \"16\" | imgT | lblTotalHoursT \"7\"", bySite);
                Assert.Contains("lblResource \"Escavatore cingolato\" | imgT | lblTotalHoursT \"7\"", byResource);
            }
        }

        [Fact]
        public void AnAcceptedGroupOpensReadOnly()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = OpenHistory();
                device.Execute("tap searchButton");

                device.Execute("item tableRegistrations 0");

                Assert.IsType<DetailManagerRegistrationActivity>(Host.CurrentActivity);
                string screen = Device.Device.Screen();
                // The group's attached photo is listed by name as the first row.
                Assert.Contains("lstPhotos ListView\n      [0] \"tracciamento.jpg\"", screen);
                // An accepted group shows neither a save nor a delete button, and tapping a worker
                // opens nothing.
                Assert.DoesNotContain("btnSave", screen);
                Assert.DoesNotContain("btnDelete", screen);
                Assert.EndsWith("(nothing happened)", device.Execute("item lstWorkers 0"));
            }
        }

        [Fact]
        public void AReplyForDatesChangedDuringTheSearchStillEndsTheLoad()
        {
            Assert.DoesNotContain("materialProgressBar", TestApp.ScreenAfterAReplyForChangedDates(OpenHistory, "searchButton"));
        }

        [Fact]
        public void WithTheOfficeUnreachableTheStoredGroupsAreListedInWholeHours()
        {
            Device.Device device;
            // The office is disposed right after OpenHistory, so the search below cannot reach it.
            using (TestApp.StartOffice())
                device = OpenHistory();
            TestApp.SavePendingGroup(8, 4, 3);
            // Status 1 on both registration tables marks the stored group as sent, which is what
            // the offline search lists.
            TestApp.Execute("UPDATE TbWorkerRegistrations SET StatusID = 1");
            TestApp.Execute("UPDATE TbToolRegistrations SET StatusID = 1");

            device.Execute("tap searchButton");

            // The worker with 4 hours shows just "4", with no separate minutes field.
            Assert.Contains("lblDescription \"• Neri Paolo\" | lblHour \"4\" | lblToolsHint", Device.Device.Screen());
        }

        [Fact]
        public void ARangeThatStartsAfterItEndsIsRefused()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = OpenHistory();
                device.Execute("tap lblToDate");
                // The month's search starts on the first, so a to-date one day earlier puts the
                // start after the end.
                device.Execute("date " + FirstOfMonth.AddDays(-1).ToString("yyyy-MM-dd"));

                Assert.Contains("La data iniziale non può essere successiva alla data finale.", device.Execute("tap searchButton"));
            }
        }
    }
}
