/*
 * Writes the embedded tutorial HTML into a help folder under local app data and opens it with the
 * shell. Extract writes to a uniquely named temporary file, flushes it to disk, then moves it over
 * the target so the file is replaced whole.
 */
using System.Diagnostics;
using System.IO;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;
public static class Tutorial
{
    public static string Extract(string directory)
    {
        ManagedPaths.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "开始使用.html");
        ManagedPaths.RejectLinks(path);
        // Throws if the resource is absent from the assembly.
        using var source = typeof(Tutorial).Assembly.GetManifestResourceStream("RenteVik.Configurator.Tutorial.html") ?? throw new IOException("TUTORIAL_MISSING");
        var temporary = path + ".next-" + Guid.NewGuid().ToString("N");
        // CreateNew throws if the temporary name already exists instead of writing into it.
        using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            source.CopyTo(target); target.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
        return path;
    }
    public static void Open() => Process.Start(new ProcessStartInfo(Extract(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "Configurator", "帮助"))) { UseShellExecute = true });
}
