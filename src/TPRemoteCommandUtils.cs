using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using Mantra.Shared.General;

namespace PFFileConversion
{
	/// <summary>
	/// Values used when walking the SetupAPI device lists
	/// </summary>
	internal static class SetupApiConstants
	{
		/// <summary>
		/// Together these two flags limit the list to present devices, enumerated by interface
		/// class.
		/// </summary>
		internal const int DIGCF_PRESENT			= 0x02;
		internal const int DIGCF_DEVICEINTERFACE	= 0x10;
		internal const int INVALID_HANDLE_VALUE		= -1;
		/// <summary>
		/// Used both as a byte count for unmanaged buffers and as a StringBuilder capacity.
		/// </summary>
		internal const int buffSize					= 2048;
		internal const int SPDRP_DRIVER				= 0x09;
		internal const int REG_SZ					= 1;
	}

	public class DeviceScan : Dictionary<string, Win32.Device>
	{
		/// <summary>
		/// Keys are device instance IDs. The loop ends when enumeration runs out of interfaces; a
		/// failed detail call throws instead.
		/// </summary>
		internal DeviceScan(Guid DeviceInterfaceClass)
		{
			IntPtr hDevInfo = Win32.SetupDiGetClassDevs(ref DeviceInterfaceClass, 0, IntPtr.Zero, SetupApiConstants.DIGCF_DEVICEINTERFACE | SetupApiConstants.DIGCF_PRESENT);
			if(hDevInfo.ToInt64() == SetupApiConstants.INVALID_HANDLE_VALUE)
			{
				return;
			}

			IntPtr pDeviceInterfaceDetailData = Marshal.AllocHGlobal(SetupApiConstants.buffSize);
			bool Success = true;
			int MemberIndex = 0;
			do
			{
				Win32.Device device = new Win32.Device();
				Success = Win32.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref DeviceInterfaceClass, MemberIndex, ref device.dia);
				if (Success)
				{
					int cbRequiredSize = 0;
					Success = Win32.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref device.dia, ref device.didd, SetupApiConstants.buffSize, ref cbRequiredSize, ref device.da);
					if (Success)
					{
						StringBuilder sb = new StringBuilder(SetupApiConstants.buffSize);
						Win32.SetupDiGetDeviceInstanceId(hDevInfo, ref device.da, sb, SetupApiConstants.buffSize, out cbRequiredSize);
						device.InstanceID = sb.ToString();
						Add(device.InstanceID, device);
					}
					else
					{
						Marshal.FreeHGlobal(pDeviceInterfaceDetailData);
						Win32.SetupDiDestroyDeviceInfoList(hDevInfo);
						throw new Exception(Marshal.GetLastWin32Error().ToString());
					}
				}
				MemberIndex++;
			} while (Success);

			Marshal.FreeHGlobal(pDeviceInterfaceDetailData);

