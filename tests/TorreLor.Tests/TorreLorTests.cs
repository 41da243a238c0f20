/*
 * Tests run the service through a subclass that exposes its start and stop hooks, then check what
 * it writes to the registry under the HBSServices key and to heartbeat.log in the temp folder.
 * Each test first seeds registry values and databases through TestRegistry and HBSDataBaseTests,
 * and the service or a watch thread reads that setup when it starts or polls. The watch tests run
 * FolderScanThread and TorreLorThread polling loops on their own threads and poll the registry or
 * the mail log until the expected line appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace TorreLor.Tests
{
    /// <summary>
    /// The service as the program joins it, against the stand-ins that stubs/up.sh starts; the
    /// watches run on HeartBeatTimer 1, so each waits for the timer's minute.
    /// </summary>
    [Collection("Registry")]
    public class TorreLorTests
    {
        const string Services = TestRegistry.Hbs + "Preferences\\HBSServices";

        /// <summary>
        /// Calling OnStart and OnStop from a subclass lets a test run the service without a service
        /// host; OnStart gets an empty argument array.
        /// </summary>
        class Service : global::TorreLor.TorreLor
        {
            public void RunOnStart()
            {
                OnStart(new string[0]);
            }

            public void RunOnStop()
            {
                OnStop();
            }
        }

        static string Read(string name)
        {
            // A missing key or value both come back as null, which becomes an empty string, so
            // callers can use Contains and EndsWith without a null check.
            return (string)Registry.GetValue(Services, name, null) ?? "";
        }

        static string NewFolder()
        {
            // The GUID in "N" form gives each test its own folder, so the same path with "missing"
            // appended names a folder that does not exist.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torrelor-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        static string[] HeartBeatLog()
        {
            // Each log line is cut after its first tab and space, so "stamp\t Starting up."
            // becomes "Starting up."; a line without that pair has IndexOf at -1 and loses only
            // its first character.
            return File.ReadAllLines(Path.Combine(Path.GetTempPath(), "heartbeat.log")).Select(l => l.Substring(l.IndexOf("\t ") + 2)).ToArray();
        }

        /// <summary>Waits up to 90 s, past one tick of a one-minute timer.</summary>
        static void WaitFor(Func<bool> condition)
        {
            // 900 checks 100 ms apart give the 90 s; the last Assert evaluates the condition
            // again, so a timeout fails the test.
            for (int i = 0; i < 900 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void StartAndStop()
        {
            string folder = NewFolder();
            TestRegistry.Set(Services, "HeartBeatTimer", "10");
            HBSDataBaseTests.SetSoftwareDatabase("Start_Software");
            TestRegistry.Set(TestRegistry.Odbc + "HBS_AgencyA", "Server", "localhost");
            // Both agencies share one ODBC name, but only Start_A gets a clinical folder that
            // exists, and the assertions below expect only Start_A to start and one agency
            // polling.
            HBSDataBaseTests.CreateDatabase("Start_Software", "Sys_Company.sql", "insert into Sys_Company values (@p0, @p1, @p2, @p3)",
                new object[] { 1, "With folder", "HBS_AgencyA", "Start_A" },
                new object[] { 2, "Folder missing", "HBS_AgencyA", "Start_B" });
            HBSDataBaseTests.CreateDatabase("Start_A", "Sys_System.sql", "insert into Sys_System values (@p0, @p1)", new object[] { "sClinicalFolder", folder });
            HBSDataBaseTests.CreateDatabase("Start_B", "Sys_System.sql", "insert into Sys_System values (@p0, @p1)", new object[] { "sClinicalFolder", folder + "missing" });

            Service service = new Service();
            service.RunOnStart();
            // The service writes these lines in this order: one folder thread for the started
            // agency, one watch per service name, then the exit line.
            Assert.Equal(new[] {
                "Starting up.", "Starting agency: Start_A", "FolderScan Thread started: " + folder,
                "ServiceManager Thread started: MelraFen", "ServiceManager Thread started: HBSServices",
                "ServiceManager Thread started: ZalsaVel", "ServiceManager Thread started: WinSSHD",
                "ServiceManager Thread started: HBSValidationServer", "Exit OnStart" }, HeartBeatLog());
            Assert.EndsWith("\t Starting agency: Start_A", Read("HeartBeatAgency"));
            Assert.EndsWith("\t Agencies polling: 1", Read("HeartBeatCheck"));

            service.RunOnStop();
            Assert.Equal("OnStop", HeartBeatLog().Last());
        }

        [Fact]
        public void StartFailsWithoutTheAgencyList()
        {
            HBSDataBaseTests.SetSoftwareDatabase("NoList_Software");
            HBSDataBaseTests.CreateDatabase("NoList_Software", "Sys_System.sql");
            // The software database has only Sys_System, so reading the agency list fails and
            // OnStart throws.
            Exception e = Assert.ThrowsAny<Exception>(() => new Service().RunOnStart());
            Assert.StartsWith("DB Connect Failed: ", e.Message);
            Assert.EndsWith("\t DB Connect Failed: 0", Read("HeartBeatCheck"));
        }

        [Fact]
        public void FolderWatchEmailsOnceForWaitingFiles()
        {
            TestRegistry.Set(Services, "HeartBeatTimer", "1");
            TestRegistry.Set(Services, "HeartBeatMaxFileAge", "0");
            TestRegistry.Set(Services, "HeartBeatEmailStamp", "");
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "V1.DAT"), "");
            File.WriteAllText(Path.Combine(folder, "V2.DAT"), "");
            string subject = string.Format("Subject: Server {0} has export files waiting.", Environment.MachineName);
            // Splitting the SMTP log on the subject counts mails: n occurrences give n + 1 parts.
            Func<int> mails = () => File.ReadAllText(Environment.GetEnvironmentVariable("SMTPD_LOG")).Split(new[] { subject }, StringSplitOptions.None).Length - 1;
            int before = mails();

            HeartBeatRegistry regData = new HeartBeatRegistry();
            string accounts = Environment.GetEnvironmentVariable("SMTPD_ACCOUNTS");
            string account = File.ReadAllText(accounts);
            try
            {
                // The mail server turns the sign-in down: the lost email is recorded.
                File.WriteAllText(accounts, "HeartBeat@mailer.example another-password\n");
                // Both threads share one HeartBeatRegistry; the second watches a folder that does
                // not exist, whose path is later expected in HeartBeatError.
                foreach (string watched in new[] { folder, folder + "missing" })
                    new Thread(new FolderScanThread { regData = regData, folderName = watched, bShouldRun = true }.StartPolling).Start();
                WaitFor(() => Read("HeartBeatError").Contains("\t ERROR - Thread failed: 535 5.7.8 Authentication credentials invalid"));
            }
            finally
            {
                // Restored in finally, so later sign-ins succeed even when the wait fails.
                File.WriteAllText(accounts, account);
            }
            // The refused sign-in sent no mail.
            Assert.Equal(before, mails());
            // Clearing the stamp again lets a later tick send the mail that was refused.
            TestRegistry.Set(Services, "HeartBeatEmailStamp", "");
            WaitFor(() => mails() > before && Read("HeartBeatError").Contains(folder + "missing"));
            Directory.CreateDirectory(folder + "missing");

            // The second file, in the same 12 hours, sends nothing more.
            Thread.Sleep(2000);
            Assert.Equal(before + 1, mails());
            Assert.Contains("Location:\t" + folder + "\n", File.ReadAllText(Environment.GetEnvironmentVariable("SMTPD_LOG")));
            // The shared registry's stamp must lie within two minutes of now.
            Assert.InRange(DateTime.Now - regData.getTimeStamp(), TimeSpan.Zero, TimeSpan.FromMinutes(2));
        }

        [Fact]
        public void ServiceWatchReportsWhatItCannotCheck()
        {
            TestRegistry.Set(Services, "HeartBeatTimer", "1");
            // Clearing HeartBeatError first means the check below can only match an error this
            // thread writes.
            TestRegistry.Set(Services, "HeartBeatError", "");
            new Thread(new TorreLorThread { regData = new HeartBeatRegistry(), serviceName = "WinSSHD", bShouldRun = true }.StartPolling).Start();
            // Mono has no service control manager: GetServices throws on every tick.
            WaitFor(() => Read("HeartBeatError").EndsWith("\t ERROR - Thread failed: The method or operation is not implemented."));
        }
    }
}
