/*
 * Provides the shared base for device firmware updaters: StartUpdate logs the versions, awaits the
 * subclass's HandleUpdate and then reports the outcome through HandleCompleted, which raises a
 * final 100% progress on success and then the Completed event. The _isRunning flag is the shared
 * state that gates completion, so only the first HandleCompleted call after StartUpdate raises
 * events. Subclasses report progress and status through DoProgressChanged and UpdateStatusText.
 * They can poll for a re-enumerated HID or serial device with WaitForHidDevice or
 * WaitForSerialDevice, which also emit progress while waiting.
 */
using Valvorix.UsbLibrary;
using static Valvorix.UsbLibrary.Win32ComPortUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Devices
{
    public abstract class DeviceUpdate : IDeviceUpdate
    {
        /// <summary>
        /// _device is protected and not readonly, so a subclass may replace it when the unit
        /// re-enumerates after flashing; Device then returns the replacement.
        /// </summary>
        protected IDevice _device;
        protected string _baseDirectoryPath;
        protected bool _isRunning;

        public event EventHandler<UpdateProgressEventArgs> ProgressChanged;
        public event EventHandler<string> StatusChanged;
        public event EventHandler<bool> Completed;


        protected abstract string FirmwareFileName { get; }
        protected abstract Task HandleUpdate(bool forceFullUpdate, CancellationToken ctk);

        public bool UpdateInProgress { get { return _isRunning; } }
        public virtual Version FirmwareVersion { get { return GetFirmwareVersion(); } }

        public IDevice Device { get { return _device; } }

        public DeviceUpdate(IDevice device, string baseDirectoryPath)
        {
            _device = device;
            _baseDirectoryPath = baseDirectoryPath;
        }

        /// <summary>
        /// Resolves the firmware image against the application's base directory, not against
        /// _baseDirectoryPath.
        /// </summary>
        protected virtual string GetFirmwareFilePath()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(exeDir, FirmwareFileName);
        }

        /// <summary>
        /// Reads the version from a sidecar file next to the image with its extension swapped, e.g.
        /// fw_gykopro.bin gives fw_gykopro.txt.
        /// </summary>
        protected virtual Version GetFirmwareVersion()
        {
            string path = Path.ChangeExtension(GetFirmwareFilePath(), "txt");
            return Utils.Utils.ReadVersionFile(path);
        }

        public async Task StartUpdate(bool forceFullUpdate, CancellationToken ctk)
        {
            try
            {
                // Must be set before anything can throw, because HandleCompleted ignores calls
                // while this is false.
                _isRunning = true;
                Trace.WriteLine($"{_device.DeviceInfo.DeviceType.ToString()}: Starting update, installed fw version {_device.DeviceInfo.InstalledAppVersion.ToString()}, upgrading to {GetFirmwareVersion().ToString()}");
                if (forceFullUpdate)
                {
                    Trace.WriteLine("Full update forced");
                }
                // Exceptions from HandleUpdate, cancellation included, land in the catch below and
                // are reported as a failed completion instead of reaching the caller.
                await HandleUpdate(forceFullUpdate, ctk);
                HandleCompleted(true);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception during fw update");
                Trace.WriteLine(e.ToString());
                HandleCompleted(false);
            }
        }

        /// <summary>
        /// Raises events only on the first call per run; if a subclass already reported completion
        /// from HandleUpdate, the later call from StartUpdate returns here early.
        /// </summary>
        protected virtual void HandleCompleted(bool success)
        {
            if(!_isRunning)
            {
                return;
            }
            _isRunning = false;
            if(success)
            {
                ProgressChanged?.Invoke(this, new UpdateProgressEventArgs(100));
            }
            Completed?.Invoke(this, success);
        }

        protected virtual void UpdateStatusText(string text)
        {
            StatusChanged?.Invoke(this, text);
        }

        protected virtual void DoProgressChanged(int perc)
        {
            ProgressChanged?.Invoke(this, new UpdateProgressEventArgs(perc));
        }

        /// <summary>
        /// Compares installed and bundled versions: installed 1.2.0 against bundled 1.3.0 gives
        /// CAN_UPGRADE, 1.4.0 gives DOWNGRADE and an equal version gives UP_TO_DATE.
        /// </summary>
        public virtual FirmwareVersionState GetFirmwareVersionState()
        {
            Version bundledVersion = FirmwareVersion;

            if (_device.DeviceInfo.InstalledAppVersion < bundledVersion)
            {
                return FirmwareVersionState.CAN_UPGRADE;
            }
            else if (_device.DeviceInfo.InstalledAppVersion > bundledVersion)
            {
                return FirmwareVersionState.DOWNGRADE;
            }
            return FirmwareVersionState.UP_TO_DATE;
        }

        /// <summary>
        /// Polls enumerateDevices every 500 ms on a thread-pool task until matchDevice accepts an
        /// entry, and returns that entry. The linked token source ends the wait on either the
        /// caller's token or the timeout.
        /// </summary>
        private Task<T> WaitForDevice<T>(TimeSpan timeout, CancellationToken ctk, Func<T, bool> matchDevice, Func<System.Collections.Generic.IEnumerable<T>> enumerateDevices)
        {
            var timeoutTokenSrc = CancellationTokenSource.CreateLinkedTokenSource(ctk);
            timeoutTokenSrc.CancelAfter(timeout);
            var timeoutToken = timeoutTokenSrc.Token;
            var wait = Task.Run(() =>
            {
                Trace.WriteLine($"Waiting for device (timeout: {(int)timeout.TotalSeconds}s)");
                long start = Stopwatch.GetTimestamp();

                while(!timeoutToken.IsCancellationRequested)
                {
                    long elapsed =  Stopwatch.GetTimestamp() - start;
                    // Progress is the elapsed timestamp count divided by the timeout's ticks,
                    // scaled to percent.
                    DoProgressChanged((int)((double)elapsed / timeout.Ticks * 100d));
                    T dev = enumerateDevices().Where(d => matchDevice(d)).FirstOrDefault();
                    if(dev != null)
                    {
                        Trace.WriteLine($"Device found after {elapsed / TimeSpan.TicksPerSecond}s");
                        return dev;
                    }
                    Task.Delay(500).Wait();
                }
                // Reached whether the timeout elapsed or the caller cancelled, so both end in a
                // TimeoutException; a token cancelled before the delegate starts leaves the task
                // cancelled instead.
                throw new TimeoutException("Timeout waiting for device");
            }, timeoutToken);
            // The linked source is disposed once the wait ends in any state.
            wait.ContinueWith(t => timeoutTokenSrc.Dispose());
            return wait;
        }


        protected Task<HIDDeviceInfo> WaitForHidDevice(TimeSpan timeout, CancellationToken ctk, Func<HIDDeviceInfo, bool> matchDevice)
        {
            return WaitForDevice(timeout, ctk, matchDevice, HIDDevice.GetDevices);
        }

        protected Task<SerialDeviceInfo> WaitForSerialDevice(TimeSpan timeout, CancellationToken ctk, Func<SerialDeviceInfo, bool> matchDevice)
        {
            return WaitForDevice(timeout, ctk, matchDevice, Win32ComPortUtils.GetAllCOMPorts);
        }
    }
}
