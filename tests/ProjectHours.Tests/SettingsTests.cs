/*
 * Drive the settings tab of worker 1001: syncing the reference data and scheduling its two
 * reminders, sending pending registrations with and without the office, the support rows, the
 * secondary colour and logout. Rows of tableSettings are addressed by index: 0 syncs, 1 sends, 2
 * and 3 are support, and 6 edits the colour. The send runs in a service, so those tests wait
 * through WaitFor until Host lists no running service. SavePendingRegistrations supplies one
 * pending worker registration with a photo and one pending tool registration.
 */
using System;
using System.Linq;
using System.Threading;
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>The settings tab of a worker: reference data, the upload, the support pages, the colour and logout.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Without the messages option, the settings are at tab 1.
        /// </summary>
        const string SettingsTab = "tab 1";

        /// <summary>
        /// Polls every 50 ms up to 200 times, about ten seconds. It then asserts the condition once
        /// more, so a timeout fails the test.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void SyncingSavesTheOfficesTablesAndSetsTheTwoReminders()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                device.Execute(SettingsTab);

                // Row 0 answers with its confirmation once the tables are saved.
                Assert.Contains("Dati aggiornati", device.Execute("item tableSettings 0"));

                Assert.Contains(Database.GetSites(null), site => site.ConstructionSiteCode == "012001000000");
                Assert.Contains(Database.GetTools(null), tool => tool.ToolCode == "GRU01");
                Assert.True(Database.GetOptions().MessagesEnabled);
                Assert.Equal(DateTime.Today, Database.GetLastSyncDate());
                // Two alarms are scheduled, with request codes 1 and 2.
                Assert.Equal(new[] { 1, 2 }, Host.Alarms.Select(alarm => alarm.Operation.RequestCode));
                // Alarm times are in Unix milliseconds, and seconds are dropped before comparing.
                DateTime first = DateTimeOffset.FromUnixTimeMilliseconds(Host.Alarms[0].At).LocalDateTime;
                // The first reminder falls at 9:00 on the day FirstSyncReminder days before
                // MaxSyncDelay runs out.
                Assert.Equal(DateTime.Today.AddDays(Config.MaxSyncDelay - Config.FirstSyncReminder).AddHours(9), new DateTime(first.Year, first.Month, first.Day, first.Hour, first.Minute, 0));

                device.Execute("alarm 0");
                // Firing the first alarm posts a notification that counts the days left.
                Assert.Contains("3 giorni", Host.Notifications[0].ContentText);
            }
        }

        [Fact]
        public void SendingUploadsThePendingRegistrationsWithTheirPhotos()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                SavePendingRegistrations();
                device.Execute(SettingsTab);

                device.Execute("item tableSettings 1");
                device.Execute("dialog positive");
                WaitFor(() => !Host.RunningServices.Any());

                // No pending registration remains: the worker registration now has status 1, and
                // the tool registration is kept with that status too.
                Assert.Empty(Database.GetRegistrations(null, null, null));
                Assert.Equal(new[] { 1 }, Database.GetWorkerRegistrations(1).Select(r => r.StatusID));
                Assert.Single(Database.GetToolRegistrations(1));
                var uploaded = Assert.Single(office.State.WorkerRegistrations);
                // The office received the photo's bytes exactly as they were written to the images
                // folder.
                Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2, 3 }, uploaded.Attachments.Single().Content);
                Assert.Equal("GRU01", Assert.Single(office.State.ToolRegistrations).ToolCode);
                Assert.Equal("Tutte le registrazioni sono state inviate.", Host.Notifications[0].ContentText);
            }
        }

        [Fact]
        public void WithTheOfficeUnreachableEachRegistrationStaysPendingWithItsError()
        {
            Device.Device device;
            // The office is disposed after sign-in, so the send cannot connect.
            using (TestApp.StartOffice())
                device = TestApp.SignInOnDevice("1001");
            SavePendingRegistrations();
            device.Execute(SettingsTab);

            device.Execute("item tableSettings 1");
            device.Execute("dialog positive");
            WaitFor(() => !Host.RunningServices.Any());

            // Each registration keeps status -1, and the worker registration records the
            // connection error in StatusMessage.
            WorkerRegistration failed = Assert.Single(Database.GetWorkerRegistrations(-1));
            Assert.Contains("ConnectFailure", failed.StatusMessage);
            Assert.Single(Database.GetToolRegistrations(-1));
            // The notification counts the failures out of the total.
            Assert.Equal("2 registrazioni su 2 non sono state inviate.", Host.Notifications[0].ContentText);
        }

        [Fact]
        public void TheSupportRowsOpenTheWebPageAndTheMailChooser()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                device.Execute(SettingsTab);

                // Row 2 opens the web page inside the app. Row 3 hands a mail chooser to another
                // app and stays on the tabs.
                device.Execute("item tableSettings 2");
                Assert.IsType<WebActivity>(Host.CurrentActivity);
                Assert.Contains("webPage WebView url \"https://www.software-house.example/\"", Device.Device.Screen());
                device.Execute("back");
                device.Execute("item tableSettings 3");

                Assert.IsType<TabBarActivity>(Host.CurrentActivity);
                Android.Content.Intent chooser = Host.OtherApps.Single();
                Assert.Equal((Android.Content.Intent.ActionChooser, "Mail via"), (chooser.Action, chooser.GetStringExtra(Android.Content.Intent.ExtraTitle)));
                Assert.Contains("assistenza@software-house.example", chooser.ToString());
            }
        }

        [Fact]
        public void OnlyAColourOfSixHexDigitsBecomesTheSecondaryColour()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                device.Execute(SettingsTab);
                // A known starting colour lets an accepted value be told apart from the old one.
                Colors.MinorColor = "#F39200";

                foreach (string text in new[] { "#A1B2C3", "#A1B2C3zz", "green" })
                {
                    device.Execute("item tableSettings 6");
                    device.Execute("type - " + text);
                    device.Execute("dialog positive");
                    // Only six hex digits after '#' are accepted. Trailing characters or a colour
                    // name show an error dialog, which has to be dismissed, and the colour stays
                    // as it was.
                    if (text != "#A1B2C3")
                    {
                        Assert.Contains("Valore inserito non valido.", Device.Device.Screen());
                        device.Execute("dialog positive");
                    }
                }

                Assert.Equal("#A1B2C3", Colors.MinorColor);
            }
        }

        [Fact]
        public void LogoutSignsOutHereAndAtTheOfficeAndRemovesTheReminders()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");
                device.Execute(SettingsTab);
                // A sync first schedules the reminders, so logout has alarms to remove.
                device.Execute("item tableSettings 0");
                device.Execute("dialog positive");

                device.Execute("tap lytLogout");

                Assert.IsType<LoginActivity>(Host.CurrentActivity);
                Assert.Null(Database.GetUser().WorkerNumber);
                Assert.Empty(Host.Alarms);
                // The office records exactly one logout, for 1001.
                Assert.Equal("1001", Assert.Single(office.State.Logouts).WorkerNumber);
            }
        }

        static void SavePendingRegistrations()
        {
            // Status -1 marks the registration pending, and the attachment names the file written
            // below.
            var worker = new WorkerRegistration { RegistrationDate = DateTime.Today, WorkedHours = 8, StatusID = -1, Attachments = { new Attachment { FileName = "getto.jpg" } } };
            worker.ConstructionSite.ConstructionSiteCode = "012001000000";
            worker.WorkingPhase.WorkingPhaseCode = "012001002000";
            worker.Cost.CostCode = "ORD";
            // A Code of "1" is what a successful save returns here.
            Assert.Equal("1", Database.SaveWorkerRegistration(worker).Code);
            // The file must exist in the images folder under the attachment's name, since the
            // upload test compares the office's copy with these bytes.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(Global.ImagesFolderPath, "getto.jpg"), new byte[] { 0xFF, 0xD8, 1, 2, 3 });
            var tool = new ToolRegistration { RegistrationDate = DateTime.Today, WorkedHours = 3, StatusID = -1 };
            tool.ConstructionSite.ConstructionSiteCode = "012001000000";
            tool.WorkingPhase.WorkingPhaseCode = "012001002000";
            tool.Tool.ToolCode = "GRU01";
            // Tool registrations also carry a kind of work.
            tool.KindOfWork.KindOfWorkCode = "SOLL";
            Assert.Equal("1", Database.SaveToolRegistration(tool).Code);
        }
    }
}
