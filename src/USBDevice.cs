using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PFFileConversion
{
	/// <summary>
	/// Called with the device ID of a USB device that arrived or left.
	/// </summary>
	internal delegate void USBWatcherEventDelegate(string sDeviceID);

	/// <summary>
	/// A USB device as its devnode describes it.
	/// </summary>
	public class USBDevice
	{
		public string DeviceID				{ get; private set; }
		public string HardwareKey			{ get; private set; }
		public string SoftwareKey			{ get; private set; }
		public string DeviceSetupClass		{ get; private set; }
		public string Manufacturer			{ get; private set; }
		public string ProductDescription	{ get; private set; }
		public string SerialNumber			{ get; private set; }
		public string BusPath				{ get; set; }
		public string HubDevicePath			{ get; private set; }

		public USBDevice()
		{
		}

		public USBDevice(string sDeviceID, string sHardwareKey, string sSoftwareKey, string sDeviceSetupClass, string sManufacturer, string sProductDescription, string sSerialNumber, string sBusPath, string sHubDevicePath)
		{
			DeviceID = sDeviceID;
			HardwareKey = sHardwareKey;
			SoftwareKey = sSoftwareKey;
			DeviceSetupClass = sDeviceSetupClass;
			Manufacturer = sManufacturer;
			ProductDescription = sProductDescription;
			SerialNumber = sSerialNumber;
			BusPath = sBusPath;
			HubDevicePath = sHubDevicePath;
		}
	}

	/// <summary>
	/// A USB host controller: a device of the host controller interface class.
	/// </summary>
	internal class USBController
	{
		private readonly int	m_nDevInst;

		private USBController(int nDevInst)
		{
			m_nDevInst = nDevInst;
		}

		internal static List<USBController> GetHostControllers()
		{
			List<USBController> lst = new List<USBController>();
			foreach (Win32.Device d in new DeviceScan(Win32.GUID_DEVINTERFACE_USB_HOST_CONTROLLER).Values)
			{
				lst.Add(new USBController(d.da.DevInst));
			}
			return lst;
		}

		/// <summary>
		/// The root hub is the controller's first child devnode.
		/// </summary>
		internal USBHub GetRootHub()
		{
			int nRootHub;
			Win32.CM_Get_Child(out nRootHub, m_nDevInst, 0);
			return new USBHub(nRootHub);
		}
	}

	/// <summary>
	/// A USB hub; its ports are its child devnodes.
	/// </summary>
	internal class USBHub
	{
		private readonly int	m_nDevInst;
		internal readonly string DevicePath;

		internal USBHub(int nDevInst)
		{
			m_nDevInst = nDevInst;
			DevicePath = Win32.GetDeviceInterfacePathForDeviceID(Win32.GetDeviceID(nDevInst), Win32.GUID_DEVINTERFACE_USB_HUB);
		}

		internal List<USBPort> GetPorts()
		{
			List<USBPort> lst = new List<USBPort>();
			int nDevInst;
			for (int cr = Win32.CM_Get_Child(out nDevInst, m_nDevInst, 0); cr == Win32.CR_SUCCESS; cr = Win32.CM_Get_Sibling(out nDevInst, nDevInst, 0))
			{
				lst.Add(new USBPort(this, nDevInst));
			}
			return lst;
		}
	}

	/// <summary>
	/// A port of a hub, holding the devnode of what is plugged into it.
	/// </summary>
	internal class USBPort
	{
		private readonly USBHub	m_Hub;
		private readonly int	m_nDevInst;
		private USBHub			m_PortHub;

		internal USBPort(USBHub hub, int nDevInst)
		{
			m_Hub = hub;
			m_nDevInst = nDevInst;
		}

		internal bool IsDeviceConnected
		{
			get { return m_nDevInst != 0; }
		}

		/// <summary>
		/// A hub is told by its hub interface.
		/// </summary>
		internal bool IsHub
		{
			get { return GetHub().DevicePath != ""; }
		}

		/// <summary>
		/// Made once, as IsHub and the walk both ask for it.
		/// </summary>
		internal USBHub GetHub()
		{
			return m_PortHub ?? (m_PortHub = new USBHub(m_nDevInst));
		}

		/// <summary>
		/// The device filled from its devnode: its instance ID (also its hardware key), driver
		/// key, class, manufacturer and description, the last part of its ID as serial number,
		/// and the interface path of the hub it hangs off.
		/// </summary>
		internal USBDevice GetDevice()
		{
			string sDeviceID = Win32.GetDeviceID(m_nDevInst);
			Guid AllClasses = Guid.Empty;
			IntPtr hDevInfo = Win32.SetupDiGetClassDevs(ref AllClasses, 0, IntPtr.Zero, Win32.DIGCF_ALLCLASSES | SetupApiConstants.DIGCF_PRESENT);
			Win32.SP_DEVINFO_DATA da = new Win32.Device().da;
			Win32.SetupDiOpenDeviceInfo(hDevInfo, sDeviceID, IntPtr.Zero, 0, ref da);

			IntPtr pBuff = Marshal.AllocHGlobal(SetupApiConstants.buffSize);
			int[] anProperty = { SetupApiConstants.SPDRP_DRIVER, Win32.SPDRP_CLASS, Win32.SPDRP_MFG, Win32.SPDRP_DEVICEDESC };
			string[] asProperty = new string[anProperty.Length];
			for (int i = 0; i < anProperty.Length; i++)
			{
				int nRegDataType = SetupApiConstants.REG_SZ, nRequiredSize = 0;
				asProperty[i] = Win32.SetupDiGetDeviceRegistryProperty(hDevInfo, ref da, anProperty[i], ref nRegDataType, pBuff, SetupApiConstants.buffSize, ref nRequiredSize) ? Marshal.PtrToStringAuto(pBuff) : "";
			}
			Marshal.FreeHGlobal(pBuff);
			Win32.SetupDiDestroyDeviceInfoList(hDevInfo);

			return new USBDevice(sDeviceID, sDeviceID, asProperty[0], asProperty[1], asProperty[2], asProperty[3], sDeviceID.Substring(sDeviceID.LastIndexOf('\\') + 1), "", m_Hub.DevicePath);
		}
	}
}
