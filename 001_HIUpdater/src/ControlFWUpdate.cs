/*
 * Runs one firmware update for one device. It subscribes to the updater's progress, status and
 * completion events and moves each onto the UI thread. It then drives four states. NOTSTARTED
 * shows whether an upgrade is offered. The Start click moves to RUNNING and awaits the updater.
 * Completion, from the updater's event or from an exception during StartUpdate, moves to DONE and
 * records the outcome. A second click on the same button, now labelled OK, moves to FINISHED. Each
 * state change raises UpdateStatusChanged so the owner can react.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HIUpdater.Devices;

namespace HIUpdater
{
    public partial class ControlFwUpdate : UserControl
	{
        private readonly IDeviceUpdate deviceUpdate;

        /// <summary>
        /// Holds the outcome passed to Completed. Each button click clears it before acting, so it
        /// is meaningful from DONE until the next click.
        /// </summary>
        private bool result;

        public enum UpdateStatusEnum
		{
            NOTSTARTED,
            RUNNING,
            DONE,
            FINISHED
		}

        public event EventHandler<EventArgs> UpdateStatusChanged;

        private UpdateStatusEnum updateStatus;
		public UpdateStatusEnum UpdateStatus { get { return updateStatus; } }
		public IDevice Device { get { return deviceUpdate.Device; } }
		public bool Success { get { return result; } }
		/// <summary>
		/// Set only by UpdateNotStartedView from its argument, so it follows the last
		/// ControlKeyPressed call made while NOTSTARTED. StartUpdate passes it to the updater.
		/// </summary>
		private bool forceFullUpdate;

		private CancellationTokenSource ctks;

		public ControlFwUpdate(IDeviceUpdate deviceUpdate)
        {
            InitializeComponent();

            this.deviceUpdate = deviceUpdate;
			deviceUpdate.ProgressChanged += DeviceUpdate_ProgressChanged;
			deviceUpdate.StatusChanged += DeviceUpdate_StatusChanged;
			deviceUpdate.Completed += DeviceUpdate_Completed;

			UpdateNotStartedView();
		}

		private void DeviceUpdate_Completed(object sender, bool e)
		{
			// Updater events may arrive on another thread. Invoke re-enters the same handler on
			// the UI thread and blocks the caller until it returns, so controls are only touched
			// on the UI thread.
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(() => DeviceUpdate_Completed(sender, e)));
				return;
			}

			Completed(e);
		}

		private void DeviceUpdate_StatusChanged(object sender, string e)
		{
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(() => DeviceUpdate_StatusChanged(sender, e)));
				return;
			}

			UpdateStatusText(e);
		}

		private void DeviceUpdate_ProgressChanged(object sender, UpdateProgressEventArgs e)
		{
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(() => DeviceUpdate_ProgressChanged(sender, e)));
				return;
			}

			// The percent goes straight into ProgressBar.Value, whose default range is 0 to 100.
			// The setter throws for values outside the bar's range.
			pbUpdate.Value = e.Percent;
		}

		private async void btnUpdate_Click(object sender, System.EventArgs e)
		{
			result = false;

			if (UpdateStatus == UpdateStatusEnum.NOTSTARTED)
			{
				await StartUpdate();
			}
			else if (UpdateStatus == UpdateStatusEnum.DONE)
            {
				// FINISHED changes no controls; it only raises UpdateStatusChanged for the owner.
				SetUpdateStatus(UpdateStatusEnum.FINISHED);
			}
		}

		private async Task StartUpdate()
        {
			SetUpdateStatus(UpdateStatusEnum.RUNNING);

			try
			{
				UpdateStatusText("Updating device...");
				if (forceFullUpdate)
                {
					Trace.WriteLine("Full update forced");
				}

				ctks = new CancellationTokenSource();
				// Exceptions thrown while the awaited update runs are also caught below and
				// reported as a failed update.
				await deviceUpdate.StartUpdate(forceFullUpdate, ctks.Token);				
			}
			catch (Exception ex)
			{
				Trace.TraceError("Exception starting update: " + ex.ToString());
				Completed(false);
			}
        }

		private void UpdateStatusText(string txt)
        {
			// RUNNING is set before the first status text, so every updater status message gets
			// this warning appended.
			if (UpdateStatus == UpdateStatusEnum.RUNNING)
			{
				txt += Environment.NewLine + "Do not disconnect the device!";
			}

			lbUpdateStatus.Text = txt;
		}

		private void Completed(bool success)
        {
			result = success;
			Trace.WriteLine("Update completed, result " + success.ToString());
			// DONE is set before the result text is written, and Success already holds the outcome
			// when the owner handles the event.
			SetUpdateStatus(UpdateStatusEnum.DONE);

            if (success)
            {
				lbUpdateStatus.Text = "The device has been updated successfully!";
			}
			else
            {
				lbUpdateStatus.Text = "An error occurred while updating the device." + Environment.NewLine + "Please contact the Valvorix support for assistance.";
			}
        }

		private void UpdateNotStartedView(bool allowStartUpdateAlways = false)
		{
			Version currentFirmwareVersion = deviceUpdate.FirmwareVersion;
			// Starting from the forced flag shows Start even for DOWNGRADE or UP_TO_DATE.
			// CAN_UPGRADE shows it either way. Any other state leaves the text unchanged.
			bool btnUpdateVisibility = allowStartUpdateAlways;
			forceFullUpdate = allowStartUpdateAlways;
			FirmwareVersionState fwState = deviceUpdate.GetFirmwareVersionState();

			switch (fwState)
            {
				case FirmwareVersionState.CAN_UPGRADE:
					lbUpdateStatus.Text = $"A new firmware version is available for your device." + Environment.NewLine + $"Please press 'Start' to proceed with the update.";
					btnUpdateVisibility = true;
					break;

				case FirmwareVersionState.DOWNGRADE:
					lbUpdateStatus.Text = $"The device has already installed a newer firmware version." + Environment.NewLine + $"No update is required.";
					break;

				case FirmwareVersionState.UP_TO_DATE:
					lbUpdateStatus.Text = $"The device has already installed the latest firmware version." + Environment.NewLine + $"No update is required.";
					break;
			}

			btnUpdate.Visible = pbUpdate.Visible = btnUpdateVisibility;
			lbFwVer.Text = string.Format("Available version: {0}", currentFirmwareVersion.ToString(3));
		}

		private void SetUpdateStatus(UpdateStatusEnum status)
		{
			updateStatus = status;

			switch (updateStatus)
			{
				case UpdateStatusEnum.NOTSTARTED:
					UpdateNotStartedView();
					break;

				case UpdateStatusEnum.RUNNING:
					btnUpdate.Visible = true;
					pbUpdate.Visible = true;
					btnUpdate.Enabled = false;
					break;

				case UpdateStatusEnum.DONE:
					btnUpdate.Visible = true;
					pbUpdate.Visible = false;
					btnUpdate.Enabled = true;
					btnUpdate.Text = "OK";
					break;
				case UpdateStatusEnum.FINISHED:
					break;

			}

			UpdateStatusChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ControlKeyPressed(bool pressed)
        {
			// Key changes after the update starts alter neither the view nor the forced flag.
			if (UpdateStatus == UpdateStatusEnum.NOTSTARTED)
            {
				UpdateNotStartedView(pressed);
			}
		}
	}
}
