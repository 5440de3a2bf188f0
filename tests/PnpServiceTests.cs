/*
 * Runs PnpService against a device tree file in a fresh temporary folder, named through
 * PNP_DEVICE_TREE, and checks which HID instances got the 65-byte Command by reading the files the
 * stub's CreateFile appends to. Each test writes the tree, starts and stops the service through
 * RunService, and polls with WaitFor, because arrivals, the delayed scan and AutoPlay answers
 * happen on other threads. The three tests cover the scan at start, the scan after a volume
 * arrives, and an AutoPlay question that switches a printer at once and is cancelled, while
 * another drive's AutoPlay goes on.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DYMO.PnpService.Tests;

/// <summary>
/// Runs the service on a device tree of the stand-in in stubs/, and reads back what each printer's
/// HID interface received.
/// </summary>
public sealed class PnpServiceTests : IDisposable
{
    /// <summary>
    /// 65 bytes, exactly what a switched printer's file holds after one write; Commands(n) repeats
    /// it for n writes.
    /// </summary>
    private static readonly byte[] Command = [0x00, 0x1B, 0x5A, 0x01, .. new byte[61]];

    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private string TreePath => Path.Combine(_folder.FullName, "tree");

    /// <summary>
    /// The stub reads the tree path from this variable on every call, so it must be set before the
    /// service starts.
    /// </summary>
    public PnpServiceTests() => Environment.SetEnvironmentVariable("PNP_DEVICE_TREE", TreePath);

    public void Dispose() => _folder.Delete(true);

    /// <summary>
    /// A USB composite device n with a HID interface and a disk, numbered n, under one parent.
    /// </summary>
    private static string Printer(int n, string productId, string volume = "") => $"""
        USB\VID_0922&PID_{productId}\P{n} HTREE\ROOT\0
        USB\VID_0922&PID_{productId}&MI_00\P{n} USB\VID_0922&PID_{productId}\P{n}
        HID\VID_0922&PID_{productId}&MI_00\P{n} USB\VID_0922&PID_{productId}&MI_00\P{n} hid 0922 {productId}
        USB\VID_0922&PID_{productId}&MI_01\P{n} USB\VID_0922&PID_{productId}\P{n}
        USBSTOR\DISK\P{n} USB\VID_0922&PID_{productId}&MI_01\P{n} disk 7 {n}
        {(volume == "" ? "" : $"volume {volume}")}

        """;

    private byte[] Received(int n, string productId) => Received($@"HID\VID_0922&PID_{productId}&MI_00\P{n}");

    private byte[] Received(string instanceId)
    {
        // The stub's CreateFile appends a node's writes to a file beside the tree, named after the
        // instance id with each backslash turned into #; no file means nothing was written.
        var file = Path.Combine(_folder.FullName, instanceId.Replace('\\', '#'));
        return File.Exists(file) ? File.ReadAllBytes(file) : [];
    }

    private static byte[] Commands(int count) => Enumerable.Repeat(Command, count).SelectMany(c => c).ToArray();

    private static async Task<bool> WaitFor(Func<bool> condition, double seconds)
    {
        // Polls every 50 ms and gives false only when the deadline passes with the condition still
        // false.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    private static async Task RunService(Func<Task> whileRunning)
    {
        var service = new PnpService(NullLogger<PnpService>.Instance);
        await service.StartAsync(CancellationToken.None);
        try
        {
            await whileRunning();
        }
        finally
        {
            // Stopping in finally means a failed assertion still stops the service before the
            // folder is deleted.
            await service.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task AtStartOnlyPrintersWithAMountedDriveAreSwitched()
    {
        // Printers 1 and 2 have mounted drives; 3 has a disk but no volume; 4 has a volume but
        // another product id; the mouse and the root disk are no printers; only 1 and 2 expect the
        // command.
        File.WriteAllText(TreePath, Printer(1, "1001", "E: 7 1") + Printer(2, "1007", "G: 7 2") + Printer(3, "1003")
            + Printer(4, "2000", "H: 7 4") + """
            USB\VID_046D&PID_C077\M HTREE\ROOT\0
            HID\VID_046D&PID_C077\M USB\VID_046D&PID_C077\M hid 046d c077
            ROOT\DISK\0000 HTREE\ROOT\0 disk 7 9
            volume I: 7 9
            """);

        await RunService(() => WaitFor(() => Received(1, "1001").Length > 0 && Received(2, "1007").Length > 0, 10));

        Assert.Equal(Command, Received(1, "1001"));
        Assert.Equal(Command, Received(2, "1007"));
        Assert.Empty(Received(3, "1003"));
        Assert.Empty(Received(4, "2000"));
        Assert.Empty(Received(@"HID\VID_046D&PID_C077\M"));
    }

    [Fact]
    public async Task APrinterThatArrivesIsSwitchedByTheScanFiveSecondsLater()
    {
        File.WriteAllText(TreePath, Printer(1, "1001", "E: 7 1"));

        await RunService(async () =>
        {
            Assert.True(await WaitFor(() => Received(1, "1001").Length > 0, 10));
            var arrived = DateTime.UtcNow;
            // The watcher sees the new letter F: and posts a volume arrival to every window, the
            // service's included.
            File.AppendAllText(TreePath, Printer(2, "1003", "F: 7 2"));

            // Nothing within 4 s, then the write within the next 4 s, checked to land 4.5 to 7 s
            // after the arrival; printer 1 is written a second time by the same scan.
            Assert.False(await WaitFor(() => Received(2, "1003").Length > 0, 4));
            Assert.True(await WaitFor(() => Received(2, "1003").Length > 0, 4));
            Assert.InRange((DateTime.UtcNow - arrived).TotalSeconds, 4.5, 7);
            Assert.True(await WaitFor(() => Received(1, "1001").Length == 2 * Command.Length, 2));
        });

        Assert.Equal(Command, Received(2, "1003"));
        Assert.Equal(Commands(2), Received(1, "1001"));
    }

    [Fact]
    public async Task AutoPlayForAPrintersDriveSwitchesItAtOnceAndIsCancelled()
    {
        File.WriteAllText(TreePath, Printer(1, "1001", "E: 7 1"));
        var output = new StringWriter();
        var console = TextWriter.Synchronized(output);
        var standardOutput = Console.Out;
        Console.SetOut(console);
        string Printed() { lock (console) return output.ToString(); }

        try
        {
            await RunService(async () =>
            {
                Assert.True(await WaitFor(() => Received(1, "1001").Length > 0, 10));
                var replacement = TreePath + ".new";
                // The whole file is replaced in one move, so the watcher never reads it half
                // written; F: is marked autoplay, so the stub asks the AutoPlay handlers after
                // posting the arrival.
                File.WriteAllText(replacement, File.ReadAllText(TreePath) + Printer(2, "1003", "F: 7 2 autoplay"));
                File.Move(replacement, TreePath, true);

                // The stub prints each handler's answer to Console, which now writes into the
                // synchronized writer.
                Assert.True(await WaitFor(() => Printed().Contains(@"AutoPlay F:\ cancelled"), 2));
                Assert.Equal(Command, Received(2, "1003"));

                // The timer that the arrival started was stopped, so no scan follows.
                await Task.Delay(6000);
                Assert.Equal(Command, Received(1, "1001"));
                Assert.Equal(Command, Received(2, "1003"));

                // A stick's drive is not a printer's: AutoPlay goes on and nothing is written.
                File.AppendAllText(TreePath, "USBSTOR\\DISK\\S HTREE\\ROOT\\0 disk 7 5\nvolume H: 7 5 autoplay\n");
                Assert.True(await WaitFor(() => Printed().Contains(@"AutoPlay H:\ allowed"), 2));
                Assert.Equal(Command, Received(1, "1001"));
                Assert.Equal(Command, Received(2, "1003"));
            });
        }
        finally
        {
            // Restores the console even when an assertion fails, so later output doesn't go into
            // this writer.
            Console.SetOut(standardOutput);
        }
    }
}
