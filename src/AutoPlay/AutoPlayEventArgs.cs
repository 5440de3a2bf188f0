/*
 * One AutoPlay request: the drive's root that AutoPlay asks about, such as "E:\", and whether a
 * handler cancels AutoPlay for it.
 */
namespace DYMO.PnpService.AutoPlay;

public class AutoPlayEventArgs : EventArgs
{
    public AutoPlayEventArgs(string path)
    {
        Path = path;
    }

    public string Path { get; }
    public bool Cancel { get; set; }
}
