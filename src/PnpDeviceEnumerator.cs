/*
 * Finds label printers that are attached both as a HID device and as a disk, and pairs each HID
 * path with the drive letter of that disk. One device-information set holding all present
 * interfaces is walked twice. HID interfaces are kept when their vendor and product IDs match. For
 * each match, disk interfaces are kept when they share the HID node's grandparent in the device
 * tree. The chosen disk's storage device number is then compared with that of every mounted drive
 * letter, and the pairs are produced lazily as the caller iterates.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.HumanInterfaceDevice;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Ioctl;

namespace DYMO.PnpService;

public sealed partial class PnpDeviceEnumerator
{
    private readonly ILogger _logger;

    public PnpDeviceEnumerator(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// One enumerated interface: the device instance, used to walk up the device tree, and the
    /// interface path that CreateFile opens.
    /// </summary>
    private struct DeviceEnumInfo
    {
        public SP_DEVINFO_DATA DeviceInstance;
        public string? DevicePathName;
    }

    /// <summary>
    /// Walks every interface of the class by increasing index until SetupAPI reports
    /// ERROR_NO_MORE_ITEMS, and throws Win32Exception on any other failure. The filter runs once
    /// per interface, so it may open devices or throw, and only entries it accepts are returned.
    /// </summary>
    private static List<DeviceEnumInfo> EnumDeviceInterfaces(SafeHandle deviceInfoSet, Guid deviceInterfaceClass, Predicate<DeviceEnumInfo> filter)
    {
        var enumList = new List<DeviceEnumInfo>();

        // cbSize must hold the structure size before the first call, or SetupAPI rejects the
        // structure.
        var deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf(default(SP_DEVICE_INTERFACE_DATA)) };

        var memberIndex = 0u;
        while (true)
        {
            var result = PInvoke.SetupDiEnumDeviceInterfaces(deviceInfoSet,
                null,
                in deviceInterfaceClass,
                memberIndex,
                ref deviceInterfaceData);

            if (!result)
            {
                var lastError = Marshal.GetLastWin32Error();
                if (lastError == PInvoke.ERROR_NO_MORE_ITEMS)
                    break;
                else
                    throw new Win32Exception(lastError, nameof(PInvoke.SetupDiEnumDeviceInterfaces));
            }

            var requiredSize = GetDetailBufferSize(deviceInfoSet, deviceInterfaceData);
            var deviceEnumInfo = GetDeviceInfo(deviceInfoSet, requiredSize, deviceInterfaceData);
            if (filter(deviceEnumInfo))
                enumList.Add(deviceEnumInfo);

            memberIndex++;
        }

        return enumList;
    }

    /// <summary>
    /// Calls SetupDiGetDeviceInterfaceDetail with no buffer only to learn the needed size in bytes.
    /// ERROR_INSUFFICIENT_BUFFER with the size filled in is the expected result, success is also
    /// accepted, and any other error throws.
    /// </summary>
    private static unsafe uint GetDetailBufferSize(SafeHandle deviceInfoSet, SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
    {
        var detailBufferSize = 0u;
        PInvoke.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, in deviceInterfaceData, null, 0, &detailBufferSize, null);

        var lastError = Marshal.GetLastWin32Error();
        switch (lastError)
        {
            case PInvoke.ERROR_INSUFFICIENT_BUFFER:
            case PInvoke.ERROR_SUCCESS:
                break;
            default:
                throw new Win32Exception(lastError, $"{nameof(PInvoke.SetupDiGetDeviceInterfaceDetail)}: error by attempt to detect buffer size");
        }

        return detailBufferSize;
    }

    /// <summary>
    /// Calls SetupDiGetDeviceInterfaceDetail again with a buffer of the size learned before, and
    /// returns the interface's device instance and path. Any failure throws.
    /// </summary>
    private static unsafe DeviceEnumInfo GetDeviceInfo(SafeHandle deviceInfoSet, uint requiredSize, SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
    {
        fixed (byte* buffer = new byte[requiredSize])
        {
            // cbSize is the size of the fixed part, not of the whole buffer.
            var detail = (SP_DEVICE_INTERFACE_DETAIL_DATA_W*)buffer;
            detail->cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DETAIL_DATA_W>();
            var deviceInstance = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };

            if (!PInvoke.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, in deviceInterfaceData, detail, requiredSize, null, &deviceInstance))
                throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(PInvoke.SetupDiGetDeviceInterfaceDetail));

            return new DeviceEnumInfo { DeviceInstance = deviceInstance, DevicePathName = new string(&detail->DevicePath) };
        }
    }

    /// <summary>
    /// Keeps a HID interface only if it opens and reports vendor 0x0922 with one of the three
    /// listed product IDs. A null path or an unopenable device gives false instead of an exception.
    /// </summary>
    private bool HidFilter(DeviceEnumInfo device)
    {
        if (device.DevicePathName == null) return false;
        _logger.LogDebug("PnpDeviceEnumerator: HidFilter(): test {DevicePathName}", device.DevicePathName);

        using var h = PInvoke.CreateFile(device.DevicePathName,
            0, // not really open for read/write, just send, receive and query with the handle we get
            FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
            null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
            null);

        if (h.IsInvalid) return false;

        PInvoke.HidD_GetAttributes(h, out var attributes);

        return attributes.VendorID == 0x0922 &&
                attributes.ProductID is 0x1001 or 0x1003 or 0x1007;
    }

    /// <summary>
    /// GetLogicalDrives returns a bit mask with bit 0 for A:, and shifting right once per letter
    /// keeps the current letter in bit 0. For example, a mask of 0x0C (binary 1100) tests only C:
    /// and D:. Volumes that fail to open or to answer are skipped, and null means no letter
    /// matched.
    /// </summary>
    private string? GetDriveLetterForStorageDeviceNumber(STORAGE_DEVICE_NUMBER storageDeviceNumber)
    {
        var driveVolumes = PInvoke.GetLogicalDrives();

        for (var driveLetter = 'A'; driveLetter <= 'Z'; driveLetter++, driveVolumes >>= 1)
        {
            if ((driveVolumes & 1) == 0)
                continue;

            var driveVolume = $"\\\\.\\{driveLetter}:";

            using var h = PInvoke.CreateFile(
                driveVolume,
                0, // not really open for read/write, just send, receive and query with the handle we get
                FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
                null,
                FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
                null);

            if (h.IsInvalid)
            {
                _logger.LogWarning("CreateFile for '{driveVolume}' failed", driveVolume);
                continue;
            }

            if (!GetStorageDeviceNumber(h, out var driveStorageDeviceNumber))
            {
                _logger.LogDebug("PnpDeviceEnumerator: GetDriveLetterForStorageDeviceNumber(): unable to perform DeviceIoControl() for '{driveVolume}': {error}. Skipping...", driveVolume, Marshal.GetLastWin32Error());
                continue;
            }

            // Both fields must match, because device numbers are counted separately for each
            // device type.
            if (driveStorageDeviceNumber.DeviceNumber == storageDeviceNumber.DeviceNumber && driveStorageDeviceNumber.DeviceType == storageDeviceNumber.DeviceType)
                return $"{driveLetter}:";
        }

        return null;
    }

    /// <summary>
    /// An iterator, so nothing runs until the caller enumerates. The finally block runs when
    /// iteration ends, throws, or is stopped early, as FirstOrDefault does after a match.
    /// </summary>
    internal IEnumerable<PnpDeviceInfo> GetAllFullyEnumeratedHidMsdDevices()
    {
        _logger.LogDebug("PnpDeviceEnumerator: GetAllFullyEnumeratedHidMsdDevices(): start new enumeration.");

        try
        {
            PInvoke.HidD_GetHidGuid(out var guidHid);
            // An empty class GUID with DIGCF_ALLCLASSES and DIGCF_DEVICEINTERFACE yields one set
            // of every present interface, so both HID and disk interfaces are enumerated from it.
            using var allDeviceInfoSet = PInvoke.SetupDiGetClassDevs(
                System.Guid.Empty,
                string.Empty,
                HWND.Null,
                SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_PRESENT
                    | SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_ALLCLASSES
                    | SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_DEVICEINTERFACE);

            var hidDevices = EnumDeviceInterfaces(allDeviceInfoSet, guidHid, HidFilter);
            _logger.LogDebug("PnpDeviceEnumerator: GetAllFullyEnumeratedHidMsdDevices(): Found {Count} HID devices", hidDevices.Count);

            foreach (var hidDevice in hidDevices)
            {
                // Climbs two levels from the HID node, and disks are matched against the node
                // reached. Either lookup failing aborts the whole enumeration.
                var res = PInvoke.CM_Get_Parent(out var parent, hidDevice.DeviceInstance.DevInst, 0);
                if (res != CONFIGRET.CR_SUCCESS) throw new Exception($"ConfMgr error: CM_Get_Parent: ({res})");
                res = PInvoke.CM_Get_Parent(out var grandParent, parent, 0);
                if (res != CONFIGRET.CR_SUCCESS) throw new Exception($"ConfMgr error: CM_Get_Parent2: ({res})");

                // All disk interfaces are rescanned for every HID device.
                var massStorageDevices = EnumDeviceInterfaces(allDeviceInfoSet, PInvoke.GUID_DEVINTERFACE_DISK, device => GrandParentFilter(device, grandParent));
                _logger.LogDebug("PnpDeviceEnumerator: GetAllFullyEnumeratedHidMsdDevices(): Found {Count} MassStorage devices", massStorageDevices.Count);

                // Only the first matching disk is used.
                if (massStorageDevices.Count >= 1)
                {
                    using var h = PInvoke.CreateFile(
                        massStorageDevices[0].DevicePathName,
                        0, // not really open for read/write, just send, receive and query with the handle we get
                        FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
                        null,
                        FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                        FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
                        null);

                    if (h.IsInvalid)
                    {
                        _logger.LogWarning("CreateFile for '{DevicePathName}' failed", massStorageDevices[0].DevicePathName);
                        continue;
                    }

                    // Unlike a failed open, which skips this device, a failed query ends the
                    // whole enumeration.
                    if (!GetStorageDeviceNumber(h, out var massStorageDeviceNumber)) throw new Win32Exception(Marshal.GetLastWin32Error());

                    // For example, a disk-type device number 1 gives "E:" if volume E: reports
                    // the same pair, and null while the disk has no mounted volume.
                    var massStorageDevicePath = GetDriveLetterForStorageDeviceNumber(massStorageDeviceNumber);

                    if (!string.IsNullOrEmpty(massStorageDevicePath))
                    {
                        _logger.LogDebug("PnpDeviceEnumerator: GetAllFullyEnumeratedHidMsdDevices(): found device on {HidPath} and {DriveLetter}",
                             hidDevice.DevicePathName, massStorageDevicePath);
                        yield return new PnpDeviceInfo { HidPath = hidDevice.DevicePathName, MsdDrive = massStorageDevicePath };
                    }
                    else
                    {
                        _logger.LogInformation("GetAllFullyEnumeratedHidMsdDevices(): massStorageDevice for hid {DevicePathName} is not ready, skipped)", hidDevice.DevicePathName);
                    }

                    continue;
                }

                _logger.LogInformation("GetAllFullyEnumeratedHidMsdDevices(): massStorageDevice lookup failure for hidDevice {DevicePathName}; waiting; {Count}", hidDevice.DevicePathName, massStorageDevices.Count);
            }
        }
        finally
        {
            _logger.LogDebug("PnpDeviceEnumerator: GetAllFullyEnumeratedHidMsdDevices(): finalize enumeration.");
        }

        _logger.LogDebug("PnpDeviceEnumerator: GetAllFullyEnumeratedHidMsdDevices(): finish enumeration.");
    }

    /// <summary>
    /// Fills the out parameter directly through a pinned pointer. On false it stays default, and
    /// the caller reads GetLastWin32Error.
    /// </summary>
    private static unsafe bool GetStorageDeviceNumber(SafeHandle h, out STORAGE_DEVICE_NUMBER storageDeviceNumber)
    {
        storageDeviceNumber = default;

        fixed (STORAGE_DEVICE_NUMBER* p = &storageDeviceNumber)
        {
            uint bytesReturned;
            return PInvoke.DeviceIoControl(h,
                PInvoke.IOCTL_STORAGE_GET_DEVICE_NUMBER,
                null,
                0,
                p,
                (uint)Marshal.SizeOf<STORAGE_DEVICE_NUMBER>(),
                &bytesReturned,
                null);
        }
    }

    /// <summary>
    /// Tells whether a disk interface sits under the given grandparent. A failed parent lookup
    /// throws. A failed grandparent lookup throws unless it is CR_NO_SUCH_DEVNODE, which is
    /// tolerated only when the parent's device ID starts with HTREE\ROOT, the root of the device
    /// tree.
    /// </summary>
    private unsafe bool GrandParentFilter(DeviceEnumInfo device, uint targetGrandParent)
    {
        var res = PInvoke.CM_Get_Parent(out var parent, device.DeviceInstance.DevInst, 0);
        if (res != CONFIGRET.CR_SUCCESS) throw new Exception($"ConfMgr error: CM_Get_Parent: ({res})");

        res = PInvoke.CM_Get_Parent(out var grandParent, parent, 0);
        if (res == CONFIGRET.CR_SUCCESS) return targetGrandParent == grandParent;

        if (res != CONFIGRET.CR_NO_SUCH_DEVNODE)
            throw new Exception($"ConfMgr error: CM_Get_Parent2: ({res})");

        uint bufferLen;
        // The size excludes the terminator, so the array gets one extra zeroed char that ends the
        // string for new string(char*).
        var idRes = PInvoke.CM_Get_Device_ID_Size(&bufferLen, parent, 0);
        if (idRes != CONFIGRET.CR_SUCCESS) throw new Exception($"ConfMgr error: CM_Get_Device_ID_Size: ({idRes})");

        string deviceInstancePathName;
        fixed (char* buffer = new char[bufferLen + 1])
        {
            idRes = PInvoke.CM_Get_Device_IDW(parent, (PWSTR)buffer, bufferLen + 1, 0);
            if (idRes != CONFIGRET.CR_SUCCESS) throw new Exception($"ConfMgr error: CM_Get_Device_IDW: ({idRes})");

            deviceInstancePathName = new string(buffer);
        }

        if (!deviceInstancePathName.StartsWith("HTREE\\ROOT"))
            throw new Exception($"ConfMgr error: CM_Get_Parent2: ({res})");

        return targetGrandParent == grandParent;
    }
}