			Win32.SetupDiDestroyDeviceInfoList(hDevInfo);
		}
	}

	/// <summary>
	/// Build a list of volume paths, keyed by the device number id of the volume
	/// </summary>
	class DiskVolumeDeviceIDs : Dictionary<string, string>
	{
		internal DiskVolumeDeviceIDs()
		{
			StringBuilder		volumePath		 = new StringBuilder(1024, 1024);
			IntPtr				hVol			 = Win32.FindFirstVolume(volumePath, 1024);
			string				sVolumePath;
			string				sDevNumId;
			do
			{
				sVolumePath = volumePath.ToString();
				sDevNumId = Win32.GetDeviceNumberId(sVolumePath);
				// The volume name ends in a backslash, which QueryDosDevice does not accept, so it
				// is trimmed.
				string[] arPath = Win32.QueryDosDevice(sVolumePath.TrimEnd('\\'));
				if(sDevNumId == null)
				{
					// Error getting the id of this volume, dump full info our logs, don't bother recording this mapping
					MLTrace.Log("DiskVolumeDeviceIDs: Could not identity volume 'NULL' -> '{0}'", sVolumePath);
					foreach(string s in arPath)
					{
						MLTrace.Log("DiskVolumeDeviceIDs:        '{0}' links to '{1}'", sVolumePath, s);
					}
					if(arPath.GetLength(0) > 0)
					{
						MLTrace.Log("");
					}

					// In a do-while loop, continue jumps to the while condition, so FindNextVolume
					// still advances past a volume that could not be identified.
					continue;
				}

				// identified the volume, log this identity to our logs
				MLTrace.Log("DiskVolumeDeviceIDs: Identified '{0}' -> '{1}'", sDevNumId, sVolumePath);
				foreach(string s in arPath)
				{
					MLTrace.Log("DiskVolumeDeviceIDs:        '{0}' links to '{1}'", sVolumePath, s);
				}
				if(arPath.GetLength(0) > 0)
				{
					MLTrace.Log("");
				}

				// The first volume seen for a device number id is kept; later ones are only
				// logged.
				if (ContainsKey(sDevNumId))
				{
					// this is unexpected.  we already know found a device with this same key.
					// Might as well silently ignore, and assume this duplicate is some trash we don't need to worry about
					MLTrace.Log("DiskVolumeDeviceIDs: Key '{0}' is a duplicate of a key for another volume!", sDevNumId);
					continue;
				}

				// The stored path keeps its trailing backslash.
				Add(sDevNumId, volumePath.ToString());
			}
			while(Win32.FindNextVolume(hVol, volumePath, 1024));

			Win32.FindVolumeClose(hVol);
		}
	}

	class DiskDeviceDriverKeys : Dictionary<string, DiskDeviceDriverKeys.DiskDevice>
	{
		internal class DiskDevice
		{
			internal Win32.SP_DEVINFO_DATA					da;		// diskdrive
			internal Win32.SP_DEVICE_INTERFACE_DATA			dia;	// diskdrive
			internal Win32.SP_DEVICE_INTERFACE_DETAIL_DATA	didd;	// diskdrive
			internal string									_sDevNumId;
			internal string									DriverKey;
			internal string									InstanceID;

			internal Win32.SP_DEVINFO_DATA					bus_da; // bus for diskdrive
			internal string									BusDriverKey;
			internal string									BusInstanceID;

			internal DiskDevice()
			{
				da = new Win32.SP_DEVINFO_DATA();
				// SetupAPI requires cbSize to be set before the structure is passed to any call.
				da.cbSize = Marshal.SizeOf(da);
				dia = new Win32.SP_DEVICE_INTERFACE_DATA();
				dia.cbSize = Marshal.SizeOf(dia);
				didd = new Win32.SP_DEVICE_INTERFACE_DETAIL_DATA();
				// SetupAPI checks cbSize against the fixed header of this structure, not its full
				// marshalled size. That header is a 4-byte DWORD plus one character, for example 4
				// + 2 = 6 with 2-byte characters.
				didd.cbSize = 4 + Marshal.SystemDefaultCharSize;
				bus_da = new Win32.SP_DEVINFO_DATA();
				bus_da.cbSize = Marshal.SizeOf(bus_da);

				_sDevNumId = null;
				DriverKey = "";
				InstanceID = "";
				BusDriverKey = "";
				BusInstanceID = "";
			}
		}

		internal DiskDeviceDriverKeys()
		{
			// This interface class GUID must match the one in ListDiskDeviceDriverKeys and
			// RefreshDeviceInfo so all three see the same set of devices.
			Guid DeviceInterfaceClass = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
			IntPtr hDevInfo = Win32.SetupDiGetClassDevs
				(
					ref DeviceInterfaceClass,
					0,
					IntPtr.Zero,
					SetupApiConstants.DIGCF_DEVICEINTERFACE | SetupApiConstants.DIGCF_PRESENT
				);

			if(hDevInfo.ToInt64() == SetupApiConstants.INVALID_HANDLE_VALUE)
			{
				return;
			}

			IntPtr pDeviceInterfaceDetailData = Marshal.AllocHGlobal(SetupApiConstants.buffSize);

			bool Success = true;
			int MemberIndex = 0;
			do
			{
				DiskDevice device = new DiskDevice();

				Success = Win32.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref DeviceInterfaceClass, MemberIndex, ref device.dia);
				if (Success)
				{
					int cbRequiredSize = 0;
					// If the detail call fails, only this disk is skipped and enumeration goes on,
					// unlike DeviceScan, which throws.
					if(Win32.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref device.dia, ref device.didd, SetupApiConstants.buffSize, ref cbRequiredSize, ref device.da))
					{
						device._sDevNumId = Win32.GetDeviceNumberId(device.didd.DevicePath);

						int RequiredSize = 0;
						int propertyRegDataType = SetupApiConstants.REG_SZ;
						// The unmanaged buffer is scratch space reused for each registry read. If
						// the read fails, DriverKey stays "".
						if(Win32.SetupDiGetDeviceRegistryProperty(hDevInfo, ref device.da, SetupApiConstants.SPDRP_DRIVER, ref propertyRegDataType, pDeviceInterfaceDetailData, SetupApiConstants.buffSize, ref RequiredSize))
						{
		                    device.DriverKey = Marshal.PtrToStringAuto(pDeviceInterfaceDetailData);
						}

						StringBuilder sb = new StringBuilder(SetupApiConstants.buffSize);
						Win32.SetupDiGetDeviceInstanceId(hDevInfo, ref device.da, sb, SetupApiConstants.buffSize, out cbRequiredSize);
						device.InstanceID = sb.ToString();


						// Piggy back on the disk device to get info about the USB device
						IntPtr pBus; 
						// The parent devnode is the device the disk hangs off, for a USB stick the
						// USB device itself.
						Win32.CM_Get_Parent(out pBus, device.da.DevInst, 0);
						IntPtr ptrBusInstanceID = Marshal.AllocHGlobal(SetupApiConstants.buffSize);
						Win32.CM_Get_Device_ID(pBus, ptrBusInstanceID, SetupApiConstants.buffSize, 0);
						device.BusInstanceID = Marshal.PtrToStringAuto(ptrBusInstanceID);
						Marshal.FreeHGlobal(ptrBusInstanceID);

						// now that we know the device instance id of our parent,
						// find the information for it.
						if(Win32.SetupDiOpenDeviceInfo(hDevInfo, device.BusInstanceID, IntPtr.Zero, 0, ref device.bus_da))
						{
		                    if(Win32.SetupDiGetDeviceRegistryProperty(hDevInfo, ref device.bus_da, SetupApiConstants.SPDRP_DRIVER, ref propertyRegDataType, pDeviceInterfaceDetailData, SetupApiConstants.buffSize, ref RequiredSize))
		                    {
			                    device.BusDriverKey = Marshal.PtrToStringAuto(pDeviceInterfaceDetailData);
			                    if (device.BusDriverKey == null)
			                    {
				                    throw new Exception("DiskDeviceDriverKeys: BusDriverKey is null");
			                    }

			                    // The entry is keyed by the parent's driver key, so the dictionary
			                    // maps a USB device's software key to the disk beneath it. Two
			                    // disks with the same parent, as in a card reader, give the same
			                    // key, and the first is kept.
			                    if (!ContainsKey(device.BusDriverKey))
				                    Add(device.BusDriverKey, device);
		                    }
						}
					}
				}
				MemberIndex++;
			}
			while (Success);

			Marshal.FreeHGlobal(pDeviceInterfaceDetailData);

			Win32.SetupDiDestroyDeviceInfoList(hDevInfo);
		}

		/// <summary>
		/// Repeats the constructor's walk but returns a text dump, one block per disk whose parent
		/// driver key could be read.
		/// </summary>
		internal static string ListDiskDeviceDriverKeys()
		{
			string s = "";
			Guid DeviceInterfaceClass = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
			IntPtr hDevInfo = Win32.SetupDiGetClassDevs
			(
				ref DeviceInterfaceClass,
				0,
				IntPtr.Zero,
				SetupApiConstants.DIGCF_DEVICEINTERFACE | SetupApiConstants.DIGCF_PRESENT
			);

			if(hDevInfo.ToInt64() == SetupApiConstants.INVALID_HANDLE_VALUE)
			{
				return s;
			}

			IntPtr pDeviceInterfaceDetailData = Marshal.AllocHGlobal(SetupApiConstants.buffSize);

			bool Success = true;
			int MemberIndex = 0;
			do
			{
				DiskDevice device = new DiskDevice();

				Success = Win32.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref DeviceInterfaceClass, MemberIndex, ref device.dia);
				if (Success)
				{
					int cbRequiredSize = 0;
					if(Win32.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref device.dia, ref device.didd, SetupApiConstants.buffSize, ref cbRequiredSize, ref device.da))
					{
						device._sDevNumId = Win32.GetDeviceNumberId(device.didd.DevicePath);

						int RequiredSize = 0;
						int propertyRegDataType = SetupApiConstants.REG_SZ;
						if(Win32.SetupDiGetDeviceRegistryProperty(hDevInfo, ref device.da, SetupApiConstants.SPDRP_DRIVER, ref propertyRegDataType, pDeviceInterfaceDetailData, SetupApiConstants.buffSize, ref RequiredSize))
						{
		                    device.DriverKey = Marshal.PtrToStringAuto(pDeviceInterfaceDetailData);
						}

						StringBuilder sb = new StringBuilder(SetupApiConstants.buffSize);
						Win32.SetupDiGetDeviceInstanceId(hDevInfo, ref device.da, sb, SetupApiConstants.buffSize, out RequiredSize);
						device.InstanceID = sb.ToString();

						IntPtr pBus; 
						Win32.CM_Get_Parent(out pBus, device.da.DevInst, 0);
						IntPtr ptrBusInstanceID = Marshal.AllocHGlobal(SetupApiConstants.buffSize);
						Win32.CM_Get_Device_ID(pBus, ptrBusInstanceID, SetupApiConstants.buffSize, 0);
						device.BusInstanceID = Marshal.PtrToStringAuto(ptrBusInstanceID);
						Marshal.FreeHGlobal(ptrBusInstanceID);

						if(Win32.SetupDiOpenDeviceInfo(hDevInfo, device.BusInstanceID, IntPtr.Zero, 0, ref device.bus_da))
						{
		                    if(Win32.SetupDiGetDeviceRegistryProperty(hDevInfo, ref device.bus_da, SetupApiConstants.SPDRP_DRIVER, ref propertyRegDataType, pDeviceInterfaceDetailData, SetupApiConstants.buffSize, ref RequiredSize))
		                    {
			                    device.BusDriverKey = Marshal.PtrToStringAuto(pDeviceInterfaceDetailData);
								s += "DevNumId = " + device._sDevNumId + "\n";
								s += "SoftwareKey = " + device.DriverKey + "\n";
								s += "InstanceID = " + device.InstanceID + "\n";
								s += "BusDriverKey = " + device.BusDriverKey + "\n";
								s += "BusInstanceID = " + device.BusInstanceID + "\n";
								s += "da.ClassGuid = " + device.da.ClassGuid.ToString() + "\n";
								s += "da.DevInst = " + device.da.DevInst.ToString() + "\n";
								s += "dia.InterfaceClassGuid = " + device.dia.InterfaceClassGuid.ToString() + "\n";
								s += "dia.Flags = " + device.dia.Flags.ToString() + "\n";
								s += "didd.DevicePath = " + device.didd.DevicePath + "\n";
		                    }
						}
					}
				}
				MemberIndex++;
			}
			while (Success);

			Marshal.FreeHGlobal(pDeviceInterfaceDetailData);

			Win32.SetupDiDestroyDeviceInfoList(hDevInfo);

			return s;
		}
	}

	/// <summary>
	/// Build a list of drive letters, keyed by the device number id of the drive
	/// </summary>
	class DOSDrivesByDeviceID : Dictionary<string, string>
	{
		public DOSDrivesByDeviceID()
		{
			uint driveMask = Win32.GetLogicalDrives();
			for(int drive = 'A'; drive <= 'Z'; drive++)
			{
				// Bit 0 of the mask is drive A, and the mask is shifted once per letter. Every
				// path out of an iteration must shift it, which is why both continue branches
				// shift first. For example, a mask of 0b1100 yields C and D.
				if((driveMask & 0x01) == 0x01)
				{
					// The \\.\X: form opens the volume itself so its device number can be queried.
					string sDrive = "\\\\.\\" + ((char)drive) + ":";
					string sDevNumId = Win32.GetDeviceNumberId(sDrive);
					if(sDevNumId == null)
					{
						driveMask >>= 1;
						continue;
					}

					MLTrace.Log(string.Format("DOSDrivesByDeviceID: Identified '{0}' -> '{1}'", sDevNumId, sDrive));
					if (ContainsKey(sDevNumId))
					{
						// this is unexpected.  we already know found a device with this same key.
						// Might as well silently ignore, and assume this duplicate is some trash we don't need to worry about
						MLTrace.Log(string.Format("DOSDrivesByDeviceID: Key '{0}' is a duplicate of a key for another volume!", sDevNumId));
						driveMask >>= 1;
						continue;
					}

					// The value is the bare letter, without a colon.
					Add(sDevNumId, ((char)drive).ToString());
				}
				driveMask >>= 1;
			}
		}
	}

	/// <summary>
	/// Facilitate easier management of a list of USB devices attached to this system
	/// </summary>
	public class USBScan
	{
		/// <summary>
		/// A dictionary of devices housed in this object.  Key is hardware key of the device, value is the device.
		/// </summary>
		private readonly Dictionary<String, USBDevice>						_dictUSB;

		public USBScan()
		{
			_dictUSB = new Dictionary<string, USBDevice>();
			// Construction performs a full USB walk straight away.
			this.Refresh();
		}

		/// <summary>
		/// Indexer that locates a device in the table given the hardware 
		/// </summary>
		public USBDevice this[string sHardwareKey]
		{
			get
			{
				// An unknown key throws KeyNotFoundException, so check Contains first.
				return _dictUSB[sHardwareKey];
			}
		}

		public bool Contains(string sHardwareKey)
		{
			return _dictUSB.ContainsKey(sHardwareKey);
		}


		/// <summary>
		/// Cause the internal database to be re-scanned.  It is 
		/// scanned once when the object is created.  It may go stale between
		/// the time that the object was created and some method is called.
		/// </summary>
		public void Refresh()
		{
			/// empty the device table
			_dictUSB.Clear();

			string[] iidList;
			iidList = new string[] { "blah" };

			List<USBMassSorageDevice> lst = new List<USBMassSorageDevice>();

			Array.Sort(iidList);

			DiskVolumeDeviceIDs vids = new DiskVolumeDeviceIDs();
			DOSDrivesByDeviceID dbdid = new DOSDrivesByDeviceID();
			DiskDeviceDriverKeys dddk = new DiskDeviceDriverKeys();


			int i = 0;
			foreach (USBController c in USBController.GetHostControllers())
			{
				// One BusN prefix per host controller, in enumeration order, for example
				// "Bus0/Hub1/Port2".
				string sBasePath = string.Format("Bus{0}", i++);
				ProcessHub(c.GetRootHub(), iidList, lst, sBasePath);
			}
		}

		private void ProcessHub(USBHub h, string[] iidList, List<USBMassSorageDevice> l, string sBasePath)
		{
			int i = 0;
			foreach (USBPort p in h.GetPorts())
			{
				if (p.IsHub)
				{
					USBHub uh = p.GetHub();
					// Hubs and connected devices share one counter, and empty ports are not
					// counted. Ports [hub, empty, device] give Hub0 and Port1, so numbers change
					// with which ports are occupied.
					string sPath = string.Format("{0}/Hub{1}", sBasePath, i++);
					ProcessHub(uh, iidList, l, sPath);
				}
				else if (p.IsDeviceConnected)
				{
					USBDevice u= p.GetDevice();
					u.BusPath = string.Format("{0}/Port{1}", sBasePath, i++);
					// A second device with the same HardwareKey makes Add throw.
					_dictUSB.Add(u.HardwareKey, u);
				}
			}
		}
	}

	class USBWatcher
	{
		private const int DBT_DEVICEQUERYREMOVEFAILED	= 0x8002;
		private const int DBT_DEVICEREMOVEPENDING		= 0x8003;
		private const int DBT_DEVTYP_VOLUME				= 0x0002;

		#region EVENTS
		internal event	USBWatcherEventDelegate			DeviceInserted;
		internal event	USBWatcherEventDelegate			DeviceRemoved;
		#endregion

		#region MEMBER FIELDS
		/// <summary>
		/// The handle which was return by the RegisterDeviceNotification request.
		/// It is kept for the remainder of the life of this object and passed back
		/// to unregister for notifications when the object is finalized.
		/// </summary>
		private IntPtr	m_RegisterDeviceNotificationHandle;

		/// <summary>
		/// The device interface path from the most recent device interface arrival.  It is
		/// reported once the volume for that device arrives, then forgotten.
		/// </summary>
		private string m_sLastDeviceArrivedVolumePath = "";
		#endregion

		#region CONSTRUCTION
		/// <summary>
		/// The constructor is supplied the window to which the device change
		/// notifications will be sent.
		/// 
		/// This object will auto-register itself at construction time, and unregisters
		/// itself again when it is finalized.
		/// </summary>
		internal USBWatcher(IWin32Window cMessageRecipient)
		{
			// Notifications go to this window, whose WndProc must pass WM_DEVICECHANGE messages on
			// to ProcessWndProc.
			RegisterForEvents(cMessageRecipient.Handle);
		}

		/// <summary>
		/// Auto-deregister at dtor since I've put management logic of this object in this object.
		/// </summary>
		~USBWatcher()
		{
			
			// This runs only when the garbage collector finalizes the object, so the window keeps
			// receiving notifications until then.
			UnregisterForEvents();
		}
		#endregion

		#region MESSAGE PROCESSORS
		/// <summary>
		/// Handle the WM_DEVICECHANGE message in the WndProc of the form object.
		/// </summary>
		/// <param name="m"></param>
		internal void  ProcessWndProc(ref Message m)
		{
			//
			// Did we receive a device change notice?
			//
			if ( m.Msg == Win32.WM_DEVICECHANGE )
			{
				int nType;
				switch ( m.WParam.ToInt32() )
				{
						//
						// Notifications for pre-ops and pending removals need no processing.
						//
					case Win32.DBT_DEVICEQUERYREMOVE:
					case DBT_DEVICEQUERYREMOVEFAILED:
					case DBT_DEVICEREMOVEPENDING:
						break;

						//
						// A device interface arrives first, its volume afterwards.
						//
					case Win32.DBT_DEVICEARRIVAL:
						// Offset 4 of the broadcast header is the device type; offset 0 holds the
						// size.
						nType = Marshal.ReadInt32( m.LParam , 4 );
						if (nType == DBT_DEVTYP_VOLUME)
						{
							// A volume arrival is reported only when a device interface arrival
							// came before it. What is reported is that interface path, not the
							// volume. Clearing it stops a second volume arrival from reporting the
							// same device again.
							if (m_sLastDeviceArrivedVolumePath != "")
							{
								ProcessDBT_DEVICEARRIVAL(m_sLastDeviceArrivedVolumePath);
								m_sLastDeviceArrivedVolumePath = "";
							}
						}
						else if (nType == Win32.DBT_DEVTYP_DEVICEINTERFACE)
						{
							Win32.DEV_BROADCAST_DEVICEINTERFACE DeviceIF = new Win32.DEV_BROADCAST_DEVICEINTERFACE();

							DeviceIF.dbcc_size = (uint) Marshal.ReadInt32(m.LParam, 0);
							DeviceIF.dbcc_devicetype = (uint) Marshal.ReadInt32(m.LParam, 4);
							DeviceIF.dbcc_reserved = (uint) Marshal.ReadInt32(m.LParam, 8);
		
							// dbcc_name is a variable-length string stored inline at the end of
							// the broadcast structure. Its address is therefore LParam plus the
							// field offset, and it is read directly rather than marshalled as a
							// whole structure.
							IntPtr hack = (IntPtr) ( ((long) m.LParam) + (long) Marshal.OffsetOf(typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name"));
							DeviceIF.dbcc_name = Marshal.PtrToStringAuto(hack);

							m_sLastDeviceArrivedVolumePath = DeviceIF.dbcc_name;
						}
						break;

						//
						// Process any Change messages after the device is successfully removed.
						//
					case Win32.DBT_DEVICEREMOVECOMPLETE:
						nType = Marshal.ReadInt32( m.LParam , 4 );
						if (nType == Win32.DBT_DEVTYP_DEVICEINTERFACE)
						{
							Win32.DEV_BROADCAST_DEVICEINTERFACE DeviceIF = new Win32.DEV_BROADCAST_DEVICEINTERFACE();

							IntPtr hack = (IntPtr) ( ((long) m.LParam) + (long) Marshal.OffsetOf(typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name"));
							DeviceIF.dbcc_name = Marshal.PtrToStringAuto(hack);

							ProcessDBT_DEVICEREMOVECOMPLETE(DeviceIF.dbcc_name);
						}
						break;

					default: // ignore other messages.
						return;
				}
			}
			return;
		}
		#endregion

		#region PRIVATE METHODS
		/// <summary>
		/// Called with the device interface path of a device whose volume has arrived.
		/// </summary>
		private void ProcessDBT_DEVICEARRIVAL(string sInternalDeviceName)
		{
			// Handlers receive the converted device ID, not the raw interface path.
			string sExternalDeviceName = Win32.ConvertUSBDeviceInterfacePathToDeviceID(sInternalDeviceName);
			if (DeviceInserted != null)
			{
				DeviceInserted(sExternalDeviceName);
			}
		}

		/// <summary>
		/// Called with the device interface path of a device that has been removed.
		/// </summary>
		private void ProcessDBT_DEVICEREMOVECOMPLETE(string sInternalDeviceName)
		{
			string sExternalDeviceName = Win32.ConvertUSBDeviceInterfacePathToDeviceID(sInternalDeviceName);
			if (DeviceRemoved != null)
			{
				DeviceRemoved(sExternalDeviceName);
			}
		}

		/// <summary>
		/// This routine registers the device notification handler
		/// </summary>
		private void RegisterForEvents(IntPtr hRecipient)
		{

			Win32.DEV_BROADCAST_DEVICEINTERFACE data = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
			
			// The filter limits notifications to the USB device interface class. dbcc_size is set
			// last, from the marshalled size of the filled structure.
			data.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
			data.dbcc_reserved = 0;
			data.dbcc_classguid = Win32.GUID_DEVINTERFACE_USB_DEVICE;
			data.dbcc_name = "";
			data.dbcc_size = (uint) Marshal.SizeOf(data);

            IntPtr pDevBroadcastDeviceInterfaceBuff = Marshal.AllocHGlobal((int) data.dbcc_size + 1000);
            Marshal.StructureToPtr(data, pDevBroadcastDeviceInterfaceBuff, false);

            m_RegisterDeviceNotificationHandle = Win32.RegisterDeviceNotification(hRecipient, pDevBroadcastDeviceInterfaceBuff, Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
			if (m_RegisterDeviceNotificationHandle == IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pDevBroadcastDeviceInterfaceBuff);
				throw new Exception(Marshal.GetLastWin32Error().ToString());
			}

			/// we've succeeded.  This memory buffer isn't needed anymore.
			Marshal.FreeHGlobal(pDevBroadcastDeviceInterfaceBuff);
		}

		/// <summary>
		/// This routine undoes the device notification handler registration
		/// </summary>
		private void UnregisterForEvents()
		{
			Win32.UnregisterDeviceNotification(m_RegisterDeviceNotificationHandle);
		}
		#endregion
	}

	/// <summary>
	/// A specialization of the USBDevice class that can contain additional data about the device
	/// in the event it proves to be a Mass Storage device.
	/// </summary>
	public class USBMassSorageDevice : USBDevice
	{
		private string				m_sName;
		private string				m_sDeviceInstanceID;
		private string				m_sUSBSTORDeviceID;

		private string				m_sUSBSTORDevicePath;
		private string				m_sVolumeDevNumId;

		private string				m_sVolumePath;
		protected string			m_sDriveLetter;

		public USBMassSorageDevice()
		{
			m_sName = "Unknown USB Mass Storage Device";
			
			m_sUSBSTORDeviceID = "";
			m_sUSBSTORDevicePath = "";
			m_sVolumeDevNumId = null;

			m_sDriveLetter = "";
		}

		public USBMassSorageDevice(string	sName,
								   string	sDeviceInstanceID)
		{
			m_sName = sName;
			m_sDeviceInstanceID = sDeviceInstanceID;
			m_sUSBSTORDeviceID = Win32.GetChildDeviceIDFromDeviceID(sDeviceInstanceID);

			RefreshDeviceInfo();
		}

		/// <summary>
		/// The drive letter starts empty, as AssignDriveLetter and GetFreeSpace test it against "";
		/// the other mass-storage fields stay null, whereas the parameterless constructor sets them
		/// to empty strings.
		/// </summary>
		public USBMassSorageDevice(USBDevice dev)
			: base(dev.DeviceID, dev.HardwareKey, dev.SoftwareKey, dev.DeviceSetupClass, dev.Manufacturer, dev.ProductDescription, dev.SerialNumber, dev.BusPath, dev.HubDevicePath)
		{
			m_sDriveLetter = "";
		}

		public string Name
		{
			get
			{
				return m_sName;
			}
			set
			{
				m_sName = value;
			}
		}

		/// <summary>
		/// This hides the base DeviceID. Through this type it returns the storage child ID; through
		/// a USBDevice reference it returns the base value.
		/// </summary>
		public string DeviceID
		{
			get
			{
				return m_sUSBSTORDeviceID;
			}
			set
			{
				m_sUSBSTORDeviceID = value;
			}
		}

		public string DevicePath
		{
			get
			{
				return m_sUSBSTORDevicePath;
			}
			set
			{
				m_sUSBSTORDevicePath = value;
			}
		}

		public string VolumeDevNumId
		{
			get
			{
				return m_sVolumeDevNumId;
			}
			set
			{
				m_sVolumeDevNumId = value;
			}
		}

		public string DriveLetter
		{
			get { return m_sDriveLetter; }
		}

		public void RefreshDeviceInfo()
		{
			// get the device path for this device, if there is any mounted disk in this device
			m_sUSBSTORDevicePath = Win32.GetDeviceInterfacePathForDeviceID
			(
				m_sUSBSTORDeviceID,
				new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b")
			);

			Win32.DeviceNumberIdentifier dniVolume = new Win32.DeviceNumberIdentifier(Win32.GetDeviceNumberId(m_sUSBSTORDevicePath));
			// The volume looked up is always partition 1 of the disk, so only the first
			// partition's volume and drive letter are found.
			dniVolume.PartitionNumber = 1;
			m_sVolumeDevNumId = dniVolume.ToString();


			DiskVolumeDeviceIDs devs = new DiskVolumeDeviceIDs();

			// remember the volume for this device
			m_sVolumePath = ( devs.ContainsKey(m_sVolumeDevNumId) ) ? devs[m_sVolumeDevNumId] : "";


			DOSDrivesByDeviceID dosDrives = new DOSDrivesByDeviceID();
			m_sDriveLetter = (dosDrives.ContainsKey(m_sVolumeDevNumId)) ? dosDrives[m_sVolumeDevNumId] : "";
		}

		// try to map this device to the specified drive letter
		public bool AssignDriveLetter(string sRequestedDrive)
		{
			// bail if this device already has a drive letter
			if(m_sDriveLetter != "")
				return true;

			// IndexOf returns 0 for an empty string, so "" passes this check and falls through to
			// the default-letter branch.
			sRequestedDrive = sRequestedDrive.ToUpper();
			if("ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(sRequestedDrive) < 0)
				throw new Exception("AssignDriveLetter() passed bad argument: " + sRequestedDrive);

			// assign default drive if we don't get one passed to us
			uint driveMask = Win32.GetLogicalDrives();
			if (sRequestedDrive == "" || (((driveMask >> (sRequestedDrive[0] - 'A')) & 0x01) != 0)) /* requested drive letter is in use */
			{
				// abandoned 'A' and 'B'
				driveMask >>= 2;
				sRequestedDrive = "";

				// bit 0 is now cDrive; the first clear bit is a free letter
				char cDrive = 'C';
				while (cDrive <= 'Z')
				{
					if((driveMask & 0x01) == 0)
					{
						sRequestedDrive = cDrive.ToString();
						break;
					}
					driveMask >>= 1;
					cDrive++;
				}
				if (sRequestedDrive == "")
				{
					System.Windows.Forms.MessageBox.Show("There are no free drive letters on you computer, so this wizard cannot access your TalkingPEN.   Please free up at least one drive letter, then re-run this program.");
					System.Windows.Forms.Application.Exit();
					return false;
				}
			}

			// Flags 0 maps the letter to the device path. The letter is recorded only when the
			// mapping succeeds.
			if(Win32.DefineDosDevice(
				0,
				sRequestedDrive + ":", 
				m_sUSBSTORDevicePath))
			{
				m_sDriveLetter = sRequestedDrive;
				return true;
			}

			return false;
		}

		public bool RemoveDriveLetter()
		{
			// DeleteVolumeMountPoint takes the mount point with a trailing backslash, for example
			// "E:\". A letter that AssignDriveLetter mapped with DefineDosDevice is no mount point,
			// so that mapping is removed with DefineDosDevice.
			if(Win32.DeleteVolumeMountPoint(m_sDriveLetter + ":\\")
				|| Win32.DefineDosDevice(Win32.DDD_REMOVE_DEFINITION, m_sDriveLetter + ":", m_sUSBSTORDevicePath))
			{
				m_sDriveLetter = "";
				return true;
			}

			return false;
		}

		public ulong GetFreeSpace()
		{
			// Without a drive letter there is no path to query, so 0 is reported.
			if(m_sDriveLetter == "")
			{
				return 0;
			}

			ulong totalBytes, totalFreeBytes, freeBytes;
			Win32.GetDiskFreeSpaceEx(m_sDriveLetter + ":", out freeBytes, out totalBytes, out totalFreeBytes);
			return freeBytes;
		}
	}
}
