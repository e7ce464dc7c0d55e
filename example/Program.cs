using System;
using System.Windows.Forms;
using PFFileConversion;

namespace Example
{
	/// <summary>
	/// The host's part: a window that hands its messages to a USBWatcher and shows the USB devices,
	/// the drive letter and free space of those with a disk, and the disks by driver key.
	/// </summary>
	class MainForm : Form
	{
		private readonly TextBox	m_Text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false };
		private readonly USBWatcher	m_Watcher;

		MainForm()
		{
			Text = "USB devices";
			Width = 900;
			Height = 600;
			Controls.Add(m_Text);
			m_Watcher = new USBWatcher(this);
			m_Watcher.DeviceInserted += delegate { ShowDevices(); };
			m_Watcher.DeviceRemoved += delegate { ShowDevices(); };
			ShowDevices();
		}

		protected override void WndProc(ref Message m)
		{
			m_Watcher?.ProcessWndProc(ref m);
			base.WndProc(ref m);
		}

		private void ShowDevices()
		{
			string s = "";
			USBScan scan = new USBScan();
			foreach (string sInstanceID in new DeviceScan(Win32.GUID_DEVINTERFACE_USB_DEVICE).Keys)
			{
				s += sInstanceID + "\r\n";
				if (scan.Contains(sInstanceID))
				{
					s += "    " + scan[sInstanceID].BusPath + "  " + scan[sInstanceID].ProductDescription + "\r\n";
				}
				USBMassSorageDevice dev = new USBMassSorageDevice(scan.Contains(sInstanceID) ? scan[sInstanceID].ProductDescription : sInstanceID, sInstanceID);
				if (dev.DevicePath != "")
				{
					if (dev.DriveLetter == "")
					{
						dev.AssignDriveLetter("");
					}
					s += "    drive " + dev.DriveLetter + ":  " + dev.GetFreeSpace() + " bytes free\r\n";
				}
			}
			m_Text.Text = s + "\r\n" + DiskDeviceDriverKeys.ListDiskDeviceDriverKeys().Replace("\n", "\r\n");
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
