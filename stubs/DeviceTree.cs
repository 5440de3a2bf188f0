/*
 * Stand-in for Windows' device tree, read anew on every call from the text file that the
 * environment variable PNP_DEVICE_TREE names (unset means no devices). Each line is either
 *   <instance id> <parent instance id> [hid <vid> <pid> | disk <device type> <device number>]
 * or
 *   volume <letter>: <device type> <device number> [autoplay]
 * HTREE\ROOT\0 is the implicit root; blank lines and lines starting with # are skipped. While a
 * window exists, the file is watched, and each volume letter that it gains arrives: a
 * WM_DEVICECHANGE to every window, then, for an autoplay volume, the question to AutoPlay handlers.
 */
using System.Globalization;

namespace Windows.Win32;

internal static class DeviceTree
{
    internal sealed record Node(string Id, string Parent, string? Kind, uint A, uint B)
    {
        public Guid Class => Kind switch { "hid" => PInvoke.GUID_DEVINTERFACE_HID, "disk" => PInvoke.GUID_DEVINTERFACE_DISK, _ => Guid.Empty };
        public string Path => $@"\\?\{Id.Replace('\\', '#').ToLowerInvariant()}#{{{Class}}}";
    }

    internal sealed record Volume(char Letter, uint Type, uint Number, bool AutoPlay);

    internal sealed record Tree(List<Node> Nodes, List<Volume> Volumes);

    // Device instance handles stay the same for an instance id while the process runs: the id at
    // index i has the handle i + 1.
    private static readonly List<string> Ids = [@"HTREE\ROOT\0"];
    private static readonly Lock WatchLock = new();
    private static FileSystemWatcher? _watcher;
    private static HashSet<char> _knownLetters = [];

    internal static string? TreePath => Environment.GetEnvironmentVariable("PNP_DEVICE_TREE");

    internal static string Folder => Path.GetDirectoryName(Path.GetFullPath(TreePath!))!;

    internal static Tree Read()
    {
        var tree = new Tree([], []);
        foreach (var line in TreePath == null ? [] : File.ReadAllLines(TreePath))
        {
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0 || t[0].StartsWith('#')) continue;
            if (t[0] == "volume")
            {
                tree.Volumes.Add(new Volume(char.ToUpperInvariant(t[1][0]), uint.Parse(t[2]), uint.Parse(t[3]), t.Length > 4 && t[4] == "autoplay"));
                continue;
            }

            var style = t.Length > 2 && t[2] == "hid" ? NumberStyles.HexNumber : NumberStyles.Integer;
            tree.Nodes.Add(t.Length > 4
                ? new Node(t[0], t[1], t[2], uint.Parse(t[3], style), uint.Parse(t[4], style))
                : new Node(t[0], t[1], null, 0, 0));
        }

        return tree;
    }

    internal static uint DevInst(string id)
    {
        lock (Ids)
        {
            var index = Ids.FindIndex(known => known.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (index < 0) Ids.Add(id);
            return (uint)(index < 0 ? Ids.Count : index + 1);
        }
    }

    internal static string? IdOf(uint devInst)
    {
        lock (Ids) return devInst >= 1 && devInst <= Ids.Count ? Ids[(int)devInst - 1] : null;
    }

    /// <summary>
    /// Starts watching the tree file when a window exists, and stops when none is left. The volumes
    /// present when watching starts don't arrive.
    /// </summary>
    internal static void Watch(bool anyWindow)
    {
        lock (WatchLock)
        {
            if (anyWindow && _watcher == null && TreePath != null)
            {
                _knownLetters = Letters(Read());
                _watcher = new FileSystemWatcher(Folder, Path.GetFileName(TreePath));
                _watcher.Changed += (_, _) => OnTreeChanged();
                _watcher.Created += (_, _) => OnTreeChanged();
                _watcher.Renamed += (_, _) => OnTreeChanged();
                _watcher.EnableRaisingEvents = true;
            }
            else if (!anyWindow)
            {
                _watcher?.Dispose();
                _watcher = null;
            }
        }
    }

    private static HashSet<char> Letters(Tree tree) => tree.Volumes.Select(v => v.Letter).ToHashSet();

    private static void OnTreeChanged()
    {
        lock (WatchLock)
        {
            Tree tree;
            try
            {
                tree = Read();
            }
            catch (IOException)
            {
                return; // being replaced: the next event reads it
            }

            foreach (var volume in tree.Volumes.Where(v => !_knownLetters.Contains(v.Letter)))
            {
                PInvoke.BroadcastVolumeArrival(volume.Letter);
                if (volume.AutoPlay) PInvoke.AskAutoPlay($@"{volume.Letter}:\");
            }

            _knownLetters = Letters(tree);
        }
    }
}
