/*
 * Runs a Windows service that, on start, ends any running copy of the capture utility and launches
 * it again through ProcessExtensions. It then waits five seconds and wires the update backend's
 * events to a daily forced update check. A background thread then fetches the public IP at once
 * and each minute, replaces the scanner held in HostService, and hosts MIScanService at a fixed
 * local HTTPS address. Stopping disposes the minute timer, stops the host and disposes the
 * scanner. State shared with the rest of the program sits in HostService's statics: scanner and
 * PublicIP.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using murrayju.ProcessExtensions;
using MIScanClient;

namespace MIScanClientWinSvc
{
    internal class MIScanSvc : ServiceBase
    {
        /// <summary>
        /// Static so the static update handlers and the CheckForUpdate callback can reach it; it is
        /// assigned before updateTimer is created, so the first immediate callback already sees it.
        /// </summary>
        static wyDay.Controls.AutomaticUpdaterBackend auBackend;
        static Uri baseAddress;
        /// <summary>
        /// Minute timer for the public-IP refresh, created on the background start thread, so
        /// OnStop can run before it exists; StopService wraps its Dispose in a try for that case.
        /// </summary>
        System.Threading.Timer timer;
        /// <summary>
        /// Daily update-check timer; keeping the reference in a field keeps the timer from being
        /// garbage collected while the service runs.
        /// </summary>
        System.Threading.Timer updateTimer;
        /// <summary>
        /// Process name without extension: KillPreviousProcess compares it with
        /// Process.ProcessName, and StartDependentService appends ".exe" to build the path.
        /// </summary>
        String AlertExeName = "MIScanCaptureUtil";

        string uri = "https://localhost:8035/miscan";

        private System.ComponentModel.IContainer components = null;

        public MIScanSvc()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Old copies are killed before the new one is started, so the freshly launched
                // utility is not among those killed.
                KillPreviousProcess();
                StartDependentService();
                Thread.Sleep(5000);
                HostService.WriteLog("OnStart");

                auBackend = new wyDay.Controls.AutomaticUpdaterBackend();
                auBackend.ReadyToBeInstalled += auBackend_ReadyToBeInstalled;
                auBackend.UpdateFailed += auBackend_UpdateFailed;
                auBackend.UpToDate += auBackend_UpToDate;
                auBackend.UpdateSuccessful += auBackend_UpdateSuccessful;
                auBackend.CheckingFailed += auBackend_CheckingFailed;
                auBackend.DownloadingOrExtractingFailed += auBackend_DownloadingOrExtractingFailed;
                // Checks at once, then once a day.
                updateTimer = new System.Threading.Timer(CheckForUpdate, null, TimeSpan.Zero, TimeSpan.FromDays(1));
            }
            catch { }

            // Scanner setup and hosting run here so OnStart can return to the service controller
            // without waiting for them; failures are only logged.
            Thread thr = new Thread(() =>
            {
                string error = "";
                try
                {
                    // The first IP lookup runs on its own thread so a slow network call does not
                    // hold up the host start below.
                    Thread thr1 = new Thread(() => timer_Tick(new Object(), new EventArgs()));
                    thr1.Start();
                    // 60000 ms, so one tick a minute. A thread pool timer, as this thread runs no
                    // message loop for a forms timer.
                    timer = new System.Threading.Timer(state => timer_Tick(state, EventArgs.Empty), null, 60000, 60000);

                    // Any exception from disposing the previous scanner, including when none has
                    // been set yet, is ignored, so a new one is always created.
                    try
                    {
                        HostService.scanner.Dispose();
                    }
                    catch { }
                    HostService.scanner = new MIScanClient.Scanner();

                    error = "";
                }
                catch (Exception ex)
                {
                    HostService.WriteLog("OnStart.ex1: " + ex.ToString());
                }

                try
                {
                    error = "";

                    HostService.WriteLog("StartService.uri: " + uri);
                    // On a false result, error holds the text filled in by HostService.Start
                    // through the ref parameter.
                    if (StartService(uri, ref error))
                    {
                        HostService.WriteLog("StartService: success");
                    }
                    else
                    {
                        HostService.WriteLog("StartService: " + error);
                    }
                }
                catch (Exception ex)
                {
                    HostService.WriteLog("OnStart.ex2: " + ex.ToString());
                }
            });
            thr.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {

            try
            {
                if (HostService.PublicIP == null || HostService.PublicIP.Length == 0 || HostService.PublicIP == "127.0.0.1")
                {
                    HostService.PublicIP = HostService.GetPublicIPAddress();
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnStop()
        {
            try
            {
                StopService();
                HostService.scanner.Dispose();
            }
            catch (Exception ex)
            {
                HostService.WriteLog("OnStop: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns false, with the exception logged, when the URL cannot be parsed or Start throws;
        /// the parsed address stays in the static baseAddress.
        /// </summary>
        bool StartService(string url, ref string error)
        {
            try
            {
                error = "";
                baseAddress = new Uri(url);
                return HostService.Start<MIScanClient.MIScanService>(baseAddress, ref error);
            }
            catch (Exception ex)
            {
                HostService.WriteLog("StartService.ex: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Timer disposal has its own try so that a timer not yet created does not stop the host
        /// from being stopped.
        /// </summary>
        bool StopService()
        {
            try
            {
                timer.Dispose();
            }
            catch { }

            try
            {
                return HostService.Stop();
            }
            catch (Exception ex)
            {
                HostService.WriteLog("StopService.ex: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same check and logging as CheckForUpdate but without a try, so an exception from
        /// ForceCheckForUpdate reaches the caller.
        /// </summary>
        static void CheckEvery1Days(object state)
        {
            HostService.WriteLog("Test Windows Service Checking for update");
            bool updating = auBackend.ForceCheckForUpdate();
            HostService.WriteLog("force check for update result " + updating);
        }

        /// <summary>
        /// Installs only when the backend's current step is UpdateReadyToInstall; the event alone
        /// is not taken as enough.
        /// </summary>
        static void auBackend_ReadyToBeInstalled(object sender, EventArgs e)
        {
            if (auBackend.UpdateStepOn == wyDay.Controls.UpdateStepOn.UpdateReadyToInstall)
            {
                HostService.WriteLog("Ready to be install");
                auBackend.InstallNow();
            }
        }

        static void auBackend_UpdateFailed(object sender, wyDay.Controls.FailArgs e)
        {
            HostService.WriteLog("Update failed. Reason\r\nTitle: " + e.ErrorTitle + "\r\nMessage: " + e.ErrorMessage);
        }

        static void auBackend_UpToDate(object sender, wyDay.Controls.SuccessArgs e)
        {
            HostService.WriteLog("Already up-to-date! version " + e.Version);
        }

        static void auBackend_UpdateSuccessful(object sender, wyDay.Controls.SuccessArgs e)
        {
            HostService.WriteLog("Successfully updated to version " + e.Version);

            HostService.WriteLog("Changes: ");
            HostService.WriteLog(auBackend.Changes);
        }

        static void auBackend_CheckingFailed(object sender, wyDay.Controls.FailArgs e)
        {
            HostService.WriteLog("checking failed. Reason\r\nTitle: " + e.ErrorTitle + "\r\nMessage: " + e.ErrorMessage);
        }

        static void auBackend_DownloadingOrExtractingFailed(object sender, wyDay.Controls.FailArgs e)
        {
            HostService.WriteLog("checking failed. Reason\r\nTitle: " + e.ErrorTitle + "\r\nMessage: " + e.ErrorMessage);
        }

        /// <summary>
        /// Runs as the updateTimer callback on a thread pool thread; the catch keeps an exception
        /// from escaping the callback, and the outcome of the check arrives through the handlers
        /// wired in OnStart.
        /// </summary>
        static void CheckForUpdate(object state)
        {
            try
            {
                HostService.WriteLog("Test Windows Service Checking for update");
                bool updating = auBackend.ForceCheckForUpdate();
                HostService.WriteLog("force check for update result " + updating);
            }
            catch (Exception ex)
            {
                HostService.WriteLog($"CheckForUpdate: {ex.Message}");
            }
        }

        /// <summary>
        /// Kills each process on the machine whose name matches AlertExeName; an exception on any
        /// one ends the loop with only its message logged, leaving later matches running.
        /// </summary>
        void KillPreviousProcess()
        {
            try
            {
                Process[] pros = Process.GetProcesses();
                for (int i = 0; i < pros.Length; i++)
                {
                    Process pro = pros[i];
                    if (pro.ProcessName == AlertExeName)
                    {
                        pro.Kill();
                    }
                }
            }
            catch (Exception e) { HostService.WriteLog($"KillPreviousProcess: {e.Message}"); }
        }

        void StartDependentService()
        {
            try
            {
                // Path is the service executable's own folder plus the utility's file name.
                String path = System.Windows.Forms.Application.StartupPath + "\\" + AlertExeName + ".exe"; //Startup path of your project

                ProcessExtensions.StartProcessAsCurrentUser(path, null, null, true);
            }
            catch (Exception e) { HostService.WriteLog($"StartDependentService: {e.Message}"); }
        }

        /// <summary>
        /// Lets the start logic run outside the service controller, for example from a debugger;
        /// the null args are never read by OnStart.
        /// </summary>
        public void OnDebug() { OnStart(null); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // MIScanSvc
            // 
            this.ServiceName = "MIScanSvc";
        }

        #endregion
    }
}
