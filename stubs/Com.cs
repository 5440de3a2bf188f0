/*
 * Stand-in for COM's running object table and class monikers, and for the shell's AutoPlay: for
 * a volume that arrives with AutoPlay, each IQueryCancelAutoPlay registered under the class moniker
 * of CLSID_QueryCancelAutoPlay is asked about the drive on the thread that registered it, through
 * that thread's message loop, and the answer is printed.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    internal static unsafe partial class PInvoke
    {
        private const uint WM_USER = 0x0400;
        private static readonly Guid CLSID_QueryCancelAutoPlay = new("331f1768-05a9-4ddd-b86e-dae34ddc998a");
        private static readonly RunningObjectTable Table = new();

        public static HRESULT GetRunningObjectTable(uint reserved, out IRunningObjectTable table)
        {
            table = Table;
            return HRESULT.S_OK;
        }

        public static HRESULT CreateClassMoniker(in Guid classId, out IMoniker moniker)
        {
            moniker = new ClassMoniker(classId);
            return HRESULT.S_OK;
        }

        internal static void AskAutoPlay(string path)
        {
            foreach (var (registered, name, window) in Table.Entries.Values)
            {
                if (name is not ClassMoniker { ClassId: var classId } || classId != CLSID_QueryCancelAutoPlay ||
                    registered is not IQueryCancelAutoPlay handler) continue;

                Action call = () =>
                {
                    fixed (char* drive = path, label = "")
                    {
                        var answer = handler.AllowAutoPlay(drive, 0, label, 0).Value == HRESULT.S_FALSE.Value ? "cancelled" : "allowed";
                        Console.WriteLine($"AutoPlay {path} {answer}");
                    }
                };
                PostMessage(window, WM_USER, 0, GCHandle.ToIntPtr(GCHandle.Alloc(call)));
            }
        }

        private sealed record ClassMoniker(Guid ClassId) : IMoniker;

        /// <summary>
        /// Each registration gets a hidden window of the registering thread, which runs the calls
        /// that reach it, as COM does for an apartment.
        /// </summary>
        private sealed class RunningObjectTable : IRunningObjectTable
        {
            public readonly ConcurrentDictionary<uint, (object Registered, IMoniker Name, HWND Window)> Entries = new();
            private int _lastCookie;

            public uint Register(ROT_FLAGS flags, object registered, IMoniker name)
            {
                var cookie = (uint)Interlocked.Increment(ref _lastCookie);
                Entries[cookie] = (registered, name, NewWindow(RunCall));
                return cookie;
            }

            public void Revoke(uint cookie)
            {
                if (Entries.TryRemove(cookie, out var entry)) DestroyWindow(entry.Window);
            }

            private static LRESULT RunCall(HWND window, uint message, WPARAM wParam, LPARAM lParam)
            {
                if (message != WM_USER) return default;
                var call = GCHandle.FromIntPtr(lParam.Value);
                ((Action)call.Target!)();
                call.Free();
                return default;
            }
        }
    }
}

namespace Windows.Win32.Foundation
{
    internal readonly struct HRESULT(int value)
    {
        public static readonly HRESULT S_OK = new(0), S_FALSE = new(1);
        public readonly int Value = value;
        public void ThrowOnFailure() => Marshal.ThrowExceptionForHR(Value);
    }
}

namespace Windows.Win32.System.Com
{
    internal enum ROT_FLAGS : uint { ROTFLAGS_REGISTRATIONKEEPSALIVE = 1 }

    internal interface IMoniker { }

    internal interface IRunningObjectTable
    {
        uint Register(ROT_FLAGS flags, object registered, IMoniker name);

        void Revoke(uint cookie);
    }
}

namespace Windows.Win32.UI.Shell
{
    internal interface IQueryCancelAutoPlay
    {
        HRESULT AllowAutoPlay(PCWSTR path, uint contentType, PCWSTR label, uint serialNumber);
    }
}
