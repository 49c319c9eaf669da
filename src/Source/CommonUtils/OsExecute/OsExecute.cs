using System.Diagnostics;
using System.Text;

namespace CommonUtils.OsExecute
{
    public class OsExecute : IOsExecute
    {
        private const int STILL_ACTIVE = 0x103; // The exit code Windows gives a process that is still running

        // Runs the program and returns its exit code, or STILL_ACTIVE when it is still running after timeoutMs
        public int Run(string fileName, string arguments, bool hideWindow, out string output, int timeoutMs)
        {
            StringBuilder outputBuilder = new StringBuilder();
            // Standard output and standard error share one builder, so their lines interleave in
            // arrival order. Data is null at end of stream.
            DataReceivedEventHandler appendOutput = (sender, e) =>
            {
                if (e.Data != null)
                {
                    // Both handlers can run at the same time on pool threads.
                    lock (outputBuilder)
                    {
                        outputBuilder.AppendLine(e.Data);
                    }
                }
            };

            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(fileName, arguments);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = hideWindow;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.OutputDataReceived += appendOutput;
                process.ErrorDataReceived += appendOutput;

                process.Start();
                // Asynchronous reading keeps the child from blocking on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                int exitCode = STILL_ACTIVE;
                if (process.WaitForExit(timeoutMs))
                {
                    // Waits until the redirected output is read to its end
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }

                // After a timeout the handlers may still be appending, so the read takes the same
                // lock.
                lock (outputBuilder)
                {
                    output = outputBuilder.ToString();
                }

                // Disposing releases the handle only. A process that timed out keeps running.
                return exitCode;
            }
        }
    }
}
