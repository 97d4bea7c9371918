/*
 * Tests the shared data layer the way the app's screens use it, one scenario per test method. Each
 * test first calls TestApp.Reset or TestApp.ResetWithDatabase, so its own setup, not test order,
 * decides what data it starts with. Most tests then sign in and seed code tables through
 * SaveReferenceData before calling Database methods. Global.CurrentUser and the database file are
 * shared static state between these calls. Database operations report success with Code "1" and
 * failure with Code "-1". ManagerWorkers, ManagerWorker and ManagerTools build the worker and tool
 * rows of one manager group, tied together by a shared UserRegistrationID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectHours.Shared;
using Xunit;

namespace ProjectHours.Tests
{
    /// <summary>The data layer (src/Shared) as the screens call it.</summary>
    public class DatabaseTests
    {
        /// <summary>
        /// The fifteen tables a current database must contain; the first-start test checks each one
        /// with Database.TableExists.
        /// </summary>
        static readonly string[] Tables =
        {
            "TbConfig", "TbUser", "TbConstructionSites", "TbCosts", "TbWorkersCosts", "TbTools", "TbKindOfWorks", "TbWorkers",
            "TbWorkersPlanning", "TbToolsPlanning", "TbOptions", "TbWorkerRegistrations", "TbToolRegistrations", "TbAttachments", "TbMessages",
        };

        /// <summary>
        /// Static readonly, so it is read once when the class is initialised. Every test and helper
        /// then shares one date, even if a run crosses midnight.
        /// </summary>
        static readonly DateTime Today = DateTime.Today;

        [Fact]
        public void FirstStartCopiesTheBundledDatabaseAndCreatesEveryTableAtVersion4()
        {
            // Reset, not ResetWithDatabase, so CopyDatabase itself must create the database file
            // from the bundled copy.
            TestApp.Reset();

            Assert.True(Global.CopyDatabase(new Android.App.Activity()));

            // The table name is passed as the message, so a failure names the table that is
            // missing.
            Assert.All(Tables, table => Assert.True(Database.TableExists(table), table));
            Assert.Equal(4, Database.GetDbVersion());
        }

        [Fact]
        public void UpgradeFromVersion1KeepsTheRows()
        {
            TestApp.Reset();
            // Builds a version-1 schema by hand. Hours and dates are stored as TEXT ('8', '2.5',
            // '20240305'), and TbWorkers, TbWorkersPlanning and TbToolsPlanning, which the Tables
            // list holds, do not exist yet.
            TestApp.Execute(@"
                CREATE TABLE TbConfig (License TEXT, User TEXT, DbVersion INTEGER);
                INSERT INTO TbConfig VALUES (NULL, NULL, 1);
                CREATE TABLE TbUser (Username TEXT, Name TEXT, Surname TEXT, Position TEXT, DailyHours TEXT, Token TEXT, LastSyncDate TEXT, TokenFCM TEXT, IsLogin BOOL);
                INSERT INTO TbUser VALUES ('1001', 'Mario', 'Rossi', 'OPERAIO', '8', 'tok', '20240301', NULL, 1);
                CREATE TABLE TbConstructionSites (ConstructionSiteCode TEXT, ConstructionSiteFormatCode TEXT, ConstructionSiteDescription TEXT);
                INSERT INTO TbConstructionSites VALUES ('012001000000', '012.001', 'Condominio Via Roma');
                CREATE TABLE TbCosts (CostCode TEXT, CostDescription TEXT);
                INSERT INTO TbCosts VALUES ('ORD', 'Ore ordinarie');
                CREATE TABLE TbWorkersCosts (WorkerPosition TEXT, CostCode TEXT);
                CREATE TABLE TbTools (ToolCode TEXT, ToolDescription TEXT, ToolCategory TEXT);
                CREATE TABLE TbKindOfWorks (KindOfWorkCode TEXT, KindOfWorkDescription TEXT, ToolCategory TEXT);
                CREATE TABLE TbOptions (WorkingPhase INTEGER, Cost INTEGER, KindOfWork INTEGER, ToolRegistrationsEnabled BOOL, MessagesEnabled BOOL, NotesEnabled BOOL, AttachmentsEnabled BOOL);
                CREATE TABLE TbWorkerRegistrations (RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, WorkerNumber TEXT, RegistrationDate TEXT, ConstructionSiteCode TEXT, WorkingPhaseCode TEXT, CostCode TEXT, WorkedHours TEXT, Notes TEXT, StatusID INTEGER, StatusMessage TEXT);
                INSERT INTO TbWorkerRegistrations VALUES (7, '1001', '20240305', '012001000000', NULL, 'ORD', '8', 'scavo', -1, NULL);
                CREATE TABLE TbToolRegistrations (RegistrationID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, WorkerNumber TEXT, RegistrationDate TEXT, ConstructionSiteCode TEXT, WorkingPhaseCode TEXT, ToolCode TEXT, KindOfWorkCode TEXT, WorkedHours TEXT, Notes TEXT, StatusID INTEGER, StatusMessage TEXT);
                INSERT INTO TbToolRegistrations VALUES (3, '1001', '20240305', '012001000000', NULL, 'ESC01', 'SCAV', '2.5', NULL, -1, NULL);
                CREATE TABLE TbAttachments (AttachmentID INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, RegistrationID INTEGER, FileName TEXT);
                CREATE TABLE TbMessages (MessageID INTEGER, MessageTitle TEXT);");

            // Code "1" here means the upgrade ran; the following asserts then check the version
            // and that the version-1 rows survived.
            Assert.Equal("1", DatabaseUpgrade.NeedUpgradeDatabase().Code);

            Assert.Equal(4, Database.GetDbVersion());
            Assert.Equal("1001", Database.GetUser().WorkerNumber);
            // Set to the worker number the seeded registration rows carry, before those rows are
            // read back.
            Global.CurrentUser = "1001";
            // -1 is the StatusID both seeded registration rows were inserted with.
            WorkerRegistration worker = Assert.Single(Database.GetWorkerRegistrations(-1));
            // The explicit RegistrationID 7 is kept, and the TEXT value '8' comes back as the
            // decimal 8.
            Assert.Equal((7, 8m, "scavo"), (worker.RegistrationID, worker.WorkedHours, worker.Notes));
            Assert.Equal(2.5m, Assert.Single(Database.GetToolRegistrations(-1)).WorkedHours);
            Assert.Equal("Condominio Via Roma", Database.GetSite("012001000000").ConstructionSiteDescription);
            Assert.Equal("Ore ordinarie", Database.GetCost("ORD").CostDescription);
        }

        [Fact]
        public void TheSignedInUserIsStoredUntilLogout()
        {
            // ResetWithDatabase, unlike Reset, starts from an existing database, so sign-in has
            // tables to write to.
            TestApp.ResetWithDatabase();

            TestApp.SignIn("2001", siteManager: true);

            Assert.Equal("2001", Global.CurrentUser);
            User user = Database.GetUser();
            // The token is the value TestApp.SignIn supplies for worker 2001. LastSync stays null
            // until UpdateLastSyncDate is called.
            Assert.Equal(("2001", "token-2001", (DateTime?)null), (user.WorkerNumber, user.Token, user.LastSync));
            Worker worker = Database.GetWorker();
            Assert.True(worker.SiteManagerMode);
            Assert.Equal("OPERAIO", worker.Position);

            // Stores the sync date; the next line shows it reads back equal to DateTime.Today,
            // with no time part.
            Assert.Equal("1", Database.UpdateLastSyncDate().Code);
            Assert.Equal(Today, Database.GetLastSyncDate());

            // Logout clears three things at once: the stored worker number, Global.CurrentUser
            // (set to an empty string, not null) and the last sync date.
            Assert.Equal("1", Database.LogoutUser().Code);
            Assert.Null(Database.GetUser().WorkerNumber);
            Assert.Equal(string.Empty, Global.CurrentUser);
            Assert.Null(Database.GetLastSyncDate());

            // The same worker signs in again: the row is updated, not duplicated.
            TestApp.SignIn("2001", siteManager: true);
            // Signing in again after logout leaves the token readable for the same worker.
            Assert.Equal("token-2001", Database.GetUserToken("2001"));
        }

        [Fact]
        public void ASignInWhoseLookupFailsReturnsAnError()
        {
            // No database is prepared, so the lookup inside LoginUser fails; it must return Code
            // "-1" rather than throw.
            TestApp.Reset();

            Assert.Equal("-1", Database.LoginUser(new Worker { WorkerNumber = "1001" }).Code);
        }

        [Fact]
        public void DestroyDataWipesTheReferenceTablesAndTheUsersRegistrations()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn();
            SaveReferenceData();
            // The registration has only a date, hours and one attachment; the Attachments
            // collection initializer relies on WorkerRegistration creating that list itself.
            Database.SaveWorkerRegistration(new WorkerRegistration { RegistrationDate = Today, WorkedHours = 8, Attachments = { new Attachment { FileName = "photo.jpg" } } });
            // Writes a file under the same name as the attachment, so the test can check that
            // DestroyData also removes the attachment's file from ImagesFolderPath.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Global.ImagesFolderPath, "photo.jpg"), "jpeg");

            Assert.Equal("1", Database.DestroyData().Code);

            // A null filter lists everything, so these empty results mean the tables were wiped,
            // not just filtered.
            Assert.Empty(Database.GetSites(null));
            Assert.Empty(Database.GetTools(null));
            Assert.Empty(Database.GetWorkerRegistrations(null));
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(Global.ImagesFolderPath, "photo.jpg")));
        }

        [Fact]
        public void ReferenceTablesAreSavedAndReadBack()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn();

            SaveReferenceData();

            // Sites come back ordered by code, and the two phase rows are listed together with
            // their parent site.
            Assert.Equal(new[] { "012001000000", "012001001000", "012001002000" }, Database.GetSites(null).Select(s => s.ConstructionSiteCode));
            // The filter "Roma" matches text in the description, not in the code.
            Assert.Equal(new[] { "012001000000" }, Database.GetSites("Roma").Select(s => s.ConstructionSiteCode));
            // Only the two rows saved with IsPhase come back as working phases of site
            // 012001000000.
            Assert.Equal(new[] { "012001001000", "012001002000" }, Database.GetWorkingPhases("012001000000", null).Select(p => p.WorkingPhaseCode));
            // TbWorkersCosts links OPERAIO to ORD and STR only; FES belongs to CAPOCANTIERE and is
            // left out.
            Assert.Equal(new[] { "ORD", "STR" }, Database.GetCosts("OPERAIO", null).Select(c => c.CostCode));
            Assert.True(Database.GetCost("STR").StarEndRequired);
            // Tools come back as ESC01, GRU01, although SaveReferenceData saved GRU01 first.
            Assert.Equal(new[] { "ESC01", "GRU01" }, Database.GetTools(null).Select(t => t.ToolCode));
            // Only the kind of work whose ToolCategory is MOV is returned; SOLL has category SOL.
            Assert.Equal(new[] { "SCAV" }, Database.GetKindOfWorks("MOV", null).Select(k => k.KindOfWorkCode));
            // Workers come back by surname, Rossi before Verdi, although Verdi was saved first.
            Assert.Equal(new[] { "Rossi", "Verdi" }, Database.GetWorkersName(null).Select(w => w.Surname));
            // Worker 1002's planning row for tomorrow is excluded by the date. The test sorts the
            // result, so the order is not asserted.
            Assert.Equal(new[] { "1001", "1002" }, Database.GetWorkersByPlanning(Today, "012001002000").Select(w => w.WorkerNumber).OrderBy(n => n));
            ToolHour planned = Assert.Single(Database.GetToolsByPlanning(Today, "012001002000"));
            Assert.Equal(("GRU01", 6.5m), (planned.ToolCode, planned.WorkedHours));
            Option options = Database.GetOptions();
            Assert.True(options.ToolRegistrationsEnabled);
            // MessagesEnabled was never set in SaveReferenceData, so it reads back false.
            Assert.False(options.MessagesEnabled);
            Assert.Equal(2, options.Cost);
        }

        [Fact]
        public void ManagerRegistrationsAreSavedGroupedUpdatedAndDeleted()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn("2001", siteManager: true);
            SaveReferenceData();
            // The next group id is one above the last stored UserRegistrationID; the worker and
            // tool rows of the group all carry it.
            int id = Database.GetLastUserRegistrationID() + 1;

            // Saves one group: two worker rows (8 and 4 hours) and one tool row (3 hours), all for
            // the same site, phase and date.
            Assert.Equal("1", Database.SaveManagerRegistration(ManagerWorkers(id, 8, 4), ManagerTools(id, 3)).Code);

            ManagerRegistration bySite = Assert.Single(Database.GetManagerRegistrationsBySite());
            Assert.Equal(new[] { 8m, 4m }, bySite.Workers.Select(w => w.WorkedHours));
            Assert.Equal(3m, Assert.Single(bySite.Tools).WorkedHours);
            // Grouping by resource gives three entries: two workers and one tool.
            Assert.Equal(3, Database.GetManagerRegistrationsByResource().Count);
            ManagerRegistration stored = Database.GetManagerRegistration(id);
            Assert.Equal("012001002000", stored.WorkerRegistration.WorkingPhase.WorkingPhaseCode);
            Assert.Equal(new[] { "1001", "1002" }, stored.Workers.Select(w => w.WorkerNumber));

            // The update replaces the group's rows, so worker 1001 goes from 8 to 6 hours while
            // 1002 keeps 4.
            Assert.Equal("1", Database.UpdateManagerRegistration(id, ManagerWorkers(id, 6, 4), ManagerTools(id, 3)).Code);
            Assert.Equal(new[] { 6m, 4m }, Database.GetManagerRegistration(id).Workers.Select(w => w.WorkedHours));

            // The upload marks the pending group as being sent, then as accepted.
            Assert.Equal("1", Database.UpdateWorkerRegistrationStatusForUpload(false).Code);
            // After the upload step marks the pending rows as being sent, the group is found under
            // status 0.
            Assert.Single(Database.GetManagerRegistrations(0));
            Assert.Equal("1", Database.UpdateManagerRegistrationStatus(id, 1, "").Code);
            // Once the group has status 1, the no-argument call no longer lists it, but the status
            // and date-range call below does.
            Assert.Empty(Database.GetManagerRegistrationsBySite());
            Assert.Single(Database.GetManagerRegistrationsBySite(1, Today, Today));

            // Deleting by group id removes the synced group too, so the status-1 listing becomes
            // empty.
            Assert.Equal("1", Database.DeleteManagerRegistration(id).Code);
            Assert.Empty(Database.GetManagerRegistrationsBySite(1, Today, Today));
        }

        [Fact]
        public void AnUpdateWhoseDeleteFailsInsertsNothing()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn("2001", siteManager: true);
            // Seeds one pending group with two worker rows (8 and 4 hours) and one tool row (3
            // hours).
            TestApp.SavePendingGroup(8, 4, 3);
            int id = Database.GetLastUserRegistrationID();
            // The trigger aborts any delete on TbToolRegistrations, which makes the delete step of
            // UpdateManagerRegistration fail.
            TestApp.Execute("CREATE TRIGGER KeepTools BEFORE DELETE ON TbToolRegistrations BEGIN SELECT RAISE(ABORT, 'busy'); END");

            // The update reports failure, and the worker table still holds just the original two
            // rows: no new rows were inserted alongside the old ones.
            Assert.Equal("-1", Database.UpdateManagerRegistration(id, ManagerWorkers(id, 6, 4), ManagerTools(id, 3)).Code);
            Assert.Equal(2L, TestApp.Count("TbWorkerRegistrations"));
        }

        [Fact]
        public void HistoryReplacesOnlyTheSyncedRowsOfItsDateRange()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn();
            SaveReferenceData();
            // The date range runs from the first of the current month to Today. If today is the
            // first, the range is a single day, and first.AddDays(-1) still falls in the previous
            // month.
            DateTime first = new DateTime(Today.Year, Today.Month, 1);
            // Three local rows test the replacement rule: a synced row inside the range, a synced
            // row before it, and a pending row (StatusID -1) inside it.
            Database.SaveWorkerRegistration(new WorkerRegistration { RegistrationDate = first, WorkedHours = 1, StatusID = 1, Notes = "old in range" });
            Database.SaveWorkerRegistration(new WorkerRegistration { RegistrationDate = first.AddDays(-1), WorkedHours = 2, StatusID = 1, Notes = "old before range" });
            Database.SaveWorkerRegistration(new WorkerRegistration { RegistrationDate = first, WorkedHours = 3, StatusID = -1, Notes = "pending" });
            var history = new HistoryRegistrations
            {
                Auth = new ApiResponse { Status = "OK" },
                WorkerRegistrations = new List<HistoryWorkerRegistration> { new HistoryWorkerRegistration { ConstructionSiteCode = "012001000000", WorkingPhaseCode = "012001002000", CostCode = "ORD", RegistrationDate = first, WorkedHours = 8, Notes = "from server", Attachments = { new Attachment { FileName = "a.jpg" } } } },
                ToolRegistrations = new List<HistoryToolRegistration> { new HistoryToolRegistration { ConstructionSiteCode = "012001000000", WorkingPhaseCode = "012001002000", ToolCode = "GRU01", KindOfWorkCode = "SOLL", RegistrationDate = first, WorkedHours = 2 } },
            };

            // Saving the server history should replace only the synced rows in [first, Today].
            Assert.Equal("1", Database.SaveHistoryRegistrations(history, first, Today).Code);

            List<Registration> synced = Database.GetRegistrations(1, first, Today);
            // RegistrationType 1 marks worker rows: only the server row remains among synced rows
            // in the range, so "old in range" was removed.
            Assert.Equal(new[] { "from server" }, synced.Where(r => r.RegistrationType == 1).Select(r => r.WorkerRegistration.Notes));
            // RegistrationType 2 marks tool rows. The phase description comes from the
            // TbConstructionSites row saved for code 012001002000.
            Assert.Equal("Strutture in c.a.", synced.Single(r => r.RegistrationType == 2).ToolRegistration.WorkingPhase.WorkingPhaseDescription);
            // The attachment sent with the history row is stored and returned with the saved
            // worker registration.
            Assert.Equal("a.jpg", Assert.Single(Database.GetWorkerRegistration(synced.First(r => r.RegistrationType == 1).WorkerRegistration.RegistrationID).Attachments).FileName);
            // The synced row dated before the range is untouched.
            Assert.Equal(new[] { "old before range" }, Database.GetRegistrations(1, first.AddDays(-1), first.AddDays(-1)).Select(r => r.WorkerRegistration.Notes));
            // The pending row inside the range is untouched, because only status-1 rows are
            // replaced.
            Assert.Equal(new[] { "pending" }, Database.GetRegistrations(-1, first, Today).Select(r => r.WorkerRegistration.Notes));
        }

        [Fact]
        public void ManagerHistoryReplacesTheSyncedGroupsOfItsDateRange()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn("2001", siteManager: true);
            SaveReferenceData();
            // A local synced group (status 1) for workers 1001 and 1002 on Today, with no tools,
            // which the history save must replace.
            Database.SaveManagerRegistration(ManagerWorkers(1, 1, 1, status: 1), new List<ToolRegistration>());
            var history = new HistoryManagerRegistrations
            {
                Auth = new ApiResponse { Status = "OK" },
                ManagerRegistrations = new List<HistoryManagerRegistration>
                {
                    new HistoryManagerRegistration
                    {
                        // The server group has only worker 1002 and one tool, so the asserts can
                        // tell it apart from the local group.
                        WorkerRegistration = new HistoryWorkerRegistration { ConstructionSiteCode = "012001000000", WorkingPhaseCode = "012001002000", CostCode = "ORD", RegistrationDate = Today, RegistrationUser = "2001" },
                        Workers = { new WorkerHour { WorkerNumber = "1002", WorkedHours = 7 } },
                        Tools = { new ToolHour { ToolCode = "GRU01", WorkedHours = 5 } },
                    },
                },
            };

            Assert.Equal("1", Database.SaveHistoryManagerRegistrations(history, Today, Today).Code);

            // A single group remains for Today, holding only 1002 with 7 hours and the 5-hour
            // tool, so the local group was replaced rather than merged.
            ManagerRegistration group = Assert.Single(Database.GetManagerRegistrationsBySite(1, Today, Today));
            Assert.Equal(("1002", 7m), (group.Workers.Single().WorkerNumber, group.Workers.Single().WorkedHours));
            Assert.Equal(5m, Assert.Single(group.Tools).WorkedHours);
        }

        [Fact]
        public void MessagesAreSavedSearchedReadAndMarkedRead()
        {
            TestApp.ResetWithDatabase();
            TestApp.SignIn();
            var messages = new List<Message>
            {
                new Message { MessageID = 101, WorkerNumber = "1001", MessageTitle = "Riunione di cantiere", MessageDescription = "Lunedì alle 8", MessageHTML = "<p>Lunedì</p>", MessageDate = Today.AddDays(-2).AddHours(9).AddMinutes(30) },
                new Message { MessageID = 103, WorkerNumber = "1001", MessageTitle = "Nuovi DPI", MessageDescription = "Ritira l'elmetto", MessageHTML = "<p>DPI</p>", MessageDate = Today.AddDays(-1), FlagPrivate = true },
            };

            Assert.Equal("1", Database.SaveMessages(messages).Code);

            // Messages are listed newest first: 103 is dated yesterday and 101 two days ago.
            Assert.Equal(new[] { 103, 101 }, Database.GetMessages(null).Select(m => m.MessageID));
            // "elmetto" appears only in message 103's description, so the search covers
            // description text.
            Assert.Equal(new[] { 103 }, Database.GetMessages("elmetto").Select(m => m.MessageID));
            Message read = Database.GetMessage(101);
            // The time of day (09:30) survives storage. FlagRead starts false, and the HTML body
            // comes back unchanged.
            Assert.Equal((Today.AddDays(-2).AddHours(9).AddMinutes(30), false, "<p>Lunedì</p>"), (read.MessageDate, read.FlagRead, read.MessageHTML));
            Assert.True(Database.GetMessage(103).FlagPrivate);
            // An unknown id gives null, not an exception.
            Assert.Null(Database.GetMessage(999));
            // The test sorts the ids, so the order of GetMessagesIDs is not asserted.
            Assert.Equal(new[] { 101, 103 }, Database.GetMessagesIDs().OrderBy(id => id));

            Assert.Equal("1", Database.UpdateMessage(101).Code);
            Assert.True(Database.GetMessage(101).FlagRead);
            // Marking an unknown id returns Code "-1".
            Assert.Equal("-1", Database.UpdateMessage(999).Code);
        }

        /// <summary>
        /// Seeds every code table used above, asserting Code "1" for each save. Sites hold one site
        /// and two phases under it. Worker 1002 has an extra planning row for tomorrow so date
        /// filters can be checked, and options set Cost to 2.
        /// </summary>
        static void SaveReferenceData()
        {
            Assert.Equal("1", Database.SaveSites(new List<ConstructionSite>
            {
                new ConstructionSite { ConstructionSiteCode = "012001000000", ConstructionSiteFormatCode = "012.001", ConstructionSiteDescription = "Condominio Via Roma", Kilometres = 12 },
                new ConstructionSite { ConstructionSiteCode = "012001001000", ConstructionSiteFormatCode = "012.001.001", ConstructionSiteDescription = "Scavi e fondazioni", IsPhase = true },
                new ConstructionSite { ConstructionSiteCode = "012001002000", ConstructionSiteFormatCode = "012.001.002", ConstructionSiteDescription = "Strutture in c.a.", IsPhase = true },
            }).Code);
            Assert.Equal("1", Database.SaveCosts(new List<Cost> { new Cost { CostCode = "ORD", CostDescription = "Ore ordinarie" }, new Cost { CostCode = "STR", CostDescription = "Straordinario", StarEndRequired = true }, new Cost { CostCode = "FES", CostDescription = "Festivo" } }).Code);
            Assert.Equal("1", Database.SaveWorkersCosts(new List<WorkerCost> { new WorkerCost { WorkerPosition = "OPERAIO", CostCode = "ORD" }, new WorkerCost { WorkerPosition = "OPERAIO", CostCode = "STR" }, new WorkerCost { WorkerPosition = "CAPOCANTIERE", CostCode = "FES" } }).Code);
            Assert.Equal("1", Database.SaveTools(new List<Tool> { new Tool { ToolCode = "GRU01", ToolDescription = "Gru a torre", ToolCategory = "SOL" }, new Tool { ToolCode = "ESC01", ToolDescription = "Escavatore", ToolCategory = "MOV" } }).Code);
            Assert.Equal("1", Database.SaveKindOfWorks(new List<KindOfWork> { new KindOfWork { KindOfWorkCode = "SCAV", KindOfWorkDescription = "Scavo", ToolCategory = "MOV" }, new KindOfWork { KindOfWorkCode = "SOLL", KindOfWorkDescription = "Sollevamento", ToolCategory = "SOL" } }).Code);
            Assert.Equal("1", Database.SaveWorkers(new List<WorkerHour> { new WorkerHour { WorkerNumber = "1002", Name = "Giuseppe", Surname = "Verdi" }, new WorkerHour { WorkerNumber = "1001", Name = "Mario", Surname = "Rossi" } }).Code);
            Assert.Equal("1", Database.SaveWorkersPlanning(new List<WorkerPlanning> { new WorkerPlanning { WorkerNumber = "1001", RegistrationDate = Today, WorkingPhaseCode = "012001002000" }, new WorkerPlanning { WorkerNumber = "1002", RegistrationDate = Today, WorkingPhaseCode = "012001002000" }, new WorkerPlanning { WorkerNumber = "1002", RegistrationDate = Today.AddDays(1), WorkingPhaseCode = "012001002000" } }).Code);
            Assert.Equal("1", Database.SaveToolsPlanning(new List<ToolPlanning> { new ToolPlanning { ToolCode = "GRU01", RegistrationDate = Today, WorkingPhaseCode = "012001002000", WorkedHours = 6.5m } }).Code);
            Assert.Equal("1", Database.SaveOptions(new Option { WorkingPhase = 1, Cost = 2, KindOfWork = 1, ToolRegistrationsEnabled = true, NotesEnabled = true }).Code);
        }

        /// <summary>
        /// Two worker rows in one group, for workers 1001 and 1002. The default status -1 makes the
        /// group pending; callers pass 1 for a synced group.
        /// </summary>
        static List<WorkerRegistration> ManagerWorkers(int id, decimal first, decimal second, int status = -1) => new List<WorkerRegistration>
        {
            ManagerWorker(id, "1001", first, status),
            ManagerWorker(id, "1002", second, status),
        };

        /// <summary>
        /// Site, phase and cost are set through nested objects reached via the WorkerRegistration
        /// properties, so this relies on a new WorkerRegistration creating them.
        /// </summary>
        static WorkerRegistration ManagerWorker(int id, string number, decimal hours, int status)
        {
            var registration = new WorkerRegistration { WorkerNumber = number, RegistrationDate = Today, WorkedHours = hours, UserRegistrationID = id, StatusID = status };
            registration.ConstructionSite.ConstructionSiteCode = "012001000000";
            registration.WorkingPhase.WorkingPhaseCode = "012001002000";
            registration.Cost.CostCode = "ORD";
            return registration;
        }

        /// <summary>
        /// One tool row (GRU01) registered by worker 2001 for the same site, phase and date as
        /// ManagerWorkers, so both belong to the group given by id.
        /// </summary>
        static List<ToolRegistration> ManagerTools(int id, decimal hours)
        {
            var registration = new ToolRegistration { WorkerNumber = "2001", RegistrationDate = Today, WorkedHours = hours, UserRegistrationID = id, StatusID = -1 };
            registration.ConstructionSite.ConstructionSiteCode = "012001000000";
            registration.WorkingPhase.WorkingPhaseCode = "012001002000";
            registration.Tool.ToolCode = "GRU01";
            return new List<ToolRegistration> { registration };
        }
    }
}
