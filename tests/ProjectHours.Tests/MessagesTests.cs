/*
 * Check the messages tab of worker 1001 against the office. The tests cover download and reading,
 * search, a message that is not stored, push notifications with token refresh, and an expired
 * session. SignInWithMessages turns the messages option on before signing in, and with it the
 * messages tab is at index 1.
 */
using System.Linq;
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>The messages tab, a message's page and the push messages, against the office.</summary>
    public class MessagesTests
    {
        /// <summary>
        /// Starts the device and saves options with MessagesEnabled before the login. It then signs
        /// in with the worker number as the password too.
        /// </summary>
        static Device.Device SignInWithMessages(string workerNumber)
        {
            Device.Device device = TestApp.StartDevice();
            Database.SaveOptions(new Option { MessagesEnabled = true });
            device.Execute("type txtWorkerNumber " + workerNumber);
            device.Execute("type txtPassword " + workerNumber);
            device.Execute("tap btnLogin");
            return device;
        }

        [Fact]
        public void TheTabDownloadsStoresAndMarksReadTheWorkersMessages()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = SignInWithMessages("1001");

                device.Execute("tab 1");

                // Opening the tab downloads the worker's three messages into the local database.
                Assert.Equal(new[] { 101, 102, 103 }, Database.GetMessagesIDs().OrderBy(id => id));
                // The tab title counts unread messages, and the asterisk marks the tab as
                // selected.
                Assert.Contains("1: Messaggi (3) *", Device.Device.Screen());
                // The list row to tap is the message's index in the local list.
                int row = Database.GetMessages(null).FindIndex(m => m.MessageID == 102);

                device.Execute("item messagesListView " + row);
                Assert.IsType<DetailMessageActivity>(Host.CurrentActivity);
                device.Execute("back");

                Assert.True(Database.GetMessage(102).FlagRead);
                // Opening message 102 marks it read both locally and at the office, so the count
                // drops to 2.
                Assert.True(office.State.IsRead("1001", 102));
                Assert.Contains("1: Messaggi (2) *", Device.Device.Screen());
            }
        }

        [Fact]
        public void AMessageThatIsNotStoredShowsItsErrorOnItsPage()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = SignInWithMessages("1001");
                // Opens the detail page directly for an ID that is not stored.
                var intent = new Android.Content.Intent(Host.CurrentActivity, typeof(DetailMessageActivity));
                intent.PutExtra("MessageID", 999);

                Host.CurrentActivity.StartActivityForResult(intent, 1);

                // Waiting lets the page run. It must show its not-found message instead of
                // crashing.
                string shown = device.Execute("wait 0");
                Assert.Contains("Messaggio non trovato.", shown);
                Assert.DoesNotContain("the app crashed", shown);
            }
        }

        [Fact]
        public void BackClosesAnOpenSearchBeforeItLeavesTheApp()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = SignInWithMessages("1001");
                device.Execute("tab 1");
                device.Execute("menu action_search");
                device.Execute("type messages_search_view uffici");
                // The search text matches exactly one stored message.
                Assert.Single(Database.GetMessages("uffici"));

                // The first back closes the search and restores the full list, whose third row is
                // [2]. The second back leaves the app, so no activity is current.
                device.Execute("back");

                Assert.IsType<TabBarActivity>(Host.CurrentActivity);
                Assert.DoesNotContain("(search open)", Device.Device.Screen());
                Assert.Contains("[2]", Device.Device.Screen());
                device.Execute("back");
                Assert.Null(Host.CurrentActivity);
            }
        }

        [Fact]
        public void APushIsNotifiedAndARefreshedTokenIsRegisteredWithTheOffice()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("1001");

                // A push whose title and body are separated by '|' becomes a notification that
                // opens TabBarActivity.
                Assert.Contains("[com.projecthours.droid.notify] Ciao: Riunione alle 8 -> TabBarActivity", device.Execute("push Ciao|Riunione alle 8"));
                // A token refresh sends Host's messaging token to the office for 1001.
                device.Execute("token");

                Assert.Equal(Host.MessagingToken, office.State.DeviceTokens["1001"]);
            }
        }

        [Fact]
        public void AnExpiredSessionWipesTheDataAndGoesBackToTheLogin()
        {
            using (var office = TestApp.StartOffice())
            {
                Device.Device device = SignInWithMessages("1001");
                device.Execute("tab 1");
                // Dropping all sessions at the office makes the next refresh of the messages list
                // report an expired session.
                office.ClearSessions();

                Assert.Contains("Sessione scaduta", device.Execute("refresh messagessrl"));
                device.Execute("dialog positive");

                Assert.IsType<LoginActivity>(Host.CurrentActivity);
                Assert.Single(Host.Activities);
                // Confirming the dialog wipes the stored worker and the messages table and leaves
                // only the login.
                Assert.Null(Database.GetUser().WorkerNumber);
                Assert.Equal(0L, TestApp.Count("TbMessages"));
            }
        }
    }
}
