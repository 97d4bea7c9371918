/*
 * Work the manager's new-registration and detail screens. A complete group is picked row by row,
 * saved, and read back with its hours, notes and scaled photo. A missing site blocks saving, and a
 * stored pending group is edited and then deleted. Rows are chosen by their text through Row, so
 * the tests do not depend on list order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Android.StandIn;
using ProjectHours.Droid;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>The new and detail screens of a site manager's registration.</summary>
    public class ManagerRegistrationScreenTests
    {
        /// <summary>
        /// Signs in as 2001, dismisses the dialog shown after sign-in, and opens a new registration
        /// from the add menu.
        /// </summary>
        static Device.Device OpenNewRegistration()
        {
            Device.Device device = TestApp.SignInOnDevice("2001");
            device.Execute("dialog positive");
            device.Execute("menu menu_add");
            Assert.IsType<NewManagerRegistrationActivity>(Host.CurrentActivity);
            return device;
        }

        /// <summary>
        /// Finds the line naming the list, then treats the following lines that start with '[' as
        /// its rows. It returns the index of the first row containing text. First throws if no row
        /// matches, so a wrong text fails the test here.
        /// </summary>
        static int Row(string list, string text) =>
            Device.Device.Screen().Split('\n').SkipWhile(line => !line.Contains(list + " ")).Skip(1).TakeWhile(line => line.TrimStart().StartsWith("["))
                .Select((line, index) => (line, index)).First(row => row.line.Contains(text)).index;

        [Fact]
        public void ANewRegistrationIsSavedAsOneGroupWithItsCrewToolsNotesAndPhoto()
        {
            string photo = Path.Combine(Path.GetTempPath(), "projecthours-photo.jpg");
            // The image is 3000 by 2000. Scaling the long side to 1280 gives 2000 × 1280 / 3000 =
            // 853.3, stored as 853 pixels high.
            using (var image = new Bitmap(3000, 2000))
                image.Save(photo, System.Drawing.Imaging.ImageFormat.Jpeg);
            using (TestApp.StartOffice())
            {
                Device.Device device = OpenNewRegistration();

                device.Execute("item spnSite " + Row("spnSite", "Condominio Via Roma"));
                device.Execute("item spnPhase " + Row("spnPhase", "Strutture in c.a."));
                device.Execute("item spnCost " + Row("spnCost", "ORD"));
                device.Execute("item lstWorkers " + Row("lstWorkers", "Rossi"));
                // The assertions below expect one worker saved at 8 hours and the other at the
                // typed 4,5.
                device.Execute("dialog negative");
                device.Execute("item lstWorkers " + Row("lstWorkers", "Neri"));
                // Hours are typed with an Italian decimal comma.
                device.Execute("type txtHours 4,5");
                device.Execute("dialog positive");
                device.Execute("item lstTools " + Row("lstTools", "AUT01"));
                // The assertions expect GRU01 at 3 hours as the only saved tool.
                device.Execute("dialog negative");
                device.Execute("item lstTools 0");
                device.Execute("type txtHours 3");
                device.Execute("dialog positive");
                device.Execute("type txtNotes Getto solaio");
                device.Execute("tap btnAddPhoto");
                device.Execute("pick " + photo);
                device.Execute("tap btnSave");

                Assert.IsType<TabBarActivity>(Host.CurrentActivity);
                ManagerRegistration saved = Database.GetManagerRegistration(Database.GetLastUserRegistrationID());
                // Status -1 marks a registration still waiting to be uploaded.
                Assert.Equal(("012001002000", "ORD", "Getto solaio", -1), (saved.WorkerRegistration.WorkingPhase.WorkingPhaseCode, saved.WorkerRegistration.Cost.CostCode, saved.WorkerRegistration.Notes, saved.WorkerRegistration.StatusID));
                Assert.Equal(new[] { ("1002", 8m), ("1003", 4.5m) }, saved.Workers.Select(w => (w.WorkerNumber, w.WorkedHours)).OrderBy(w => w.WorkerNumber));
                Assert.Equal(("GRU01", 3m), (saved.Tools.Single().ToolCode, saved.Tools.Single().WorkedHours));
                // The stored photo lives in Global.ImagesFolderPath under the attachment's file
                // name.
                string stored = Path.Combine(Global.ImagesFolderPath, saved.WorkerRegistration.Attachments.Single().FileName);
                using (var image = Image.FromFile(stored))
                    Assert.Equal((1280, 853), (image.Width, image.Height));
                // Hours appear split into a whole part and a fraction, so 4.5 shows as "4" and
                // ",5".
                Assert.Contains("TextViewRowResource \"• Neri Paolo\" | TextViewRowHours \"4\" | TextViewRowMinutes \",5\"", Device.Device.Screen());
            }
        }

        [Fact]
        public void APhotoScaledWithoutCompressionIsWritten()
        {
            string photo = Path.Combine(Path.GetTempPath(), "projecthours-full.jpg"), stored = Path.Combine(Path.GetTempPath(), "projecthours-scaled.jpg");
            using (var image = new Bitmap(3000, 2000))
                image.Save(photo, System.Drawing.Imaging.ImageFormat.Jpeg);

            // This calls the method directly, outside any screen. It must return true and write
            // the file scaled to 1280 wide.
            Assert.True(Global.CompressImage(new Java.IO.File(photo), stored, true, 0, true, 1280, false, null, null));

            using (var image = Image.FromFile(stored))
                Assert.Equal((1280, 853), (image.Width, image.Height));
        }

        [Fact]
        public void WithoutASiteNothingIsSaved()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = OpenNewRegistration();

                Assert.Contains("Seleziona il cantiere.", device.Execute("tap btnSave"));

                Assert.IsType<NewManagerRegistrationActivity>(Host.CurrentActivity);
                // No worker registration row exists after the refused save.
                Assert.Equal(0L, TestApp.Count("TbWorkerRegistrations"));
            }
        }

        [Fact]
        public void TheDetailSavesAChangeAndDeletesAfterAConfirm()
        {
            using (TestApp.StartOffice())
            {
                Device.Device device = TestApp.SignInOnDevice("2001");
                device.Execute("dialog positive");
                // After sign-in, a pending group is stored with workers at 8 and 4 hours and a
                // tool at 3. The pull-to-refresh then lists it.
                TestApp.SavePendingGroup(8, 4, 3);
                int id = Database.GetLastUserRegistrationID();
                device.Execute("refresh swipe_refresher");

                device.Execute("item ListViewRegistrations 0");
                Assert.IsType<DetailManagerRegistrationActivity>(Host.CurrentActivity);
                device.Execute("item lstWorkers " + Row("lstWorkers", "Verdi"));
                device.Execute("type txtHours 6");
                device.Execute("dialog positive");
                device.Execute("tap btnSave");
                // Only the edited worker changes, while the other keeps its 4 hours.
                Assert.Equal(new[] { 6m, 4m }, Database.GetManagerRegistration(id).Workers.Select(w => w.WorkedHours));

                device.Execute("item ListViewRegistrations 0");
                device.Execute("tap btnDelete");
                // Deletion needs the confirm dialog. Afterwards no group is left and the list
                // shows its empty layout.
                device.Execute("dialog positive");

                Assert.IsType<TabBarActivity>(Host.CurrentActivity);
                Assert.Empty(Database.GetManagerRegistrationsBySite());
                Assert.Contains("LinearLayoutNoResult", Device.Device.Screen());
            }
        }
    }
}
