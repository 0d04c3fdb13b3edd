/*
 * Runs an external DFU tool to update a device over a USB serial port, one process per call, with
 * no window and its output left unredirected. The returned task receives the exit code, or is
 * canceled when the token fires, which leaves the process running.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Utils
{
    public class nrfutilWrapper
    {
        readonly string nrfutilExecutablePath;

        public nrfutilWrapper(string executablePath)
        {
            nrfutilExecutablePath = executablePath;
        }

        Process CreateProcess(string arguments)
        {

            ProcessStartInfo psi = new ProcessStartInfo(nrfutilExecutablePath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                CreateNoWindow = true
            };

            var process = new Process()
            {
                StartInfo = psi,
            };

            return process;
        }


        public Task<int> ExecDfuSerialUsbUpdateAsync(string comPort, string packageFile, CancellationToken token)
        {
            // COM port "COM5" and package "fw.zip" give dfu usb-serial -p COM5 -pkg "fw.zip"; only
            // the package path is quoted.
            var proc = CreateProcess($"dfu usb-serial -p {comPort} -pkg \"{packageFile}\"");

            Trace.WriteLine("Starting update: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);

            TaskCompletionSource<int> tskSource = new TaskCompletionSource<int>();

            proc.EnableRaisingEvents = true;
            // Exit and cancellation race through the Try methods, and whichever happens first
            // settles the task.
            proc.Exited += (s, a) => { tskSource.TrySetResult(proc.ExitCode); };

            token.Register(() => { tskSource.TrySetCanceled(); });

            proc.Start();

            return tskSource.Task;

        }

    }
}
