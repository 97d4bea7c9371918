/*
 * Sign in on the device against a running office and check where the app lands, what it stores and
 * what it shows. Three cases are covered: a success, each refused attempt, and a worker still
 * signed in when the app starts again.
 */
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>Signing in against the office and the tab bar it opens.</summary>
    public class LoginTests
    {
        [Fact]
        public void SigningInStoresTheWorkerAndOpensTheTabs()
        {
            using (var office = TestApp.StartOffice())
            {
                TestApp.SignInOnDevice("2001");

                Assert.IsType<TabBarActivity>(Host.CurrentActivity);
                // The login activity has been closed, so the tab bar is the only activity left.
                Assert.Single(Host.Activities);
                Assert.Equal("2001", Global.CurrentUser);
                Assert.Equal(office.State.SessionTokens["2001"], Database.GetUser().Token);
                // The messaging token known to Host is kept in Keys.TokenFCM.
                Assert.Equal(Host.MessagingToken, Keys.TokenFCM);
                // The asterisk marks tab 0 as selected.
                Assert.Contains("tabs TabLayout 0: Registrazioni * | 1: Storico | ", Device.Device.Screen());
            }
        }

        [Fact]
        public void EachFailedSignInShowsItsMessageAndStaysOnTheLogin()
        {
            Device.Device device;
            using (TestApp.StartOffice())
            {
                device = TestApp.StartDevice();
                // With no worker number typed, the check fails before anything is sent.
                Assert.Contains("Inserisci il numero operaio.", device.Execute("tap btnLogin"));
                device.Execute("dialog positive");
                device.Execute("type txtWorkerNumber 1001");
                device.Execute("type txtPassword sbagliata");
                Assert.Contains("Password errata.", device.Execute("tap btnLogin"));
                device.Execute("dialog positive");
            }

            // The office was disposed when the using block ended, so this attempt fails to
            // connect. The app stays on the login with no worker stored.
            Assert.Contains("ConnectFailure", device.Execute("tap btnLogin"));
            Assert.IsType<LoginActivity>(Host.CurrentActivity);
            Assert.Null(Database.GetUser().WorkerNumber);
        }

        [Fact]
        public void AWorkerStillSignedInGoesStraightToTheTabs()
        {
            using (TestApp.StartOffice())
            {
                TestApp.SignInOnDevice("1001");
                // Clearing CurrentUser and then starting a new Device on the app's assembly
                // imitates a fresh start. The stored user alone must restore the tabs and the
                // current worker.
                Global.CurrentUser = string.Empty;

                new Device.Device(typeof(Database).Assembly).Execute("wait 0");

                Assert.IsType<TabBarActivity>(Host.CurrentActivity);
                Assert.Equal("1001", Global.CurrentUser);
            }
        }
    }
}
