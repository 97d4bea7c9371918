using System;
using System.IO;
using Android.StandIn;
using Mono.Data.Sqlite;
using ProjectHours.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectHours.Tests
{
    /// <summary>
    /// Puts the app in the state of a fresh install: the stand-in host loaded with the app, no
    /// database, nobody signed in. HOME is the tests' own folder (test.runsettings).
    /// </summary>
    public static class TestApp
    {
        public static void Reset()
        {
            Host.Start(typeof(Database).Assembly);
            SqliteConnection.ClearAllPools();
            File.Delete(Global.DatabaseFilePath);
            foreach (string folder in new[] { Global.ImagesFolderPath, Path.Combine(Host.DataDirectory, "external") })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            Global.CurrentUser = string.Empty;
            Keys.TokenFCM = string.Empty;
        }

        /// <summary>A fresh install with the bundled database copied and created, as on first start.</summary>
        public static void ResetWithDatabase()
        {
            Reset();
            Assert.True(Global.CopyDatabase(new Android.App.Activity()));
        }

        public static void Execute(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        public static Worker SignIn(string number = "1001", bool siteManager = false)
        {
            var worker = new Worker { WorkerNumber = number, Name = "Mario", Surname = "Rossi", Position = "OPERAIO", DailyHours = "8", SiteManagerMode = siteManager, Token = "token-" + number };
            Assert.Equal("1", Database.LoginUser(worker).Code);
            return worker;
        }
    }
}
