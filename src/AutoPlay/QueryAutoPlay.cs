/*
 * Registers this object as an IQueryCancelAutoPlay handler in the running object table, under the
 * class moniker of CLSID_QueryCancelAutoPlay, where the shell looks for one before AutoPlay runs.
 * Requests come through the message loop of the thread that created the object.
 */
using Microsoft.Extensions.Logging;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;

namespace DYMO.PnpService.AutoPlay;

internal sealed class QueryAutoPlay : IQueryCancelAutoPlay, IDisposable
{
    private static readonly Guid CLSID_QueryCancelAutoPlay = new("331F1768-05A9-4ddd-B86E-DAE34DDC998A");

    private readonly ILogger _logger;
    private readonly IRunningObjectTable _runningObjectTable;
    private readonly uint _registration;

    public event EventHandler<AutoPlayEventArgs>? AutoPlayRequest;

    public QueryAutoPlay(ILogger logger)
    {
        _logger = logger;
        PInvoke.GetRunningObjectTable(0, out _runningObjectTable).ThrowOnFailure();
        PInvoke.CreateClassMoniker(CLSID_QueryCancelAutoPlay, out var moniker).ThrowOnFailure();
        _registration = _runningObjectTable.Register(ROT_FLAGS.ROTFLAGS_REGISTRATIONKEEPSALIVE, this, moniker);
    }

    /// <summary>
    /// S_FALSE cancels AutoPlay for the path, and S_OK lets it run.
    /// </summary>
    public HRESULT AllowAutoPlay(PCWSTR pszPath, uint dwContentType, PCWSTR pszLabel, uint dwSerialNumber)
    {
        var e = new AutoPlayEventArgs(pszPath.ToString());
        _logger.LogDebug("QueryAutoPlay: AllowAutoPlay(): {Path}", e.Path);
        AutoPlayRequest?.Invoke(this, e);
        return e.Cancel ? HRESULT.S_FALSE : HRESULT.S_OK;
    }

    public void Dispose()
    {
        _runningObjectTable.Revoke(_registration);
    }
}
