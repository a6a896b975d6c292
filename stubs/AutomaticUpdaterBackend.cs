// Stand-in for the automatic updater library (namespace wyDay.Controls) that checks an update
// server for a newer version of the program. No registry serves it and the server can't be had:
// this one reads a local feed instead, the text file named by the environment variable
// MISCAN_UPDATE_FEED, whose first line is the newest version and whose other lines are its changes.
// Nothing is downloaded or replaced.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace wyDay.Controls
{
    public enum UpdateStepOn
    {
        Nothing,
        UpdateReadyToInstall
    }

    public class FailArgs : EventArgs
    {
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class SuccessArgs : EventArgs
    {
        public string Version { get; set; }
    }

    public delegate void FailHandler(object sender, FailArgs e);
    public delegate void SuccessHandler(object sender, SuccessArgs e);

    public class AutomaticUpdaterBackend
    {
        public const string FeedVariable = "MISCAN_UPDATE_FEED";

        readonly Version runningVersion;
        string newVersion;

        public event EventHandler ReadyToBeInstalled;
        public event FailHandler UpdateFailed;
        public event SuccessHandler UpToDate;
        public event SuccessHandler UpdateSuccessful;
        public event FailHandler CheckingFailed;
        public event FailHandler DownloadingOrExtractingFailed;

        public UpdateStepOn UpdateStepOn { get; private set; }
        public string Changes { get; private set; }

        /// <summary>
        /// The running program is the one that creates the backend.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AutomaticUpdaterBackend()
        {
            runningVersion = Assembly.GetCallingAssembly().GetName().Version;
        }

        /// <summary>
        /// Reads the feed; true when it names a version newer than the running program's.
        /// </summary>
        public bool ForceCheckForUpdate()
        {
            string feed = Environment.GetEnvironmentVariable(FeedVariable);
            string[] lines;
            Version latest;
            try
            {
                if (string.IsNullOrEmpty(feed))
                {
                    throw new InvalidOperationException(FeedVariable + " names no update feed");
                }
                lines = File.ReadAllLines(feed);
                latest = Version.Parse(lines[0].Trim());
            }
            catch (Exception ex)
            {
                CheckingFailed?.Invoke(this, new FailArgs { ErrorTitle = "Checking for updates failed", ErrorMessage = ex.Message });
                return false;
            }

            if (latest <= runningVersion)
            {
                UpToDate?.Invoke(this, new SuccessArgs { Version = latest.ToString() });
                return false;
            }

            newVersion = latest.ToString();
            Changes = string.Join(Environment.NewLine, lines, 1, lines.Length - 1);
            UpdateStepOn = UpdateStepOn.UpdateReadyToInstall;
            ReadyToBeInstalled?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void InstallNow()
        {
            UpdateStepOn = UpdateStepOn.Nothing;
            UpdateSuccessful?.Invoke(this, new SuccessArgs { Version = newVersion });
        }
    }
}
