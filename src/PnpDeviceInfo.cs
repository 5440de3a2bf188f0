/*
 * Pairs a printer's HID interface path with its drive letter, such as "E:".
 */
namespace DYMO.PnpService;

public class PnpDeviceInfo
{
    // ReSharper disable once InconsistentNaming
    public string? HidPath { get; init; }
    public string? MsdDrive { get; init; }
}
