/*
 * Tests the USB and disk discovery classes against machine descriptions written as pipe-separated
 * lines. Each test first calls Machine, which replaces the whole process-wide description, and
 * only then builds the objects it checks, because they read the description while they are
 * constructed or refreshed. The helpers build the lines: Dev for a device and its parent, If for
 * an interface with an optional device number, Vol for a volume, and raw "letter" lines for drive
 * letters. UsbTree is the shared layout that most tests start from or filter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PFFileConversion;
using Xunit;

/// <summary>
/// Each test describes its own machine to the stand-in (stubs/win32stub.c) and runs the
/// library's own classes against it. The machine is process-wide, so the tests share one class.
/// </summary>
public class TPRemoteCommandUtilsTests
{
	/// <summary>
	/// These GUIDs are only matched against the interface class field of "if" lines. Their meaning
	/// comes from the library constants that the tests compare them with.
	/// </summary>
	const string HostController = "{3abf6f2d-71c4-462a-8a92-1e6861e6af27}", Hub = "{f18a0e88-c30c-11d0-8815-00a0c906bed8}";
	const string UsbDevice = "{a5dcbf10-6530-11d2-901f-00c04fb951ed}", Disk = "{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
	const string Stick = @"USB\VID_0483&PID_5720\S1", StickDisk = @"USBSTOR\DISK&VEN_STM\S1&0", Mouse = @"USB\VID_046D&PID_C077\M1";

	/// <summary>
	/// The file goes through PF_MACHINE, so every later scan in the process sees the new lines
	/// until the next call.
	/// </summary>
	static void Machine(params string[] lines)
	{
		string file = Path.GetTempFileName();
		File.WriteAllLines(file, lines);
		Environment.SetEnvironmentVariable("PF_MACHINE", file);
	}

	static string PathOf(string id, string guid) { return @"\\?\" + id.ToLower().Replace('\\', '#') + "#" + guid; }
	/// <summary>
	/// The fourth field is the device's driver key: a fixed class GUID, a backslash, then the
	/// instance ID. DiskDeviceDriverKeys looks devices up by this key.
	/// </summary>
	static string Dev(string id, string parent) { return $"dev|{id}|{parent}|{{36fc9e60-c465-11cf-8056-444553540000}}\\{id}|USB|Maker|{id} device"; }
	/// <summary>
	/// An empty number leaves the device with no device number. "7|1|0" is reported as "7:1:0".
	/// </summary>
	static string If(string id, string guid, string number = "") { return $"if|{id}|{guid}|{PathOf(id, guid)}|{number}"; }
	/// <summary>
	/// The second field is the device link that gets logged when the number field is empty.
	/// </summary>
	static string Vol(string name, string number) { return $@"vol|\\?\Volume{{{name}}}\|\Device\{name}|/|{number}"; }

	/// <summary>A controller, its root hub; on it the mouse, then a hub with the stick, whose disk has a volume.</summary>
	static readonly string[] UsbTree =
	{
		Dev("PCI\\HC", ""), If("PCI\\HC", HostController), Dev("USB\\ROOT_HUB\\R", "PCI\\HC"), If("USB\\ROOT_HUB\\R", Hub),
		Dev(Mouse, "USB\\ROOT_HUB\\R"), If(Mouse, UsbDevice), Dev("USB\\HUB\\H", "USB\\ROOT_HUB\\R"), If("USB\\HUB\\H", Hub),
		Dev(Stick, "USB\\HUB\\H"), If(Stick, UsbDevice), Dev(StickDisk, Stick), If(StickDisk, Disk, "7|1|0"),
		Vol("C", "7|0|1"), Vol("S", "7|1|1"), @"letter|C|\\?\Volume{C}\",
	};

	[Fact]
	public void DeviceScan_KeysTheInterfacesOfOneClassByInstanceID()
	{
		Machine(UsbTree);
		DeviceScan scan = new DeviceScan(Win32.GUID_DEVINTERFACE_USB_DEVICE);
		// Only devices exposing the UsbDevice interface appear, in machine order, so the
		// controller and both hubs are excluded.
		Assert.Equal(new[] { Mouse, Stick }, scan.Keys);
		Assert.Equal(PathOf(Stick, UsbDevice), scan[Stick].didd.DevicePath);
	}

	[Fact]
	public void DiskVolumeDeviceIDs_LeaveOutUnreadableAndDuplicateVolumes()
	{
		// A and C share 7:0:1, so the first one, A, is kept. B has no number and is dropped.
		Machine(Vol("A", "7|0|1"), Vol("B", ""), Vol("C", "7|0|1"), Vol("D", "7|1|1"));
		StringWriter log = new StringWriter();
		// The listener is removed right after the constructor, so the log only captures that one
		// scan and does not leak into other tests.
		Trace.Listeners.Add(new TextWriterTraceListener(log));
		DiskVolumeDeviceIDs ids = new DiskVolumeDeviceIDs();
		Trace.Listeners.RemoveAt(Trace.Listeners.Count - 1);
		Assert.Equal(2, ids.Count);
		Assert.Equal(@"\\?\Volume{A}\", ids["7:0:1"]);
		Assert.Equal(@"\\?\Volume{D}\", ids["7:1:1"]);
		Assert.Contains(@"Identified '7:1:1' -> '\\?\Volume{D}\'", log.ToString());
		Assert.Contains(@"'\\?\Volume{B}\' links to '\Device\B'", log.ToString());
		Assert.Contains("Key '7:0:1' is a duplicate", log.ToString());
	}

	[Fact]
	public void DOSDrivesByDeviceID_LeaveOutUnreadableAndDuplicateLetters()
	{
		// The letter A points to a non-volume device, so it is dropped. C and D both name
		// Volume{A}, so the first one, C, is kept.
		Machine(Vol("A", "7|0|1"), Vol("B", "7|1|1"), @"letter|A|\Device\Floppy0", @"letter|C|\\?\Volume{A}\", @"letter|D|\\?\Volume{A}\", @"letter|E|\\?\Volume{B}\");
		DOSDrivesByDeviceID drives = new DOSDrivesByDeviceID();
		Assert.Equal(2, drives.Count);
		Assert.Equal("C", drives["7:0:1"]);
		Assert.Equal("E", drives["7:1:1"]);
	}

	[Fact]
	public void DiskDeviceDriverKeys_KeyTheDiskByItsUsbDevicesDriverKey()
	{
		// Adds a second disk under the same stick. Only the first disk found stays under the
		// stick's driver key.
		Machine(UsbTree.Concat(new[] { Dev(StickDisk + "1", Stick), If(StickDisk + "1", Disk, "7|2|0") }).ToArray());
		string driverKey = "{36fc9e60-c465-11cf-8056-444553540000}\\" + Stick;
		DiskDeviceDriverKeys disks = new DiskDeviceDriverKeys();
		Assert.Equal(new[] { driverKey }, disks.Keys);
		Assert.Equal(StickDisk, disks[driverKey].InstanceID);
		Assert.Equal("7:1:0", disks[driverKey]._sDevNumId);
		string list = DiskDeviceDriverKeys.ListDiskDeviceDriverKeys();
		Assert.Contains("BusDriverKey = " + driverKey + "\n", list);
		Assert.Contains("BusInstanceID = " + Stick + "\n", list);
		Assert.Contains("didd.DevicePath = " + PathOf(StickDisk, Disk) + "\n", list);
	}

	[Fact]
	public void USBScan_NumbersHubsAndDevicesWithOneCounterAndRefreshes()
	{
		// Each number is the child's position under its parent hub, with hubs and devices counted
		// together. The mouse is Port0 on the root hub, hub H is Hub1, and the stick is Port0 on
		// H.
		Machine(UsbTree);
		USBScan scan = new USBScan();
		Assert.Equal("Bus0/Port0", scan[Mouse].BusPath);
		Assert.Equal("Bus0/Hub1/Port0", scan[Stick].BusPath);
		Assert.Equal(PathOf("USB\\HUB\\H", Hub), scan[Stick].HubDevicePath);
		Assert.Equal("S1", scan[Stick].SerialNumber);
		// The copy keeps the bus position, while DevicePath is set to the disk's interface.
		USBMassSorageDevice copy = new USBMassSorageDevice(scan[Stick]) { DevicePath = PathOf(StickDisk, Disk) };
		Assert.Equal("Bus0/Hub1/Port0", copy.BusPath);
		Assert.True(copy.AssignDriveLetter("E"));
		Assert.Equal("E", copy.DriveLetter);
		Assert.False(scan.Contains("USB\\HUB\\H"));
		// Removes both the mouse's dev line and its if line. After Refresh, hub H is the root
		// hub's first child and becomes Hub0.
		Machine(Array.FindAll(UsbTree, line => !line.Contains(Mouse)));
		scan.Refresh();
		Assert.False(scan.Contains(Mouse));
		Assert.Equal("Bus0/Hub0/Port0", scan[Stick].BusPath);
	}

	/// <summary>
	/// Gives USBWatcher a fixed non-zero handle, since no real window exists.
	/// </summary>
	class Window : IWin32Window { public IntPtr Handle { get { return (IntPtr) 1; } } }

	/// <summary>
	/// Packs the broadcast structure into unmanaged memory and wraps it in a WM_DEVICECHANGE
	/// message, so ProcessWndProc can read it as it would a real one.
	/// </summary>
	static Message Change(int wParam, int type, string name)
	{
		Win32.DEV_BROADCAST_DEVICEINTERFACE data = new Win32.DEV_BROADCAST_DEVICEINTERFACE { dbcc_devicetype = (uint) type, dbcc_name = name };
		IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(data));
		Marshal.StructureToPtr(data, p, false);
		return Message.Create(IntPtr.Zero, Win32.WM_DEVICECHANGE, (IntPtr) wParam, p);
	}

	[Fact]
	public void USBWatcher_ReportsAnArrivalOnceItsVolumeComesAndARemoval()
	{
		Machine(UsbTree);
		USBWatcher watcher = new USBWatcher(new Window());
		string inserted = "", removed = "";
		watcher.DeviceInserted += id => inserted += id + ";";
		watcher.DeviceRemoved += id => removed += id + ";";
		Message volume = Change(Win32.DBT_DEVICEARRIVAL, 2, ""), arrival = Change(Win32.DBT_DEVICEARRIVAL, 5, PathOf(Stick, UsbDevice));
		// A volume message before any interface arrival reports nothing.
		watcher.ProcessWndProc(ref volume);
		Assert.Equal("", inserted);
		watcher.ProcessWndProc(ref arrival);
		// Once the stick's arrival is pending, the next volume message reports it. The second
		// volume message adds nothing, so the arrival is reported once.
		watcher.ProcessWndProc(ref volume);
		watcher.ProcessWndProc(ref volume);
		Assert.Equal(Stick + ";", inserted);
		Assert.True(new USBScan().Contains(Stick));
		Message removal = Change(Win32.DBT_DEVICEREMOVECOMPLETE, 5, PathOf(Stick, UsbDevice));
		// A removal is reported immediately, keyed by the instance ID recovered from the path.
		watcher.ProcessWndProc(ref removal);
		Assert.Equal(Stick + ";", removed);
	}

	[Fact]
	public void USBMassSorageDevice_FindsItsDiskVolumeAndLetter_AndADeviceWithoutDiskHasNone()
	{
		Machine(UsbTree);
		USBMassSorageDevice stick = new USBMassSorageDevice("Stick", Stick);
		Assert.Equal(StickDisk, stick.DeviceID);
		Assert.Equal(PathOf(StickDisk, Disk), stick.DevicePath);
		// The disk is 7:1, so the matching volume is S, which is 7:1:1. S has no letter, so
		// DriveLetter is empty and free space is 0.
		Assert.Equal("7:1:1", stick.VolumeDevNumId);
		Assert.Equal("", stick.DriveLetter);
		Assert.Equal(0UL, stick.GetFreeSpace());
		USBMassSorageDevice mouse = new USBMassSorageDevice("Mouse", Mouse);
		Assert.Equal("", mouse.DevicePath);
		Assert.DoesNotContain(mouse.VolumeDevNumId, new DiskVolumeDeviceIDs().Keys);
		Assert.Equal("", mouse.DriveLetter);
		// Gives S the letter F. It only shows up after RefreshDeviceInfo.
		Machine(UsbTree.Concat(new[] { @"letter|F|\\?\Volume{S}\" }).ToArray());
		stick.RefreshDeviceInfo();
		Assert.Equal("F", stick.DriveLetter);
		Assert.True(stick.RemoveDriveLetter());
		// In the GetLogicalDrives mask, A is bit 0, so 0x20 is F. A cleared bit shows the letter
		// was really removed.
		Assert.Equal(0u, Win32.GetLogicalDrives() & 0x20);
	}

	[Theory]
	[InlineData("E", "E")]
	[InlineData("c", "D")]
	[InlineData("", "D")]
	public void AssignDriveLetter_TakesTheFreeLetterAskedForElseTheFirstFreeFromC(string asked, string expected)
	{
		Machine(UsbTree);
		USBMassSorageDevice stick = new USBMassSorageDevice("Stick", Stick);
		Assert.True(stick.AssignDriveLetter(asked));
		stick.RefreshDeviceInfo();
		Assert.Equal(expected, stick.DriveLetter);
		Assert.NotEqual(0UL, stick.GetFreeSpace());
		Assert.True(stick.RemoveDriveLetter());
		Assert.Equal("", stick.DriveLetter);
		// The letter stays empty after a rescan, which shows the machine's letter was removed and
		// not just the cached field.
		stick.RefreshDeviceInfo();
		Assert.Equal("", stick.DriveLetter);
		// Assert.Throws needs exactly Exception here; a subclass would fail the test.
		Assert.Throws<Exception>(() => stick.AssignDriveLetter("1"));
	}
}
