/*
 * Polls the HID bus until the given factory accepts one of the listed devices, collects that
 * device's info, and returns it. Run then drives the device's updater synchronously. It attaches
 * progress and completion handlers before StartUpdate. It turns the Completed event into a
 * blocking boolean result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::HIUpdater.Devices;
using Valvorix.UsbLibrary;

namespace Tests.HIUpdater
{
    /// <summary>
    /// Finds devices and runs updates the way MainForm joins the factories, devices and updaters.
    /// </summary>
    public static class Updates
    {
        public static IDevice Find(IUsbHidDeviceFactory factory, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                // Each listed HID device goes through factory.Create, and the first non-null
                // result is used.
                IDevice device = HIDDevice.GetDevices().Select(factory.Create).FirstOrDefault(d => d != null);
                if (device != null)
                {
                    // Blocks until the device info is collected; a fault in that task surfaces
                    // here as an AggregateException.
                    device.CollectDeviceInfo().Wait();
                    return device;
                }
                // The deadline is checked only after a scan, so a timeout of 0 still scans once.
                // With the default 5000 ms and 100 ms sleeps, that is about 50 scans.
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("No device for " + factory.GetType().Name);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Runs the device's updater from the bundle beside the tests and returns Completed's result.
        /// </summary>
        public static bool Run(IDevice device, bool forceFullUpdate = false, System.Collections.Generic.List<int> progress = null)
        {
            IDeviceUpdate updater = device.GetUpdater(AppDomain.CurrentDomain.BaseDirectory);
            if (progress != null)
                updater.ProgressChanged += (s, e) => { lock (progress) progress.Add(e.Percent); };
            var completed = new TaskCompletionSource<bool>();
            // TrySetResult keeps only the first Completed value. The handler is attached before
            // StartUpdate, so an event raised during it is still seen.
            updater.Completed += (s, success) => completed.TrySetResult(success);
            updater.StartUpdate(forceFullUpdate, CancellationToken.None).Wait();
            // Waits up to 180000 ms (three minutes) after StartUpdate returns. On timeout it
            // returns false without touching Result.
            return completed.Task.Wait(180000) && completed.Task.Result;
        }
    }
}
