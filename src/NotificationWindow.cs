/*
 * A hidden top-level window on the thread that runs the message loop. Volume arrivals are
 * broadcast to top-level windows only, so a message-only window would not get them. Each
 * WM_DEVICECHANGE for an arrived volume raises VolumeDeviceArrival.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace DYMO.PnpService;

public sealed class NotificationWindow
{
    private const string ClassName = "PnpServiceNotificationWindow";

    private readonly ILogger _logger;
    /// <summary>
    /// Holds the window procedure's delegate, which native code calls, alive while the window exists.
    /// </summary>
    private WNDPROC? _windowProcedure;
    private HWND _window;

    public event EventHandler? VolumeDeviceArrival;

    public NotificationWindow(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Registers the window class and creates the window on the calling thread, whose message loop
    /// then delivers its messages. Failures throw Win32Exception.
    /// </summary>
    public unsafe void Init()
    {
        _windowProcedure = WindowProcedure;
        fixed (char* className = ClassName)
        {
            var windowClass = new WNDCLASSW { lpfnWndProc = _windowProcedure, lpszClassName = className };
            if (PInvoke.RegisterClass(in windowClass) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(PInvoke.RegisterClass));
        }

        _window = PInvoke.CreateWindowEx(0, ClassName, ClassName, 0, 0, 0, 0, 0, HWND.Null, null, null, null);
        if (_window.IsNull)
            throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(PInvoke.CreateWindowEx));
    }

    public void Destroy()
    {
        PInvoke.DestroyWindow(_window);
        PInvoke.UnregisterClass(ClassName, null);
        _window = HWND.Null;
        _windowProcedure = null;
    }

    private unsafe LRESULT WindowProcedure(HWND hWnd, uint msg, WPARAM wParam, LPARAM lParam)
    {
        if (msg == WindowsMessages.WM_DEVICECHANGE && wParam.Value == WindowsMessages.DBT_DEVICEARRIVAL &&
            (uint)((DEV_BROADCAST_HDR*)lParam.Value)->dbch_devicetype == WindowsMessages.DBT_DEVTYP_VOLUME)
        {
            _logger.LogDebug("NotificationWindow: volume device arrival");
            VolumeDeviceArrival?.Invoke(this, EventArgs.Empty);
            return new LRESULT(1);
        }

        return PInvoke.DefWindowProc(hWnd, msg, wParam, lParam);
    }
}
