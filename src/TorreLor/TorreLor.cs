/*
 * Watches agency export folders and a fixed list of other services, and sends email alerts.
 * OnStart waits 15 seconds and loads agencies whose Sys_System rows hold an sClinicalFolder path.
 * It then starts one folder-scan thread per agency whose folder exists and one service-check
 * thread per listed service. Each thread only creates a System.Timers.Timer that ticks every
 * HeartBeatTimer minutes and then ends; the checks run in the timer callbacks. All workers share
 * one HeartBeatRegistry, and with it the lock, the email stamp and the HeartBeatError value where
 * failures are recorded; all emails go through SendMail under its lock.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceProcess;
using System.Collections.ObjectModel;
using System.Threading;


namespace TorreLor
{
    public class TorreLor : ServiceBase
    {
        /// <summary>
        /// Milliseconds per second and per minute.
        /// </summary>
        public const int SECOND = 1000;
        public const int MINUTE = 60000;
        /// <summary>
        /// Number of service-check threads started; it is also the next index into myThreads and
        /// hbThread.
        /// </summary>
        private int serviceCount;
        /// <summary>
        /// Number of folder scans started. The arrays are sized by the agency count, so slots past
        /// this count stay null when folders are missing.
        /// </summary>
        private int iAgencyCount;
        public Thread[] myThreads;
        public Thread[] folderThreads;
        public TorreLorThread[] hbThread;
        public FolderScanThread[] hbFolderScan;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Filled by findAgencies in OnStart and read by StartFolderScanThreads, so that order is
        /// required.
        /// </summary>
        private Collection<Common.HBSSystem> agencyList = new Collection<Common.HBSSystem>();
        /// <summary>
        /// One instance is handed to every worker, so all threads share its lock and its
        /// HeartBeatEmailStamp value.
        /// </summary>
        private HeartBeatRegistry regData = new HeartBeatRegistry();
        /// <summary>
        /// Guards the error write in StartFolderScanThreads.
        /// </summary>
        object thisLock = new Object();

        public TorreLor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If findAgencies throws, a zero count is recorded and the exception is rethrown, so the
        /// service fails to start and no threads run. Folder scans start before service checks.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Thread.Sleep(TimeSpan.FromSeconds(15));
            //Get the list of agencies and how many there are.
            Common.HBSDataBase hbsdata = new Common.HBSDataBase();
            // Agencies are kept only if they have Sys_System rows whose description starts with
            // this text.
            hbsdata.sysValue = "sClinicalFolder";
            iAgencyCount = 0;
            Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "Starting up.", false);
            try
            {
                hbsdata.findAgencies(ref agencyList);
            }
            catch (Exception e)
            {
                regData.writeReg("DB Connect Failed: 0", "HeartBeatCheck");
                throw new Exception("DB Connect Failed: " + e.Message);
            }
            // kick off our Folder Scan Threads
            StartFolderScanThreads();

            // kick off our ServiceManager Threads
            StartServiceManagerThreads();
            base.OnStart(args);
            Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "Exit OnStart", true);
        }

        protected override void OnStop()
        {
            Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "OnStop", true);
        }
        /// <summary>
        /// Starts one checker per name, 250 ms apart, so their timers tick staggered. The index
        /// follows the foreach order, so serviceList[serviceCount] is the current name.
        /// </summary>
        private void StartServiceManagerThreads()
        {
            // make a list of services to start!!
            List<string> serviceList = new List<string>();
            serviceList.Add("MelraFen");
            serviceList.Add("HBSServices");
            serviceList.Add("ZalsaVel");
            serviceList.Add("WinSSHD");
            serviceList.Add("HBSValidationServer");
            serviceCount = 0;
            try
            {
                myThreads = new Thread[serviceList.Count()];
                hbThread = new TorreLorThread[serviceList.Count()];
                //create service manager thread and start running
                foreach(string name in serviceList)
                {
                    hbThread[serviceCount] = new TorreLorThread();
                    hbThread[serviceCount].serviceName = serviceList[serviceCount];
                    hbThread[serviceCount].regData = regData;
                    hbThread[serviceCount].bShouldRun = true;
                    myThreads[serviceCount] = new Thread(hbThread[serviceCount].StartPolling);
                    myThreads[serviceCount].Start();
                    Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "ServiceManager Thread started: " + serviceList[serviceCount], true);
                    serviceCount++;
                    Thread.Sleep(250);
                }
            }
            catch (Exception e)
            {
                Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "Thread Launch failed: " + e, true);
                // A failure is logged and rethrown out of OnStart; threads already started keep
                // their timers.
                throw new Exception("Thread Launch failed: " + e);
            }

        }
        /// <summary>
        /// Example: three agencies, one with no folder on disk, give arrays of three, two scans and
        /// 'Agencies polling: 2'. A failure part way through is only recorded in HeartBeatError, so
        /// OnStart goes on to the service checks; it rethrows only if that registry write fails
        /// too.
        /// </summary>
        private void StartFolderScanThreads()
        {
           
            string folderName;
            try
            {
                folderThreads = new Thread[agencyList.Count];
                hbFolderScan = new FolderScanThread[agencyList.Count];

                // create folder scanning thread and start running, only if the sClinicalFolder path exist.
                foreach (Common.HBSSystem agency in agencyList)
                {
                    // TryGetValue leaves folderName null when the agency has no sClinicalFolder
                    // entry.
                    agency.systemList.TryGetValue("sClinicalFolder", out folderName);
                    if (!string.IsNullOrEmpty(folderName))
                    {
                        if (System.IO.Directory.Exists(folderName))
                        {
                            regData.writeReg("Starting agency: " + agency.dbName, "HeartBeatAgency");
                            Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "Starting agency: " + agency.dbName, true);

                            hbFolderScan[iAgencyCount] = new FolderScanThread();
                            hbFolderScan[iAgencyCount].bShouldRun = true;
                            hbFolderScan[iAgencyCount].regData = regData;
                            hbFolderScan[iAgencyCount].folderName = agency.systemList["sClinicalFolder"];
                            folderThreads[iAgencyCount] = new Thread(hbFolderScan[iAgencyCount].StartPolling);
                            folderThreads[iAgencyCount].Start();
                            Common.Utility.writeLog(System.IO.Path.GetTempPath(), "heartbeat.log", "FolderScan Thread started: " + agency.systemList["sClinicalFolder"], true);
                            iAgencyCount++;
                            Thread.Sleep(250);
                        }
                    }
                }
                regData.writeReg("Agencies polling: " + iAgencyCount.ToString(), "HeartBeatCheck");
            }
            catch (Exception e)
            {
                try
                {
                    lock (thisLock)
                    {
                        regData.writeReg("ERROR - Thread failed: " + e.Message, "HeartBeatError");
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Thread Launch failed: " + e);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }


    /// <summary>
    /// Holds one agency folder's settings; StartPolling arms a timer whose callback scans that
    /// folder.
    /// </summary>
    public class FolderScanThread
    {
        public const int SECOND = 1000;
        public const int MINUTE = 60000;
        System.Timers.Timer aTimer;
        string machineInternal;
        string dnsValue;
        public HeartBeatRegistry regData;
        public bool bShouldRun;
        public string folderName;
        object thisLock = new Object();
        /// <summary>
        /// Optional machine name to report; empty means this computer's name.
        /// </summary>
        public string machineName = string.Empty;

        /// <summary>
        /// Marks the thread as background, reads the settings once and arms the timer; the thread
        /// then ends while the timer keeps firing. HeartBeatTimer must parse as a whole number
        /// above zero: 10 gives 1 × 60000 × 10 = 600000 ms, a scan every ten minutes.
        /// </summary>
        public void StartPolling()
        {
            Thread.CurrentThread.IsBackground = true;
            int timer = Convert.ToInt32(regData.HeartBeatTimer);
            dnsValue = regData.HeartBeat;
            machineInternal = string.IsNullOrEmpty(machineName) ? Environment.MachineName : machineName;

            aTimer = new System.Timers.Timer(1 * MINUTE * timer);
            aTimer.Elapsed += (s, e) => ScanFolder(machineInternal, dnsValue, folderName, regData);
            aTimer.Start();
        }
        /// <summary>
        /// Reads the file-age limit on every tick, so registry changes take effect without a
        /// restart. Any exception ends this tick's loop and is recorded in HeartBeatError.
        /// </summary>
        private static void ScanFolder(string machineInternal, string dnsValue, string folderName, HeartBeatRegistry regData)
        {
            int fileAgeLimit = Convert.ToInt32(regData.HeartBeatMaxFileAge);
            try
            {
                System.IO.FileInfo[] exportFiles = Common.Utility.listDirFiles(folderName, "*.DAT");
                foreach (System.IO.FileInfo file in exportFiles)
                {
                    // The stamp is read for each file because an email sent inside this loop
                    // resets it.
                    TimeSpan HbSpan = DateTime.Now - regData.getTimeStamp();
                    TimeSpan WaitSpan = DateTime.Now - file.CreationTime;
                    // Only send email every 12 hours and only after the max file age.
                    if ((WaitSpan.TotalMinutes >= fileAgeLimit) && (HbSpan.TotalHours >= 12.0))
                    {
                        // The stamp is written first, so later files in this pass, and other
                        // agencies' scans sharing regData, see under 12 hours and send nothing.
                        // Example: with a limit of 5, a file created 7 minutes ago and a stamp 13
                        // hours old send one email; a second old file in the same pass does not.
                        regData.updateTimeStamp();
                        // Files waiting past the limit, we send an email.
                        lock (SendMail.thisLock)
                        {
                            SendMail.fromAddress = "HeartBeat@mailer.example";
                            SendMail.toAddress = "ITSupport@mailer.example";
                            SendMail.host = "mail.mailer.example";
                            SendMail.networkId = "HeartBeat@mailer.example";
                            SendMail.networkPW = "<SMTP_PASSWORD>";
                            SendMail.subject = string.Format("Server {0} has export files waiting.", machineInternal);
                            SendMail.body = string.Format("Server:\t{0} / {1}\nLocation:\t{2}\nContains files not imported for over {3} minutes\n\nCurrent Time:\t{4}",
                                machineInternal,
                                dnsValue, 
                                file.DirectoryName,
                                fileAgeLimit,
                                DateTime.Now);
                            SendMail.sendMail();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Write out the message.
                regData.writeReg("ERROR - Thread failed: " + e.Message, "HeartBeatError");
            }
        }
    }
    /// <summary>
    /// Holds one service name; StartPolling arms a timer whose callback checks that the service is
    /// running.
    /// </summary>
    public class TorreLorThread
    {
        public const int SECOND = 1000;
        public const int MINUTE = 60000;
        string dnsValue;
        System.Timers.Timer aTimer;
        object thisLock = new Object();
        public HeartBeatRegistry regData;
        public bool bShouldRun;
        public string serviceName;
        public string machineName;
        public string machineInternal;
        /// <summary>
        /// An empty serviceName throws on this worker thread before any timer exists, so that
        /// service is never checked. The interval works as in FolderScanThread.
        /// </summary>
        public void StartPolling()
        {
            Thread.CurrentThread.IsBackground = true;
            int timer = Convert.ToInt32(regData.HeartBeatTimer);

            dnsValue = regData.HeartBeat;
            if (string.IsNullOrEmpty(serviceName)) throw new ArgumentException("Param cannot be null or empty!", "serviceName");
            machineInternal = string.IsNullOrEmpty(machineName) ? Environment.MachineName : machineName;

            aTimer = new System.Timers.Timer(1 * MINUTE * timer);
            aTimer.Elapsed += (s, e) => EnsureRunningService(serviceName, machineInternal, dnsValue, regData);
            aTimer.Start();
        }

        /// <summary>
        /// Looks the service up by exact name on the target machine and returns quietly when it is
        /// not installed. Any state but Running, including paused or pending, sends an email on
        /// every tick, with no 12-hour spacing.
        /// </summary>
        private static void EnsureRunningService(string serviceName, string machineInternal, string dnsValue, HeartBeatRegistry regData)
        {
            try
            {
                ServiceController[] controllers = ServiceController.GetServices(machineInternal);
                List<ServiceController> controller = controllers.Where(svc => svc.ServiceName == serviceName).ToList();
                if (controller.Count == 0)
                {
                    return;
                }
                ServiceController sc = controller[0];
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    string subject;
                    string body;
                    // Only this one service is started. Start does not wait for it to run; if
                    // Start throws, the error goes to HeartBeatError and no email is sent.
                    if (serviceName == "WinSSHD")
                    {
                        sc.Start();
                        subject = string.Format("{0} on {1} was restarted", serviceName, machineInternal);
                        body = string.Format("{0} on {1} / {2} was restarted as of {3}", serviceName, machineInternal, dnsValue, DateTime.Now);
                    }
                    else
                    {
                        subject = string.Format("{0} on {1} is not running", serviceName, machineInternal);
                        body = string.Format("{0} on {1} / {2} is not running as of {3}", serviceName, machineInternal, dnsValue, DateTime.Now);
                    }
                    lock (SendMail.thisLock)
                    {
                        SendMail.fromAddress = "HeartBeat@mailer.example";
                        SendMail.toAddress = "ITSupport@mailer.example";
                        SendMail.host = "mail.mailer.example";
                        SendMail.networkId = "HeartBeat@mailer.example";
                        SendMail.networkPW = "<SMTP_PASSWORD>";
                        SendMail.subject = subject;
                        SendMail.body = body;
                        SendMail.sendMail();
                    }
                }
                controller.Clear();
            }
            catch (Exception e)
            {
                // Write out the message.
                regData.writeReg("ERROR - Thread failed: " + e.Message, "HeartBeatError");
            }
        }
    }
}
