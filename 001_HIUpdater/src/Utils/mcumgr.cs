/*
 * Wraps an external command-line tool: every command gets the connection type and quoted
 * connection string prepended and runs in its own process, started from the application base
 * directory with no window and standard output redirected. Each call returns a task that takes the
 * process exit code when the process exits, or turns canceled when the token fires. Cancelling
 * does not stop the process, and the process is disposed in its Exited handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Utils
{
    public class mcumgr
    {
        private readonly string _executablePath;
        private readonly string _connType;
        private readonly string _connString;


        public mcumgr(string executablePath, string connType, string connString)
        {
            _executablePath = executablePath; 
            _connType = connType;
            _connString = connString;
        }

        private Process CreateProcess(string arguments)
        {
            // With connType "serial", connString "dev=COM3" and arguments "reset" this gives
            // --conntype serial --connstring "dev=COM3" reset.
            string argString = $"--conntype {_connType} --connstring \"{_connString}\" {arguments}";
       
            ProcessStartInfo psi = new ProcessStartInfo(_executablePath, argString)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                CreateNoWindow = true
            };

            var process = new Process() { StartInfo = psi };

            return process;
        }

        public ImageUploadResult ImageUploadAsync(string imagePath,CancellationToken ctk)
        {
            // Returns as soon as the process starts; the caller gets both the exit-code task and
            // the redirected output reader to consume while the upload runs.
            var process = CreateProcess($" image upload \"{imagePath}\"");
         
            Trace.WriteLine("Starting image upload: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);

            TaskCompletionSource<int> tskSource = new TaskCompletionSource<int>();

            process.EnableRaisingEvents = true;
            // TrySetResult and TrySetCanceled let exit and cancellation race: whichever comes
            // first settles the task and the other is ignored.
            process.Exited += (s, a) => { 
                tskSource.TrySetResult(process.ExitCode); 
                process.Dispose();
            };

            // Only the task is cancelled here; the tool keeps running until it exits on its own.
            ctk.Register(() => { tskSource.TrySetCanceled(); });

            process.Start();

            return new ImageUploadResult
            {
                Task = tskSource.Task,
                OutputStream = process.StandardOutput
            };
        }

        public Task<int> ResetAsync(CancellationToken ctk)
        {
            var process = CreateProcess("reset");

            Trace.WriteLine("Device reset: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);

            TaskCompletionSource<int> tskSource = new TaskCompletionSource<int>();

            process.EnableRaisingEvents = true;
            process.Exited += (s, a) => { tskSource.TrySetResult(process.ExitCode); process.Dispose(); };

            ctk.Register(() => { tskSource.TrySetCanceled(); });

            process.Start();

            return tskSource.Task;
        }

        /// <summary>
        /// Pairs an upload's exit-code task with the reader for its standard output.
        /// </summary>
        public class ImageUploadResult
        {
            public StreamReader OutputStream { get; set; }
            public Task<int> Task { get; set; }
        }
    }
}
