/*
 * Runs printer handling as a hosted service on one thread with a Win32 message loop. A full scan
 * switches every paired printer, first at start and then five seconds after a volume arrival.
 * Scans are queued so they never overlap. An AutoPlay request for a printer's drive switches that
 * printer at once, stops the pending timer and cancels the request. The timer, the linked
 * cancellation source and the scan task are shared by the message thread, timer callbacks and scan
 * tasks.
 */
using DYMO.PnpService.AutoPlay;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.UI.WindowsAndMessaging;
using Timer = System.Timers.Timer;

namespace DYMO.PnpService;

public sealed class PnpService : BackgroundService
{
    /// <summary>
    /// Tail of the queued scan chain, and each new scan is added after it.
    /// </summary>
    private Task? _turnOnAllTask;

    private readonly ILogger<PnpService> _logger;
    private Timer? _timer;
    /// <summary>
    /// Set before the first scan, and TimerTick does nothing while it is null.
    /// </summary>
    private CancellationTokenSource? _stoppingCts;

    public PnpService(ILogger<PnpService> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Runs the blocking message loop away from the host's startup thread, and swallows
            // cancellation so a stop is not reported as a failure.
            await Task.Run(() => Execute(stoppingToken), stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Execute(CancellationToken stoppingToken)
    {
        try
        {
            _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

            ScheduleTurnAllPrinterInterfacesTask(_stoppingCts.Token);

            // Both event sources are set up on the thread that runs the loop below, and the
            // finally blocks tear them down in reverse order.
            using var qap = new QueryAutoPlay(_logger);
            qap.AutoPlayRequest += QueryAutoPlay_AutoPlayRequest;
            try
            {
                var notificationWindow = new NotificationWindow(_logger);
                notificationWindow.Init();

                notificationWindow.VolumeDeviceArrival += NotificationWindowOnVolumeDeviceArrival;
                try
                {
                    // A new System.Timers.Timer starts disabled. Only a volume arrival enables it,
                    // and TimerTick disables it again, so each arrival leads to one scan about
                    // five seconds later.
                    _timer = new Timer { Interval = TimeSpan.FromSeconds(5).TotalMilliseconds };
                    _timer.Elapsed += TimerTick;
                    try
                    {
                        // GetMessage blocks, so the stopping token is checked only when a message
                        // arrives, and a failure in one message is logged without ending the loop.
                        // Stopping posts WM_QUIT to this thread, so a stop ends the wait.
                        var loopThreadId = PInvoke.GetCurrentThreadId();
                        using var quitOnStop = stoppingToken.Register(() => PInvoke.PostThreadMessage(loopThreadId, WindowsMessages.WM_QUIT, default, default));
                        while (PInvoke.GetMessage(out var m, HWND.Null, 0, 0) && !stoppingToken.IsCancellationRequested)
                        {
                            try
                            {
                                if (m.message == WindowsMessages.WM_QUIT) break;
                                PInvoke.TranslateMessage(m);
                                PInvoke.DispatchMessage(m);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "{Message}", e.Message);
                            }
                        }
                    }
                    finally
                    {
                        _timer.Elapsed -= TimerTick;
                        _timer.Dispose();
                    }
                }
                finally
                {
                    notificationWindow.VolumeDeviceArrival -= NotificationWindowOnVolumeDeviceArrival;
                    notificationWindow.Destroy();
                }
            }
            finally
            {
                qap.AutoPlayRequest -= QueryAutoPlay_AutoPlayRequest;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogError(e, "{Message}", e.Message);

            // Any other failure ends the process with exit code 1.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Paths that aren't on a printer's drive leave the request untouched. For a printer, the timer
    /// is stopped because the device is switched right here.
    /// </summary>
    private void QueryAutoPlay_AutoPlayRequest(object? sender, AutoPlayEventArgs e)
    {
        var compatibleDevice = GetCompatibleDevice(e.Path);
        if (compatibleDevice == null) return;

        _logger.LogDebug("QueryAutoPlay: AllowAutoPlay(): found device {HidPath}; don't allow AutoPlay", compatibleDevice.HidPath);

        if (_timer != null) _timer.Enabled = false;

        TurnPrinterInterfaceOn(compatibleDevice);

        e.Cancel = true;
    }

    /// <summary>
    /// Errors are logged and swallowed, so one device can't stop a scan of the others.
    /// </summary>
    private void TurnPrinterInterfaceOn(PnpDeviceInfo pnpDeviceInfo)
    {
        try
        {
            _logger.LogInformation("turning printer interface for hid {HidPath}, with disk {MsdDrive}", pnpDeviceInfo.HidPath, pnpDeviceInfo.MsdDrive);
            TurnPrinterInterfaceOn(pnpDeviceInfo.HidPath!);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Message}", e.Message);
        }
    }

    private void TurnPrinterInterfaceOn(string deviceFileName)
    {
        if (deviceFileName == null)
            return;

        // Byte 0 stays zero ahead of the three command bytes, and the rest of the buffer stays
        // zero-filled.
        var dataBuffer = new byte[65];

        dataBuffer[0] = 0x00;
        dataBuffer[1] = 0x1B;//ESC
        dataBuffer[2] = 0x5A;//Z
        dataBuffer[3] = 0x01;//USB

        try
        {
            // If the open fails, the FileStream constructor throws on the invalid handle and the
            // catch below logs it.
            using var safeFileHandle = PInvoke.CreateFile(
                deviceFileName,
                (uint)FILE_ACCESS_FLAGS.GENERIC_WRITE,
                FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
                null,
                FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
                null);

            using (var fs = new FileStream(safeFileHandle, System.IO.FileAccess.Write))
            {
                fs.Write(dataBuffer, 0, dataBuffer.Length);
            }

            safeFileHandle.Close();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unable to send command to hid {deviceFileName}", deviceFileName);
        }
    }

    private void NotificationWindowOnVolumeDeviceArrival(object? sender, EventArgs e)
    {
        _logger.LogDebug("PnpService: new volume device arrival, schedule refresh.");
        if (_timer != null) _timer.Enabled = true;
    }

    /// <summary>
    /// Runs on a thread-pool thread. It disables the timer first so the timer fires once per
    /// arrival.
    /// </summary>
    private void TimerTick(object? sender, EventArgs e)
    {
        _logger.LogDebug("PnpService: TimerTick(): start");

        if (_stoppingCts == null) return;

        if (_timer != null) _timer.Enabled = false;

        // run all printer interfaces
        ScheduleTurnAllPrinterInterfacesTask(_stoppingCts.Token);
    }

    /// <summary>
    /// Starts a scan at once when none is running. Otherwise ContinueWith chains it after the
    /// current one, whatever that one's outcome, so scans never overlap.
    /// </summary>
    private void ScheduleTurnAllPrinterInterfacesTask(CancellationToken cancellationToken)
    {
        if (_turnOnAllTask == null || _turnOnAllTask.IsCompleted)
        {
            _turnOnAllTask = Task.Run(() => TurnAllPrinterInterfaces(cancellationToken), cancellationToken);
        }
        else
        {
            _turnOnAllTask = _turnOnAllTask.ContinueWith(_ => TurnAllPrinterInterfaces(cancellationToken), cancellationToken);
        }
    }

    /// <summary>
    /// Checks cancellation between devices. An exception from the enumeration ends this pass with a
    /// log entry.
    /// </summary>
    private void TurnAllPrinterInterfaces(CancellationToken cancellationToken)
    {
        _logger.LogDebug("PnpService: TurnAllPrinterInterfaces(): start");

        try
        {
            var pnpDeviceEnumerator = new PnpDeviceEnumerator(_logger);

            foreach (var pnpDeviceInfo in pnpDeviceEnumerator.GetAllFullyEnumeratedHidMsdDevices())
            {
                cancellationToken.ThrowIfCancellationRequested();
                TurnPrinterInterfaceOn(pnpDeviceInfo);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Turning printer interface canceled");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Message}", e.Message);
        }
    }

    /// <summary>
    /// Matching is a case-insensitive prefix test, so the path "e:\" matches the drive "E:".
    /// Returns null when nothing matches or when the enumeration throws.
    /// </summary>
    private PnpDeviceInfo? GetCompatibleDevice(string path)
    {
        try
        {
            _logger.LogDebug("PnpService: GetCompatibleDevice(): Try to find compatible device with path: {path}", path);

            var pnpDeviceEnumerator = new PnpDeviceEnumerator(_logger);

            var compatibleDevice = pnpDeviceEnumerator
                .GetAllFullyEnumeratedHidMsdDevices()
                .FirstOrDefault(pnpDeviceInfo => pnpDeviceInfo.MsdDrive != null &&
                                                 path.StartsWith(pnpDeviceInfo.MsdDrive, StringComparison.InvariantCultureIgnoreCase));

            if (compatibleDevice == null)
                _logger.LogDebug("PnpService: GetCompatibleDevice(): Compatible device for path \"{path}\" not found", path);
            else
                _logger.LogDebug("PnpService: GetCompatibleDevice(): Compatible device for path \"{path}\" found {HidPath}", path, compatibleDevice.HidPath);

            return compatibleDevice;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Message}", e.Message);
            return null;
        }
    }
}
