/*
 * Drive a signed-in worker's history tab through Device commands, then check the result both in
 * the local Database and in the screen text. Each test starts an office in a using block, so
 * sign-in and search reach it only while the block runs. Rows on screen are matched to stored
 * registrations by position, so the list order and the order Database.GetRegistrations returns
 * must agree.
 */
using System;
using System.Linq;
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>A worker's history tab and the detail screens of its rows.</summary>
    public class HistoryTests
    {
        /// <summary>
        /// Start of the current month. The stored registrations are read back from this day up to
        /// today.
        /// </summary>
        static readonly DateTime FirstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        [Fact]
        public void SearchingStoresAndListsTheMonthsRegistrationsWithTheDailyTotals()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");

                device.Execute("tap btnSearch");

                var stored = Database.GetRegistrations(1, FirstOfMonth, DateTime.Today);
                // Type 1 rows are read through WorkerRegistration and type 2 rows through
                // ToolRegistration.
                Assert.Contains(stored, r => r.RegistrationType == 1 && r.WorkerRegistration.WorkedHours == 1.5m && r.WorkerRegistration.StartTime == new TimeSpan(17, 0, 0));
                Assert.Contains(stored, r => r.RegistrationType == 2 && r.ToolRegistration.Tool.ToolCode == "ESC01");
                string screen = Device.Device.Screen();
                // Every screen line that starts with '[' counts as a list row, so their number
                // must equal the stored registrations. Any other list on the screen would break
                // this count.
                Assert.Equal(stored.Count, screen.Split('\n').Count(line => line.TrimStart().StartsWith("[")));
                // Italian formatting with at most two decimals turns 1.5 into "1,5" and 8 into
                // "8", matching how the screen prints totals.
                string todayTotal = string.Format(new System.Globalization.CultureInfo("it-IT"), "{0:0.##}", Database.GetWorkerDailyHours("1001", DateTime.Today, 1));
                // The day header pairs the date, as dd/MM/yyyy, with that day's total on the same
                // row.
                Assert.Contains("lblDate \"" + DateTime.Today.ToString("dd/MM/yyyy") + "\" | lblTotalHoursWDay \"" + todayTotal + "\"", screen);
                Assert.Contains("lblHours \"Ore lavorate: 1,5\"", screen);
            }
        }

        [Fact]
        public void ARangeThatStartsAfterItEndsIsRefusedAndAnEmptyOneShowsNoRows()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                DateTime today = DateTime.Today;

                device.Execute("tap lblFromDate");
                // Tomorrow is past what the from-date picker accepts. The next date command
                // answers the same picker and chooses today.
                Assert.StartsWith("error: the date picker refuses", device.Execute("date " + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")));
                device.Execute("date " + today.ToString("yyyy-MM-dd"));
                device.Execute("tap lblToDate");
                // A to-date a year back puts the start after the end, so the search is refused
                // with a dialog that has to be dismissed.
                device.Execute("date " + today.AddYears(-1).ToString("yyyy-MM-dd"));
                Assert.Contains("La data iniziale non può essere successiva alla data finale.", device.Execute("tap btnSearch"));
                device.Execute("dialog positive");

                device.Execute("tap lblFromDate");
                // Three days before the to-date gives a valid range a year ago in which nothing is
                // registered.
                device.Execute("date " + today.AddYears(-1).AddDays(-3).ToString("yyyy-MM-dd"));
                device.Execute("tap btnSearch");
                Assert.Contains("lblNoResult TextView \"Nessuna registrazione\"", Device.Device.Screen());
            }
        }

        [Fact]
        public void AReplyForDatesChangedDuringTheSearchStillEndsTheLoad()
        {
            // The helper returns the screen after a reply arrives for dates changed during the
            // search. The loading spinner must be gone by then.
            Assert.DoesNotContain("spinner", TestApp.ScreenAfterAReplyForChangedDates(() => TestApp.SignInOnDevice("1001"), "btnSearch"));
        }

        [Fact]
        public void ARowOpensTheDetailOfItsRegistration()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                // Tab 1 is settings, and its row 0 syncs the reference tables, as SettingsTests
                // checks. The test then goes back to the history tab.
                device.Execute("tab 1");
                device.Execute("item tableSettings 0");
                device.Execute("dialog positive");
                device.Execute("tab 0");
                device.Execute("tap btnSearch");
                var stored = Database.GetRegistrations(1, FirstOfMonth, DateTime.Today);
                // List rows follow the stored order, so an index in stored is the row to tap.
                int workerRow = stored.FindIndex(r => r.RegistrationType == 1 && r.WorkerRegistration.WorkedHours == 1.5m);
                int toolRow = stored.FindIndex(r => r.RegistrationType == 2);

                device.Execute("item table " + workerRow);
                Assert.IsType<DetailWorkerRegistrationActivity>(Host.CurrentActivity);
                string worker = Device.Device.Screen();
                // Back returns to the list. The tool detail is then read while it is the current
                // activity, which the type check below relies on.
                device.Execute("back");
                device.Execute("item table " + toolRow);
                string tool = Device.Device.Screen();

                Assert.Contains("lblDetailCost TextView \"STR - Straordinario\"", worker);
                Assert.Contains("lblDetailStart TextView \"17:00\"", worker);
                Assert.Contains("lblDetailEnd TextView \"18:30\"", worker);
                Assert.Contains("lblDetailSite TextView \"012.001 - Condominio Via Roma\"", worker);
                Assert.IsType<DetailToolRegistrationActivity>(Host.CurrentActivity);
                Assert.Contains("lblDetailTool TextView \"ESC01 - Escavatore cingolato\"", tool);
            }
        }
    }
}
