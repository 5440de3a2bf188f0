/*
 * The window messages and device-change values that the message loop and NotificationWindow read.
 */
namespace DYMO.PnpService;

public static class WindowsMessages
{
    public const uint WM_QUIT = 0x0012;
    public const uint WM_DEVICECHANGE = 0x0219;
    public const uint DBT_DEVICEARRIVAL = 0x8000;
    public const uint DBT_DEVTYP_VOLUME = 0x0002;
}
