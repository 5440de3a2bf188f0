/*
 * Stand-in for the user32 and kernel32 calls of windows and message loops: window classes,
 * windows owned by the thread that creates them, and one message queue for each thread. It also
 * posts the volume arrivals that DeviceTree.cs finds to every window.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32
{
    internal static unsafe partial class PInvoke
    {
        private const uint WM_QUIT = 0x0012, WM_DEVICECHANGE = 0x0219, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVTYP_VOLUME = 2;
        private const int ERROR_CANNOT_FIND_WND_CLASS = 1407, ERROR_CLASS_ALREADY_EXISTS = 1410;

        private sealed record Window(int Thread, WNDPROC Procedure);

        private static readonly ConcurrentDictionary<string, WNDPROC> Classes = new();
        private static readonly ConcurrentDictionary<nint, Window> OpenWindows = new();
        private static readonly ConcurrentDictionary<int, BlockingCollection<MSG>> Queues = new();
        private static int _lastWindow;

        // One DEV_BROADCAST_VOLUME for each drive letter, which the arrivals point at.
        private static readonly DEV_BROADCAST_VOLUME* VolumeBroadcasts =
            (DEV_BROADCAST_VOLUME*)NativeMemory.AllocZeroed(26, (nuint)sizeof(DEV_BROADCAST_VOLUME));

        /// <summary>
        /// Returns the managed thread id, not the operating system thread id that kernel32 gives.
        /// </summary>
        public static uint GetCurrentThreadId() => (uint)Environment.CurrentManagedThreadId;

        public static ushort RegisterClass(in WNDCLASSW windowClass)
        {
            // Returns the class count instead of a class atom, and keeps only the procedure and
            // name.
            if (Classes.TryAdd(windowClass.lpszClassName.ToString(), windowClass.lpfnWndProc)) return (ushort)Classes.Count;
            Fail(ERROR_CLASS_ALREADY_EXISTS);
            return 0;
        }

        public static bool UnregisterClass(string className, SafeHandle? instance) => Classes.TryRemove(className, out _);

        public static HWND CreateWindowEx(WINDOW_EX_STYLE exStyle, string className, string windowName, WINDOW_STYLE style,
            int x, int y, int width, int height, HWND parent, SafeHandle? menu, SafeHandle? instance, void* param)
        {
            if (Classes.TryGetValue(className, out var procedure)) return NewWindow(procedure);
            Fail(ERROR_CANNOT_FIND_WND_CLASS);
            return HWND.Null;
        }

        public static bool DestroyWindow(HWND window)
        {
            var destroyed = OpenWindows.TryRemove(window.Value, out _);
            if (OpenWindows.IsEmpty) DeviceTree.Watch(false);
            return destroyed;
        }

        /// <summary>
        /// Every message gets 0 here with no default handling, unlike user32's DefWindowProc.
        /// </summary>
        public static LRESULT DefWindowProc(HWND window, uint message, WPARAM wParam, LPARAM lParam) => default;

        /// <summary>
        /// Blocks until a message for the calling thread comes, and gives false for WM_QUIT.
        /// </summary>
        public static bool GetMessage(out MSG message, HWND window, uint filterMin, uint filterMax)
        {
            // The window and filter range are ignored, unlike user32, which takes only matching
            // messages; posts come back in order.
            message = QueueOf(Environment.CurrentManagedThreadId).Take();
            return message.message != WM_QUIT;
        }

        public static bool TranslateMessage(in MSG message) => false;

        public static LRESULT DispatchMessage(in MSG message) =>
            OpenWindows.TryGetValue(message.hwnd.Value, out var window) ? window.Procedure(message.hwnd, message.message, message.wParam, message.lParam) : default;

        /// <summary>
        /// Always succeeds, even for a thread that has no message queue, where user32 fails.
        /// </summary>
        public static bool PostThreadMessage(uint thread, uint message, WPARAM wParam, LPARAM lParam)
        {
            QueueOf((int)thread).Add(new MSG { message = message, wParam = wParam, lParam = lParam });
            return true;
        }

        private static BlockingCollection<MSG> QueueOf(int thread) => Queues.GetOrAdd(thread, _ => []);

        internal static HWND NewWindow(WNDPROC procedure)
        {
            var window = new HWND(Interlocked.Increment(ref _lastWindow));
            OpenWindows[window.Value] = new Window(Environment.CurrentManagedThreadId, procedure);
            DeviceTree.Watch(true);
            return window;
        }

        internal static void PostMessage(HWND window, uint message, WPARAM wParam, LPARAM lParam)
        {
            if (OpenWindows.TryGetValue(window.Value, out var owner))
                QueueOf(owner.Thread).Add(new MSG { hwnd = window, message = message, wParam = wParam, lParam = lParam });
        }

        internal static void BroadcastVolumeArrival(char letter)
        {
            var volume = &VolumeBroadcasts[letter - 'A'];
            *volume = new DEV_BROADCAST_VOLUME
            {
                dbcv_size = (uint)sizeof(DEV_BROADCAST_VOLUME), dbcv_devicetype = DBT_DEVTYP_VOLUME, dbcv_unitmask = 1u << (letter - 'A'),
            };
            foreach (var window in OpenWindows.Keys)
                PostMessage(new HWND(window), WM_DEVICECHANGE, DBT_DEVICEARRIVAL, (nint)volume);
        }
    }
}

namespace Windows.Win32.Foundation
{
    internal readonly struct WPARAM(nuint value)
    {
        public readonly nuint Value = value;
        public static implicit operator WPARAM(nuint value) => new(value);
    }

    internal readonly struct LPARAM(nint value)
    {
        public readonly nint Value = value;
        public static implicit operator LPARAM(nint value) => new(value);
    }

    internal readonly struct LRESULT(nint value)
    {
        public readonly nint Value = value;
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    internal delegate LRESULT WNDPROC(HWND hWnd, uint msg, WPARAM wParam, LPARAM lParam);

    internal enum WINDOW_EX_STYLE : uint { }

    internal enum WINDOW_STYLE : uint { }

    internal struct WNDCLASSW
    {
        public WNDPROC lpfnWndProc;
        public PCWSTR lpszClassName;
    }

    internal struct MSG
    {
        public HWND hwnd;
        public uint message;
        public WPARAM wParam;
        public LPARAM lParam;
    }

#pragma warning disable CS0649 // read through a pointer to the DEV_BROADCAST_VOLUME that is posted
    internal struct DEV_BROADCAST_HDR
    {
        public uint dbch_size;
        public uint dbch_devicetype;
    }

    internal struct DEV_BROADCAST_VOLUME
    {
        public uint dbcv_size;
        public uint dbcv_devicetype;
        public uint dbcv_reserved;
        public uint dbcv_unitmask;
    }
}
