using System.Diagnostics;

namespace Dorvolio.EasyNetQ.Connector
{
    /// <summary>
    /// Asks Windows' service control manager about a service through "sc query NAME".
    /// </summary>
    public static class WindowsServiceChecker
    {
        public static bool IsServiceInstalled(string serviceName)
        {
            // sc answers "FAILED 1060" for a service that does not exist.
            return !Query(serviceName).Contains("FAILED 1060");
        }

        public static bool IsServiceRunning(string serviceName)
        {
            return Query(serviceName).Contains("RUNNING");
        }

        private static string Query(string serviceName)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("sc", "query " + serviceName)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
