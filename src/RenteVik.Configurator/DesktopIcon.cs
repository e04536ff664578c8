/*
 * Copies an embedded icon resource into an absolute directory and notifies the Windows shell about
 * a given path. Extract checks both the directory and the target file with
 * ManagedPaths.RejectLinks. It returns early when an identical file already exists. Otherwise it
 * writes a uniquely named temp file, flushes it to disk, moves it over the target, and deletes the
 * temp if any step fails.
 */
using System.IO;
using System.Runtime.InteropServices;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;

public static class DesktopIcon
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string? item, nint other);

    public static string Extract(string directory)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new IOException("ABSOLUTE_ICON_DIRECTORY_REQUIRED");
        ManagedPaths.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "ChatGPT.ico");
        ManagedPaths.RejectLinks(path);
        using var sourceStream = typeof(DesktopIcon).Assembly.GetManifestResourceStream("RenteVik.Configurator.ChatGPT.ico")
            ?? throw new IOException("DESKTOP_ICON_MISSING");
        using var copy = new MemoryStream();
        sourceStream.CopyTo(copy);
        var payload = copy.ToArray();
        // Lengths are compared first, so a file of a different size is replaced without being
        // read.
        if (File.Exists(path) && new FileInfo(path).Length == payload.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(payload)) return path;
        var temp = path + ".next-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(payload); output.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return path;
    }

    public static void RefreshShortcut(string path) => SHChangeNotify(0x2000, 5, path, 0);
}
