using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>The app's start on the device: the splash prepares the database and opens the login.</summary>
    public class StartTests
    {
        [Fact]
        public void FirstStartCreatesTheDatabaseAndOpensTheLoginScreen()
        {
            TestApp.Reset();

            var device = new Device.Device(typeof(Database).Assembly);
            device.Execute("wait 0");

            Assert.IsType<LoginActivity>(Host.CurrentActivity);
            Assert.Single(Host.Activities);
            Assert.Equal(4, Database.GetDbVersion());
        }
    }
}
