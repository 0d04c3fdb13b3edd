/*
 * Drives an external bootloader programming executable for one device chosen by VID and PID: each
 * public call starts one process with a mode number, a hex file path and a Vid_XXXX&Pid_XXXX
 * selector as quoted arguments. Key:Value lines on its standard output raise ProgressUpdated or
 * fill a DeviceInfo. When the process exits, its exit code either completes the returned task with
 * that DeviceInfo or faults it with an exception. Calls share only the constructor values and the
 * ProgressUpdated subscribers, so each call runs its own process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Utils
{
    public class PIC24HIDBootLdrProg
    {
        /// <summary>
        /// Exit codes reported by the programmer; ThrowOnExitCodeError accepts 1, 5, 6 and 7 and
        /// rejects every other value, including 0.
        /// </summary>
        private enum ExitCodes
        {
            EXIT_CODE_DEVICE_NOT_FOUND = 0,
            EXIT_CODE_DEVICE_CORRECTLY_PROGRAMMED = 1,
            EXIT_CODE_DEVICE_TIMEOUT = 2,
            EXIT_CODE_DEVICE_ERROR = 3,
            EXIT_CODE_FILE_ERROR = 4,
            EXIT_CODE_CHECK_VERSION_OK = 5,
            EXIT_CODE_VERIFY_OK = 6,
            EXIT_CODE_RESET_OK = 7,
            EXIT_CODE_VERIFY_MISMATCH = 8,

        };

        /// <summary>
        /// Passed to the executable as the first argument, as its integer value in quotes.
        /// </summary>
        private enum Modes
        {
            PROGRAM_MODE = 0,
            CHECK_VERSION_MODE = 1,
            RESET_MODE = 2,
            VERIFY_MODE = 3,
        };

        /// <summary>
        /// Result of a run; any field the process does not report keeps its default, null for the
        /// versions and 0 for the numbers.
        /// </summary>
        public struct DeviceInfo
        {
            public Version BootVersion;
            public Version AppVersion;
            public uint RadioChannel;
            public uint SerialNo;
            public uint PCBCode;
        }

        //progress updated event
        public event EventHandler<int> ProgressUpdated;

        //command params
        readonly private string exePath;
        readonly private short pid;
        readonly private short vid;

        public PIC24HIDBootLdrProg(string executablePath, short vid, short pid)
        {
            this.exePath = executablePath;
            this.vid = vid;
            this.pid = pid;

        }

        /// <summary>
        /// Builds the same selector format that ExecProg embeds; vid 0x1234 and pid 0x0A0B give
        /// "Vid_1234&amp;Pid_0A0B".
        /// </summary>
        string CreatePidVidArgsString()
        {
            return String.Format("Vid_{0:X4}&Pid_{1:X4}", this.vid, this.pid);
        }

        private DeviceInfo ExtractDeviceInfo(StreamReader reader)
        {
            int lineNo = 0;
            DeviceInfo info = new DeviceInfo();

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();


                switch (lineNo)
                {
                    case 0:
                        Version.TryParse(line, out info.AppVersion);
                        break;
                    case 1:
                        uint.TryParse(line, out info.RadioChannel);
                        break;
                    case 2:
                        uint.TryParse(line, out info.SerialNo);
                        break;
                    case 3:
                        uint.TryParse(line, out info.PCBCode);
                        break;
                    // A fifth line makes the reader drain the rest of the stream, so EndOfStream
                    // ends the loop right after.
                    default:
                        reader.ReadToEnd();
                        break;
                }
                lineNo++;
            }
            return info;
        }

        /// <summary>
        /// Turns a programmer exit code into an exception; 0 means device not found here, not
        /// success.
        /// </summary>
        void ThrowOnExitCodeError(int exitcode)
        {
            switch (exitcode)
            {
                case (int)ExitCodes.EXIT_CODE_DEVICE_NOT_FOUND:
                    throw new Exception("Device not found");
                case (int)ExitCodes.EXIT_CODE_DEVICE_CORRECTLY_PROGRAMMED:
                    //ok
                    break;
                case (int)ExitCodes.EXIT_CODE_DEVICE_TIMEOUT:
                    throw new Exception("Timeout while programming device");
                case (int)ExitCodes.EXIT_CODE_DEVICE_ERROR:
                    throw new Exception("Communication error with device");
                case (int)ExitCodes.EXIT_CODE_FILE_ERROR:
                    throw new Exception("Firmware file not found");
                case (int)ExitCodes.EXIT_CODE_CHECK_VERSION_OK:
                    //ok
                    break;
                case (int)ExitCodes.EXIT_CODE_VERIFY_OK:
                    //ok
                    break;
                case (int)ExitCodes.EXIT_CODE_RESET_OK:
                    //ok
                    break;
                case (int)ExitCodes.EXIT_CODE_VERIFY_MISMATCH:
                    throw new Exception("Firmware verify failed");
                // Codes outside the enum, such as 9 or -1, still fail and carry the raw number in
                // the message.
                default:
                    throw new Exception($"Process terminated with undefined exitcode {exitcode}");
            }
        }

        /// <summary>
        /// Starts the process and returns at once; the task is completed from the Exited handler,
        /// or faulted below if setup or Start throws, so callers see every failure through the task
        /// rather than as a thrown exception.
        /// </summary>
        private Task<DeviceInfo> ExecProg(Modes mode, string hexfile = "", CancellationToken? token = null)
        {
            TaskCompletionSource<DeviceInfo> tcs = new TaskCompletionSource<DeviceInfo>();
            DeviceInfo devInfo = new DeviceInfo();


            // The hex path is a positional argument, so an empty one becomes "_" to keep the
            // argument present; GetDeviceInfo and ResetDevice depend on this.
            if (hexfile == string.Empty)
                hexfile = "_";

            try
            {

                // For VERIFY_MODE, hexfile "a.hex", vid 0x1234 and pid 0x0A0B the arguments are
                // "3" "a.hex" "Vid_1234&Pid_0A0B".
                var psi = new ProcessStartInfo()
                {
                    FileName = exePath,
                    Arguments = $"\"{(int)mode}\" \"{hexfile}\" \"Vid_{this.vid:X4}&Pid_{this.pid:X4}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };


                var process = new Process() { StartInfo = psi, EnableRaisingEvents = true };

                process.OutputDataReceived += (object sender, DataReceivedEventArgs args) =>
                {

                    if (args.Data == null || args.Data == string.Empty)
                        return; //nothing to do...

                    // Splits only at the first colon, so "BootVersion:1.2.3" gives key
                    // "BootVersion" and value "1.2.3" and a value may itself contain colons; lines
                    // without a colon and unknown keys are ignored.
                    string[] reply = args.Data.Split(new char[] { ':' }, 2);

                    if (reply.Length < 2)
                        return;

                    if (reply[0] == "Progress")
                    {
                        // Non-numeric progress is dropped; numbers are passed on as they are, from
                        // the thread that reads the output rather than the caller's.
                        if (int.TryParse(reply[1], out var progress))
                            ProgressUpdated?.Invoke(this, progress);
                    }
                    else if (reply[0] == "BootVersion")
                    {
                        // devInfo is a struct captured by the closure, so these writes reach the
                        // copy that is later passed to SetResult.
                        Version.TryParse(reply[1], out devInfo.BootVersion);
                    }
                    else if (reply[0] == "AppVersion")
                    {
                        Version.TryParse(reply[1], out devInfo.AppVersion);
                    }
                    else if (reply[0] == "SerialNo")
                    {
                        // A repeated key overwrites the earlier value, and an unparsable one
                        // resets the field to 0, or to null for the versions.
                        uint.TryParse(reply[1], out devInfo.SerialNo);
                    }
                    else if (reply[0] == "RadChannel")
                    {
                        uint.TryParse(reply[1], out devInfo.RadioChannel);
                    }
                    else if (reply[0] == "PCBCode")
                    {
                        uint.TryParse(reply[1], out devInfo.PCBCode);
                    }
                };


                // Exit is reported only because EnableRaisingEvents is set; WaitForExit lets the
                // output lines still being delivered reach devInfo first, and the process is
                // disposed here once its result has been taken.
                process.Exited += (object sender, EventArgs args) =>
                {
                    try
                    {
                        process.WaitForExit();
                        ThrowOnExitCodeError(process.ExitCode);
                        tcs.SetResult(devInfo);
                    }
                    catch (Exception e)
                    {
                        tcs.SetException(e);
                    }
                    
                     process.Dispose();
                };

                // If Start throws, Exited never fires and the outer catch faults the task instead.
                process.Start();


                // Output lines reach the handler only once asynchronous reading has begun here.
                process.BeginOutputReadLine();

                // Only ProgramFirmware and Verify pass a token. Cancelling kills the process,
                // which then ends through Exited, so the task is settled from its exit code rather
                // than marked canceled; a token that is already cancelled kills it at once.
                if(token != null)
                {
                    token.Value.Register(new System.Action(()=>{
                        try
                        {
                            // HasExited and Kill can throw when the process is already gone or
                            // disposed; any such error is swallowed.
                            if (!process.HasExited)
                                process.Kill();
                        }
                        catch //ignore all errors
                        {
                        }
                    }));
                }

            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }

            return tcs.Task;

        }


        /// <summary>
        /// Reads versions, serial number, radio channel and PCB code without a hex file, and cannot
        /// be cancelled.
        /// </summary>
        public Task<DeviceInfo> GetDeviceInfo()
        {
            return ExecProg(Modes.CHECK_VERSION_MODE);
        }


        /// <summary>
        /// The DeviceInfo from the run stays in the returned task but is hidden behind the plain
        /// Task type.
        /// </summary>
        public Task ProgramFirmware(string hexFile, CancellationToken token)
        {
            return ExecProg(Modes.PROGRAM_MODE, hexFile, token);
        }

        public Task ResetDevice()
        {
            return ExecProg(Modes.RESET_MODE);
        }

        public Task Verify(string hexFile, CancellationToken token)
        {
            return ExecProg(Modes.VERIFY_MODE, hexFile, token);
        }
    }
}
