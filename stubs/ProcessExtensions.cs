// Stand-in for the ProcessExtensions library (namespace murrayju.ProcessExtensions), which starts
// a program in the logged-on user's session from a Windows service. No registry serves it; here
// there is one user session, so the program is started in this one.
using System.Diagnostics;

namespace murrayju.ProcessExtensions
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Starts appPath with cmdLine in workDir (each optional) and returns whether it started;
        /// throws when the program cannot be found or run.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
        {
            ProcessStartInfo info = new ProcessStartInfo(appPath, cmdLine ?? "");
            info.UseShellExecute = false;
            info.CreateNoWindow = !visible;
            if (workDir != null)
            {
                info.WorkingDirectory = workDir;
            }
            using (Process process = Process.Start(info))
            {
                return process != null;
            }
        }
    }
}
