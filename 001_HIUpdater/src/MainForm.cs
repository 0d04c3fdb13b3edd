/*
 * Looks for one supported device when the form is shown and on every HID arrival or removal, then
 * shows a firmware update panel for it. FindDevice asks each factory to build a device from each
 * HID and serial port entry. While the device last updated successfully stays attached, it is
 * dropped from the results. The remaining candidates are probed in order, and the first that
 * becomes ready is picked. SetCurrentDevice swaps the content panel between the connect prompt and
 * a ControlFwUpdate. When a device was already shown, the prompt appears for two seconds before
 * the switch. The update control reports back through UpdateStatusChanged, and Control key presses
 * are forwarded to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Valvorix.UsbLibrary;
using System.Diagnostics;
using HIUpdater.Devices;
using System.Configuration;
using HIUpdater.Properties;
using System.Text;

namespace HIUpdater
{ 
	public partial class MainForm : Form
	{
		private IDevice currentDevice;
		private IDevice lastUpdatedDevice;
		private readonly HIDDeviceNotification hidDeviceNotification = new HIDDeviceNotification();

		private ControlFwUpdate updateControl;

		/// <summary>
		/// Candidates are ordered HID entries first, then serial entries. Within one entry they
		/// follow this factory order, and FindDevice takes the first ready candidate in that order.
		/// </summary>
		private readonly List<IDeviceFactory> deviceFactories = new List<IDeviceFactory>() {
			new HiLinkDeviceFactory(),
			new HiSensDeviceFactory(), 
			new HiSmartDeviceFactory(),
			new LinkpodRadioDeviceFactory(),
			new HiLinkLightDeviceFactory(ConfigurationManager.AppSettings["PIC24HIDBootLdrProgExe"]),
			new HiSensLightDeviceFactory(ConfigurationManager.AppSettings["PIC24HIDBootLdrProgExe"]),
			new GykoProDeviceFactory(),
		};

		public MainForm()
		{
			InitializeComponent();
			Text = "HIUpdater v" + ConfigurationManager.AppSettings["version"];
			hidDeviceNotification.DeviceArrival += HidDeviceNotification_Handle;
			hidDeviceNotification.DeviceRemoval += HidDeviceNotification_Handle;
		}

		/// <summary>
		/// Each notification starts its own search without waiting for an earlier one to finish.
		/// </summary>
		private async void HidDeviceNotification_Handle(object sender, EventArgs e)
		{
			await FindDevice();
		}

		private async void MainForm_Shown(object sender, EventArgs e)
		{
			await FindDevice();
		}

		private async Task FindDevice()
        {
			// Avoid device search if a firmware update is in progress
			if (updateControl != null && updateControl.UpdateStatus != ControlFwUpdate.UpdateStatusEnum.NOTSTARTED)
            {
				return;
            }

			List<HIDDeviceInfo> hiddevicesInfo = HIDDevice.GetDevices().ToList();
			List<Win32ComPortUtils.SerialDeviceInfo> comdevicesInfo = Win32ComPortUtils.GetAllCOMPorts();
			List<IDevice> foundDevices = new List<IDevice>();

			foreach (HIDDeviceInfo hidInfo in hiddevicesInfo)
			{
				Trace.WriteLine($"HID device: vid 0x{hidInfo.VID:X4}, pid 0x{hidInfo.PID:X4}, {hidInfo.ProductString}");

				// Each HID entry is offered to every HID factory. A factory declines by returning
				// null or throwing, and more than one factory may accept the same entry.
				foreach (IUsbHidDeviceFactory deviceFactory in deviceFactories.Where(f => f is IUsbHidDeviceFactory).Cast<IUsbHidDeviceFactory>())
				{
					try
					{
						IDevice dev = deviceFactory.Create(hidInfo);
						if (dev != null)
						{
							foundDevices.Add(dev);
						}
					}
					catch
					{
						// Device is not supported by this factory
					}
				}
			}

			foreach (Win32ComPortUtils.SerialDeviceInfo serInfo in comdevicesInfo)
			{
				Trace.WriteLine($"Serial device: {serInfo.name}, {serInfo.bus_description}, {serInfo.parent}");

				foreach (ISerialDeviceFactory deviceFactory in deviceFactories.Where(f => f is ISerialDeviceFactory).Cast<ISerialDeviceFactory>())
				{
					try
					{
						IDevice dev = deviceFactory.Create(serInfo);
						if (dev != null)
						{
							foundDevices.Add(dev);
						}
					}
					catch
					{
						// Device is not supported by this factory
					}
				}
			}

			// Remove devices after a firmware update
			if (lastUpdatedDevice != null)
            {
				// Removal uses IDevice.Equals. Keeping lastUpdatedDevice while it is still found
				// stops the just-updated device from being offered again until it disappears from
				// a scan.
				if (foundDevices.RemoveAll((e) => e.Equals(lastUpdatedDevice)) > 0)
				{
					// Last updated device is found on this scan
					// do not clean the lastUpdatedDevice variable
				}
				else
				{
					// Lastly updated device is not connected anymore
					lastUpdatedDevice = null;
				}				
			}

			// Device selection
			IDevice selectedDevice = null;
			foreach (IDevice device in foundDevices)
			{
				try
				{
					// Candidates are probed one at a time until one is ready, and an exception
					// moves on to the next. If none is ready, selectedDevice stays null and the
					// connect prompt is shown.
					await device.CollectDeviceInfo();
					await device.PrepareForFirmwareUpdate();
					if (device.IsReady)
					{
						// Take the first device that is ready. Lower priority devices are ignored.
						selectedDevice = device;
						break;
					}
				}
				catch
                {
					// Device communication error or not supported firmware version
				}
			}

			SetCurrentDevice(selectedDevice);
		}

		private void SetCurrentDevice(IDevice device)
		{
			// When a device was already shown, the prompt appears first and the new device,
			// possibly null, follows after 2000 ms. When nothing was shown, the switch is
			// immediate.
			if (currentDevice != null)
			{
				// Show device disconnected view and then switch to next
				UpdateDeviceInfo(null);
				currentDevice = device;

				var t = new Timer
				{
					Enabled = true,
					Interval = 2000
				};
				// The handler disables the timer, so it fires once. It reads currentDevice when it
				// fires, so a later SetCurrentDevice call during the delay decides what is shown.
				t.Tick += (s, a) =>
				{
					(s as Timer).Enabled = false;
					UpdateDeviceInfo(currentDevice);
				};
			}
			else
			{
				// Switch to next
				currentDevice = device;
				UpdateDeviceInfo(device);
			}
		}

		private void UpdateDeviceInfo(IDevice device)
        {
			// Clearing detaches the panel's controls without disposing them. The null branch
			// re-adds lbConnectInfo.
			panelContent.Controls.Clear();

			if (device != null)
			{
				DeviceInfo info = device.DeviceInfo;
				lbBottom1.Text = "Device connected:\r\n" + info.DeviceType.ToString();
				lbBottom2.Visible = true;
				lbSupportedDevs.Visible = false;

				var sb = new StringBuilder();
				// uint.MaxValue marks an unknown serial number, which is left out. A serial of 42
				// prints "SN000042".
				if (info.SerialNo != uint.MaxValue)
				{
					sb.AppendLine(string.Format("SN{0:D6}", info.SerialNo));
				}
				if (info.InstalledAppVersion != null)
				{
					sb.AppendLine(string.Format("Application v{0}", info.InstalledAppVersion));
				}
				if (info.InstalledBootVersion != null)
				{
					sb.AppendLine(string.Format("Bootloader v{0}", info.InstalledBootVersion));
				}

				lbBottom2.Text = sb.ToString();

				// The previous control is disposed before it is replaced. The new one fills the
				// panel and reports its state changes to this form.
				updateControl?.Dispose();
				updateControl = new ControlFwUpdate(device.GetUpdater(AppDomain.CurrentDomain.BaseDirectory));
				panelContent.Controls.Add(updateControl);
				updateControl.Dock = System.Windows.Forms.DockStyle.Fill;
				updateControl.UpdateStatusChanged += UpdateControl_UpdateStatusChanged;
				switch (info.DeviceType)
				{
					case SupportedDeviceTypes.HILINK:
						panelLogo.BackgroundImage = Resources.MG_ProductBranding_HILINK;
						break;
					case SupportedDeviceTypes.HISMART:
						panelLogo.BackgroundImage = Resources.MG_ProductBranding_HISMART;
						break;
					case SupportedDeviceTypes.HISENS:
						panelLogo.BackgroundImage = Resources.MG_ProductBranding_HISENS;
						break;
					case SupportedDeviceTypes.HILINK_LIGHT:
						panelLogo.BackgroundImage = Resources.MG_ProductBranding_HILINK_LIGHT;
						break;
					case SupportedDeviceTypes.GYKOPRO:
						panelLogo.BackgroundImage = Resources.MG_ProductBranding_GYKOPRO;
						break;
					case SupportedDeviceTypes.HISENS_LIGHT:
					// These types keep whatever logo is currently shown.
					case SupportedDeviceTypes.LINKPOD_RADIO:
						break;
				}
            }
            else
            {
				if (updateControl != null)
				{
					panelContent.Controls.Remove(updateControl);
					updateControl.Dispose();
					updateControl = null;
				}

				lbBottom1.Text = "Supported devices: ";
				lbBottom2.Visible = false;
				lbSupportedDevs.Visible = true;
				// Joins every SupportedDeviceTypes name with " | ".
				lbSupportedDevs.Text = string.Join(" | ", Enum.GetNames(typeof(SupportedDeviceTypes)));
				panelLogo.BackgroundImage = Resources.Valvorix_Colour_CMYK;
				panelContent.Controls.Add(lbConnectInfo);
				lbConnectInfo.Visible = true;
				lbConnectInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			}
		}

		private void UpdateControl_UpdateStatusChanged(object sender, EventArgs e)
		{
			ControlFwUpdate c = sender as ControlFwUpdate;
			// A successful update marks the device so the next scans skip it. FINISHED, the OK
			// click, clears the view. Removing the control there lets later notifications search
			// again.
			if (c.UpdateStatus == ControlFwUpdate.UpdateStatusEnum.DONE)
			{
				if (c.Success)
					lastUpdatedDevice = c.Device;				
			}
			else if (c.UpdateStatus == ControlFwUpdate.UpdateStatusEnum.FINISHED)
			{
				SetCurrentDevice(null);
			}
		}

		private void MainForm_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyDown reacts to any key pressed with Control held, while KeyUp reacts only to the
			// Control key itself. KeyPreview lets the form see keys while a child control has
			// focus.
			if (e.Control && updateControl != null)
			{
				updateControl.ControlKeyPressed(true);
            }
		}

		private void MainForm_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.ControlKey && updateControl != null)
			{
				updateControl.ControlKeyPressed(false);
			}
		}
	}
}
