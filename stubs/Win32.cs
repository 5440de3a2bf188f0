/*
 * Stand-in for the Windows.Win32 members that a source generator writes on Windows: the types and
 * the SetupAPI, HID, configuration manager and kernel32 calls that src/ makes. They answer from
 * the device tree that DeviceTree.cs reads, and every device that CreateFile opens is a real file.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.HumanInterfaceDevice;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Ioctl;

namespace Windows.Win32
{
    internal static unsafe partial class PInvoke
    {
        public const int ERROR_SUCCESS = 0, ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_FUNCTION = 1, ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_NO_MORE_ITEMS = 259, ERROR_INVALID_USER_BUFFER = 1784;
        public const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080;
        public static readonly Guid GUID_DEVINTERFACE_DISK = new("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
        internal static readonly Guid GUID_DEVINTERFACE_HID = new("4d1e55b2-f16f-11cf-88cb-001111000030");

        // What each handle that CreateFile returned stands for: a device node or a volume.
        private static readonly ConditionalWeakTable<SafeHandle, object> Opened = new();

        public static void HidD_GetHidGuid(out Guid hidGuid) => hidGuid = GUID_DEVINTERFACE_HID;

        public static bool HidD_GetAttributes(SafeHandle device, out HIDD_ATTRIBUTES attributes)
        {
            attributes = default;
            if (!Opened.TryGetValue(device, out var opened) || opened is not DeviceTree.Node { Kind: "hid" } hid) return false;
            attributes.VendorID = (ushort)hid.A;
            attributes.ProductID = (ushort)hid.B;
            return true;
        }

        public static uint GetLogicalDrives() =>
            DeviceTree.Read().Volumes.Aggregate(0u, (mask, volume) => mask | 1u << (volume.Letter - 'A'));

        /// <summary>
        /// Every node of the tree goes into the set whatever the class, enumerator and flags, where
        /// SetupAPI filters by them; only SetupDiEnumDeviceInterfaces narrows it, by interface
        /// class.
        /// </summary>
        public static SafeHandle SetupDiGetClassDevs(Guid? classGuid, string enumerator, HWND hwndParent, SETUP_DI_GET_CLASS_DEVS_FLAGS flags) =>
            new DeviceInfoSet(DeviceTree.Read().Nodes);

        public static bool SetupDiEnumDeviceInterfaces(SafeHandle deviceInfoSet, SP_DEVINFO_DATA? deviceInfoData, in Guid interfaceClassGuid,
            uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
        {
            if (memberIndex >= ((DeviceInfoSet)deviceInfoSet).Of(interfaceClassGuid).Count) return Fail(ERROR_NO_MORE_ITEMS);
            deviceInterfaceData.InterfaceClassGuid = interfaceClassGuid;
            // Reserved carries the member's index into the set, which
            // SetupDiGetDeviceInterfaceDetail reads back; SetupAPI keeps its own data there.
            deviceInterfaceData.Reserved = memberIndex;
            return Succeed();
        }

        public static bool SetupDiGetDeviceInterfaceDetail(SafeHandle deviceInfoSet, in SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            SP_DEVICE_INTERFACE_DETAIL_DATA_W* detail, uint detailSize, uint* requiredSize, SP_DEVINFO_DATA* deviceInfoData)
        {
            var node = ((DeviceInfoSet)deviceInfoSet).Of(deviceInterfaceData.InterfaceClassGuid)[(int)deviceInterfaceData.Reserved];
            var size = (uint)(sizeof(uint) + (node.Path.Length + 1) * sizeof(char));
            if (requiredSize != null) *requiredSize = size;
            if (detail == null || detailSize < size) return Fail(ERROR_INSUFFICIENT_BUFFER);
            if (detail->cbSize != sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA_W) ||
                deviceInfoData != null && deviceInfoData->cbSize != sizeof(SP_DEVINFO_DATA)) return Fail(ERROR_INVALID_USER_BUFFER);
            (node.Path + '\0').AsSpan().CopyTo(new Span<char>(&detail->DevicePath, node.Path.Length + 1));
            if (deviceInfoData != null) deviceInfoData->DevInst = DeviceTree.DevInst(node.Id);
            return Succeed();
        }

        public static CONFIGRET CM_Get_Parent(out uint parent, uint devInst, uint flags)
        {
            var id = DeviceTree.IdOf(devInst);
            var node = DeviceTree.Read().Nodes.Find(n => n.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            parent = node == null ? 0 : DeviceTree.DevInst(node.Parent);
            return node == null ? CONFIGRET.CR_NO_SUCH_DEVNODE : CONFIGRET.CR_SUCCESS;
        }

        public static CONFIGRET CM_Get_Device_ID_Size(uint* length, uint devInst, uint flags)
        {
            if (DeviceTree.IdOf(devInst) is not { } id) return CONFIGRET.CR_NO_SUCH_DEVNODE;
            *length = (uint)id.Length;
            return CONFIGRET.CR_SUCCESS;
        }

        public static CONFIGRET CM_Get_Device_IDW(uint devInst, PWSTR buffer, uint length, uint flags)
        {
            if (DeviceTree.IdOf(devInst) is not { } id) return CONFIGRET.CR_NO_SUCH_DEVNODE;
            if (length <= id.Length) return CONFIGRET.CR_BUFFER_SMALL;
            (id + '\0').AsSpan().CopyTo(new Span<char>(buffer.Value, id.Length + 1));
            return CONFIGRET.CR_SUCCESS;
        }

        /// <summary>
        /// Opens \\.\X: for a mounted volume, whose handle reads the tree file, or an interface path
        /// of the tree, whose handle is the file named after the instance id beside the tree file.
        /// Writes are appended.
        /// </summary>
        public static SafeFileHandle CreateFile(string fileName, uint desiredAccess, FILE_SHARE_MODE shareMode, object? securityAttributes,
            FILE_CREATION_DISPOSITION creationDisposition, FILE_FLAGS_AND_ATTRIBUTES flagsAndAttributes, SafeHandle? templateFile)
        {
            var tree = DeviceTree.Read();
            object? device = tree.Nodes.Find(n => n.Kind != null && n.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            device ??= tree.Volumes.Find(v => fileName.Equals($@"\\.\{v.Letter}:", StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                Fail(ERROR_FILE_NOT_FOUND);
                return new SafeFileHandle(-1, false);
            }

            var write = (desiredAccess & (uint)FILE_ACCESS_FLAGS.GENERIC_WRITE) != 0;
            var file = device is DeviceTree.Node node ? Path.Combine(DeviceTree.Folder, node.Id.Replace('\\', '#')) : DeviceTree.TreePath!;
            // Creation disposition and share mode are ignored: a node's file is created when
            // missing, where CreateFile with OPEN_EXISTING fails, and a write handle always
            // appends.
            var handle = new FileStream(file, write ? FileMode.Append : FileMode.OpenOrCreate, write ? FileAccess.Write : FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 0).SafeFileHandle;
            Opened.Add(handle, device);
            Succeed();
            return handle;
        }

        /// <summary>
        /// Answers IOCTL_STORAGE_GET_DEVICE_NUMBER for disks and volumes with the pair that the tree
        /// gives them.
        /// </summary>
        public static bool DeviceIoControl(SafeHandle device, uint ioControlCode, void* inBuffer, uint inBufferSize,
            void* outBuffer, uint outBufferSize, uint* bytesReturned, NativeOverlapped* overlapped)
        {
            Opened.TryGetValue(device, out var opened);
            (uint Type, uint Number)? number = opened switch
            {
                DeviceTree.Node { Kind: "disk" } disk => (disk.A, disk.B),
                DeviceTree.Volume volume => (volume.Type, volume.Number),
                _ => null,
            };
            // Only this one control code is served; the input buffer and overlapped are ignored,
            // and the call always completes at once.
            if (ioControlCode != IOCTL_STORAGE_GET_DEVICE_NUMBER || number == null) return Fail(ERROR_INVALID_FUNCTION);
            if (outBufferSize < sizeof(STORAGE_DEVICE_NUMBER)) return Fail(ERROR_INSUFFICIENT_BUFFER);
            *(STORAGE_DEVICE_NUMBER*)outBuffer = new STORAGE_DEVICE_NUMBER { DeviceType = number.Value.Type, DeviceNumber = number.Value.Number };
            *bytesReturned = (uint)sizeof(STORAGE_DEVICE_NUMBER);
            return Succeed();
        }

        private static bool Fail(int error)
        {
            Marshal.SetLastPInvokeError(error);
            return false;
        }

        private static bool Succeed()
        {
            Marshal.SetLastPInvokeError(ERROR_SUCCESS);
            return true;
        }

        /// <summary>
        /// The device-information set: the present nodes at the time it was made.
        /// </summary>
        private sealed class DeviceInfoSet(List<DeviceTree.Node> nodes) : SafeHandle(0, true)
        {
            /// <summary>
            /// The set is never invalid and releasing it frees nothing, so this SetupDiGetClassDevs
            /// never fails, unlike SetupAPI, which can return INVALID_HANDLE_VALUE.
            /// </summary>
            public override bool IsInvalid => false;
            public List<DeviceTree.Node> Of(Guid interfaceClass) => nodes.FindAll(n => n.Class == interfaceClass);
            protected override bool ReleaseHandle() => true;
        }
    }
}

namespace Windows.Win32.Foundation
{
    internal readonly struct HWND(nint value)
    {
        public readonly nint Value = value;
        public static HWND Null => default;
        public bool IsNull => Value == 0;
    }

    internal readonly unsafe struct PWSTR(char* value)
    {
        public readonly char* Value = value;
        public static implicit operator PWSTR(char* value) => new(value);
    }

    internal readonly unsafe struct PCWSTR(char* value)
    {
        public readonly char* Value = value;
        public static implicit operator PCWSTR(char* value) => new(value);
        public override string ToString() => new(Value);
    }
}

namespace Windows.Win32.Devices.DeviceAndDriverInstallation
{
    internal enum CONFIGRET : uint { CR_SUCCESS = 0, CR_NO_SUCH_DEVNODE = 0x0D, CR_BUFFER_SMALL = 0x1A }

    [Flags]
    internal enum SETUP_DI_GET_CLASS_DEVS_FLAGS : uint { DIGCF_PRESENT = 0x02, DIGCF_ALLCLASSES = 0x04, DIGCF_DEVICEINTERFACE = 0x10 }

    internal struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public uint DevInst;
    }

    internal struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public nuint Reserved;
    }

    internal struct SP_DEVICE_INTERFACE_DETAIL_DATA_W
    {
        public uint cbSize;
        public char DevicePath;
    }
}

namespace Windows.Win32.Devices.HumanInterfaceDevice
{
    internal struct HIDD_ATTRIBUTES
    {
        public ushort VendorID;
        public ushort ProductID;
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    internal enum FILE_ACCESS_FLAGS : uint { GENERIC_WRITE = 0x40000000 }

    [Flags]
    internal enum FILE_SHARE_MODE : uint { FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2 }

    internal enum FILE_CREATION_DISPOSITION : uint { OPEN_EXISTING = 3 }

    internal enum FILE_FLAGS_AND_ATTRIBUTES : uint { FILE_ATTRIBUTE_NORMAL = 0x80 }
}

namespace Windows.Win32.System.Ioctl
{
    internal struct STORAGE_DEVICE_NUMBER
    {
        public uint DeviceType;
        public uint DeviceNumber;
    }
}
