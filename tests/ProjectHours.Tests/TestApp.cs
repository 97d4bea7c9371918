using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Android.StandIn;
using Mono.Data.Sqlite;
using ProjectHours.Server;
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
        static int restingPoolThreads = int.MaxValue;

        static int BusyPoolThreads()
        {
            System.Threading.ThreadPool.GetAvailableThreads(out int workers, out _);
            System.Threading.ThreadPool.GetMaxThreads(out int maxWorkers, out _);
            return maxWorkers - workers;
        }

        public static void Reset()
        {
            // What the last test left running on the pool (a stopped office) ends first, so that
            // the device counts only the app's own work when it waits for the app to be quiet.
            int busy = BusyPoolThreads();
            for (int i = 0; i < 50 && (busy = BusyPoolThreads()) > restingPoolThreads; i++)
                System.Threading.Thread.Sleep(20);
            restingPoolThreads = Math.Min(restingPoolThreads, busy);
            Host.Start(typeof(Database).Assembly);
            Directory.CreateDirectory(Host.DataDirectory);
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

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The office stand-in on a free local port, with the app pointed at it.</summary>
        public static OfficeServer StartOffice()
        {
            int port = FreePort();
            var office = new OfficeServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            office.Start(port);
            Global.ClientApi = office.BaseUrl;
            return office;
        }

        /// <summary>
        /// Stands between the app and the office, which it points the app at: while
        /// <paramref name="open"/> is reset, the office's replies wait until it is set.
        /// </summary>
        static HttpListener StartHeldOffice(OfficeServer office, System.Threading.WaitHandle open)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + FreePort() + "/ProjectHours/");
            listener.Start();
            Global.ClientApi = listener.Prefixes.Single();
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    new System.Threading.Thread(() =>
                    {
                        var forward = (HttpWebRequest)WebRequest.Create(office.BaseUrl + context.Request.Url.AbsolutePath.Substring("/ProjectHours/".Length));
                        forward.Method = context.Request.HttpMethod;
                        forward.ContentType = context.Request.ContentType;
                        using (Stream body = forward.GetRequestStream())
                            context.Request.InputStream.CopyTo(body);
                        using (var reply = (HttpWebResponse)forward.GetResponse())
                        {
                            open.WaitOne();
                            context.Response.StatusCode = (int)reply.StatusCode;
                            reply.GetResponseStream().CopyTo(context.Response.OutputStream);
                            context.Response.Close();
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Signs in, taps the search and picks an earlier start date while the office's reply
        /// waits; gives the screen once the reply has come.
        /// </summary>
        public static string ScreenAfterAReplyForChangedDates(Func<Device.Device> signIn, string searchButton)
        {
            using (var office = StartOffice())
            using (var open = new System.Threading.ManualResetEvent(true))
            using (StartHeldOffice(office, open))
            {
                Device.Device device = signIn();
                open.Reset();
                device.Execute("tap " + searchButton);
                device.Execute("tap lblFromDate");
                device.Execute("date " + DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd"));
                open.Set();
                device.Execute("wait 300");
                return Device.Device.Screen();
            }
        }

        /// <summary>A fresh install started on the device, up to the login screen.</summary>
        public static Device.Device StartDevice()
        {
            Reset();
            var device = new Device.Device(typeof(Database).Assembly);
            device.Execute("wait 0");
            return device;
        }

        /// <summary>Signs in through the login screen, as the user does.</summary>
        public static Device.Device SignInOnDevice(string workerNumber)
        {
            Device.Device device = StartDevice();
            device.Execute("type txtWorkerNumber " + workerNumber);
            device.Execute("type txtPassword " + workerNumber);
            device.Execute("tap btnLogin");
            return device;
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

        /// <summary>A group saved on the device and not sent yet, as the new registration screen saves it.</summary>
        public static void SavePendingGroup(decimal first, decimal second, decimal tool)
        {
            int id = Database.GetLastUserRegistrationID() + 1;
            var workers = new List<WorkerRegistration>();
            foreach (var (number, hours) in new[] { ("1002", first), ("1003", second) })
            {
                var registration = new WorkerRegistration { WorkerNumber = number, RegistrationDate = DateTime.Today, WorkedHours = hours, UserRegistrationID = id, StatusID = -1 };
                registration.ConstructionSite.ConstructionSiteCode = "012001000000";
                registration.WorkingPhase.WorkingPhaseCode = "012001002000";
                registration.Cost.CostCode = "ORD";
                workers.Add(registration);
            }
            var toolRegistration = new ToolRegistration { WorkerNumber = "2001", RegistrationDate = DateTime.Today, WorkedHours = tool, UserRegistrationID = id, StatusID = -1 };
            toolRegistration.ConstructionSite.ConstructionSiteCode = "012001000000";
            toolRegistration.WorkingPhase.WorkingPhaseCode = "012001002000";
            toolRegistration.Tool.ToolCode = "GRU01";
            Assert.Equal("1", Database.SaveManagerRegistration(workers, new List<ToolRegistration> { toolRegistration }).Code);
        }

        public static long Count(string table)
        {
            using (var connection = new SqliteConnection("Data Source=" + Global.DatabaseFilePath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COUNT(*) FROM " + table;
                    return (long)command.ExecuteScalar();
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
