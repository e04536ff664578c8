/*
 * Supports a self-update flow. It fetches a size-capped release feed over HTTPS and hands it to
 * UpdateTrust.Verify, streams a release package into a new file under size and time limits, then
 * reopens that file to check its length and SHA-256. UpdateConfigurationCheckpoint saves the
 * configurator state.json and the Codex config.toml as a JSON checkpoint through
 * UpdateFiles.Write, and later restores them only after Validate confirms the same roots.
 * UpdateFiles keeps every derived path inside its root through Child, writes by
 * temp-file-then-move, and checks the registered installation through the registry, the marker INI
 * and the layout manifest.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator.Updates;

/// <summary>One captured file: Existed separates a missing file from an empty one.</summary>
public sealed record ConfigurationFile(bool Existed, byte[] Content);

/// <summary>Saved copy of the configurator state and the Codex configuration, used to restore them after an update.</summary>
public sealed record ConfigurationCheckpoint(string ConfiguratorRoot, string CodexHome, ConfigurationFile State, ConfigurationFile Config);

/// <summary>Captures, validates, and restores only configurator-owned files underneath this product root and this CODEX_HOME.</summary>
public static class UpdateConfigurationCheckpoint
{
    public static string ProductRoot => Path.GetDirectoryName(UpdateFiles.Root)!;

    /// <summary>
    /// The CODEX_HOME variable wins when set; only when it is unset does the .codex folder under
    /// the user profile apply.
    /// </summary>
    public static string CodexHome =>
        Environment.GetEnvironmentVariable("CODEX_HOME") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

    /// <summary>
    /// A missing file is recorded as Existed false with no bytes, so RestoreFile later deletes it
    /// instead of writing an empty file.
    /// </summary>
    private static ConfigurationFile CaptureFile(string path)
    {
        ManagedPaths.RejectLinks(path);
        if (!File.Exists(path)) return new(false, Array.Empty<byte>());
        // 16 * 1024 * 1024 = 16,777,216 bytes, the same per-file cap Validate applies when reading
        // the checkpoint back.
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new IOException("UPDATE_CONFIGURATION_LIMIT");
        return new(true, File.ReadAllBytes(path));
    }

    /// <summary>
    /// Full paths are stored so Validate can later compare them with the roots given at restore
    /// time; Child throws if either target falls outside its root.
    /// </summary>
    public static void Capture(string file, string root, string home) =>
        UpdateFiles.Write(file, new ConfigurationCheckpoint(
            Path.GetFullPath(root),
            Path.GetFullPath(home),
            CaptureFile(UpdateFiles.Child(root, "state.json")),
            CaptureFile(UpdateFiles.Child(home, "config.toml"))));

    public static ConfigurationCheckpoint Validate(string file, string root, string home)
    {
        // byte[] serializes as base64, so each 16 MiB file grows to about 21.3 MiB; two of them,
        // about 42.7 MiB, fit under this 48 MiB read limit.
        var value = UpdateFiles.Read<ConfigurationCheckpoint>(file, 48 * 1024 * 1024);
        // Roots compare case-insensitively; a null State or Config from damaged JSON, or oversized
        // content, fails the same way as a changed root.
        if (!Path.GetFullPath(root).Equals(value.ConfiguratorRoot, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFullPath(home).Equals(value.CodexHome, StringComparison.OrdinalIgnoreCase) ||
            value.State?.Content is null || value.Config?.Content is null ||
            value.State.Content.Length > 16 * 1024 * 1024 || value.Config.Content.Length > 16 * 1024 * 1024)
            throw new IOException("UPDATE_CONFIGURATION_SCOPE_CHANGED");

        // Results are discarded; these calls only rerun the path checks so Validate throws before
        // Restore touches either file.
        UpdateFiles.Child(root, "state.json");
        UpdateFiles.Child(home, "config.toml");
        return value;
    }

    public static void Restore(string file, string root, string home)
    {
        var value = Validate(file, root, home);
        RestoreFile(UpdateFiles.Child(home, "config.toml"), value.Config);
        RestoreFile(UpdateFiles.Child(root, "state.json"), value.State);
    }

    private static void RestoreFile(string path, ConfigurationFile value)
    {
        ManagedPaths.RejectLinks(path);
        // The file did not exist at capture time, so any current copy is removed to return to that
        // state.
        if (!value.Existed)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary name sits beside the target so the move stays on one volume; CreateNew
        // fails rather than reuse an existing file.
        var temporary = path + ".rollback-" + Guid.NewGuid().ToString("N");
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(value.Content);
            // Flush(true) pushes the bytes to disk before the rename, so the target is only ever
            // replaced by complete content.
            output.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}

/// <summary>Transfer state shown by the UI.</summary>
public sealed record UpdateTransfer(long Bytes, long Total, double BytesPerSecond);

/// <summary>HTTPS streaming transport; never executes code and never follows redirects.</summary>
public sealed class UpdateDownload(HttpClient http)
{
    /// <summary>
    /// Redirects are off so every hop must pass RequireDownloadUri, and decompression is off so
    /// received bytes match the declared package size; the infinite timeout leaves limits to the
    /// callers' tokens.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None
    })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    private async Task<HttpResponseMessage> Open(Uri uri, CancellationToken token)
    {
        // The URI is checked before any request is sent; the caller owns and disposes the returned
        // response.
        UpdateTrust.RequireDownloadUri(uri);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        request.Headers.UserAgent.ParseAdd("RenteVik-Configurator/" + UpdateTrust.CurrentVersion);
        // ResponseHeadersRead returns once headers arrive, so bodies are streamed and counted
        // rather than buffered by HttpClient.
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException("UPDATE_HTTP_FAILED");
        }
        return response;
    }

    /// <summary>Downloads and verifies the authenticated release feed.</summary>
    public async Task<SignedUpdate> Check(string publicKey, CancellationToken token)
    {
        // A single 15 second budget covers the connection and the whole body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await Open(UpdateTrust.Feed, timeout.Token);
        // A declared length over the cap fails at once; a missing header is still bounded by the
        // loop below.
        if (response.Content.Headers.ContentLength is > UpdateTrust.MaximumManifestBytes)
            throw new InvalidDataException("UPDATE_MANIFEST_INVALID");

        using var buffer = new MemoryStream();
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        var chunk = new byte[8192];
        while (await input.ReadAsync(chunk, timeout.Token) is > 0 and var read)
        {
            // Checked before writing, so the buffer never holds more than MaximumManifestBytes.
            if (buffer.Length + read > UpdateTrust.MaximumManifestBytes) throw new InvalidDataException("UPDATE_MANIFEST_INVALID");
            buffer.Write(chunk, 0, read);
        }
        return UpdateTrust.Verify(buffer.ToArray(), publicKey);
    }

    /// <summary>Streams one release package into a new file; progress reports are at least 200 ms apart, plus one at completion.</summary>
    public async Task Download(UpdateRelease release, string file, IProgress<UpdateTransfer> progress, CancellationToken token)
    {
        ManagedPaths.RejectLinks(file);
        // overall caps the transfer at 2 hours; idle is linked to it and is rearmed before every
        // read, so a 45 second stall or the overall limit cancels the read.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(token);
        overall.CancelAfter(TimeSpan.FromHours(2));
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
        idle.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await Open(new(release.Url), idle.Token);
        // A declared length that differs fails early; with no header the count is enforced in the
        // loop.
        if (response.Content.Headers.ContentLength is { } declared && declared != release.Bytes)
            throw new IOException("UPDATE_PACKAGE_SIZE_MISMATCH");

        await using var input = await response.Content.ReadAsStreamAsync(idle.Token);
        // CreateNew throws if the target already exists, so an earlier file is never appended to
        // or overwritten.
        await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
        var buffer = new byte[131072];
        var timer = Stopwatch.StartNew();
        long total = 0;
        var reported = TimeSpan.Zero;
        while (true)
        {
            idle.CancelAfter(TimeSpan.FromSeconds(45));
            var read = await input.ReadAsync(buffer, idle.Token);
            if (read == 0) break;
            total += read;
            // Stops as soon as the stream runs past the expected size instead of writing the
            // excess.
            if (total > release.Bytes) throw new IOException("UPDATE_PACKAGE_SIZE_MISMATCH");
            await output.WriteAsync(buffer.AsMemory(0, read), overall.Token);
            // The rate divides by at least 0.1 s: 5 MB received after 0.05 s reports 50 MB/s, not
            // 100 MB/s.
            if (timer.Elapsed - reported > TimeSpan.FromMilliseconds(200) || total == release.Bytes)
            {
                progress.Report(new(total, release.Bytes, total / Math.Max(.1, timer.Elapsed.TotalSeconds)));
                reported = timer.Elapsed;
            }
        }
        // A stream that ends early fails here.
        if (total != release.Bytes) throw new IOException("UPDATE_PACKAGE_SIZE_MISMATCH");
        await output.FlushAsync(overall.Token);
        // FlushAsync empties the stream buffer; Flush(true) then forces the data to disk.
        output.Flush(true);
    }
}

/// <summary>File and directory gates for an active installation and one cancellable download task.</summary>
public static class UpdateFiles
{
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenteVik.Codex.Configurator";

    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "Configurator", "updates");

    public static string Child(string root, string relative)
    {
        // Rejects empty, rooted and colon-bearing names, and any empty, ".", "..", dot-ended or
        // space-ended segment, since Windows trims trailing dots and spaces and "a." would resolve
        // to "a".
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.IndexOfAny(new[] { ':', '"', '*', '?', '\r', '\n' }) >= 0 ||
            relative.Split('/', '\\').Any(part => part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ')))
            throw new IOException("UPDATE_PATH_INVALID");

        var path = Path.GetFullPath(Path.Combine(root, relative));
        // Trimming then adding one separator makes "C:\A" match "C:\A\b" but not "C:\AB\b", and
        // rejects the root itself.
        var rootPath = Path.GetFullPath(root).TrimEnd('\\', '/');
        if (!path.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("UPDATE_PATH_INVALID");
        ManagedPaths.RejectLinks(path);
        return path;
    }

    /// <summary>
    /// Writes beside the target with a unique name, flushes to disk and moves over the old file, so
    /// readers see the old or the new JSON, never a partial one.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        ManagedPaths.RejectLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".next-" + Guid.NewGuid().ToString("N");
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, value, UpdateTrust.Json);
            output.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    public static T Read<T>(string path, int maximum = 1024 * 1024)
    {
        ManagedPaths.RejectLinks(path);
        // A missing file, one over the limit (1 MiB by default), or JSON that deserializes to null
        // all raise UPDATE_STATE_INVALID.
        if (!File.Exists(path) || new FileInfo(path).Length > maximum) throw new IOException("UPDATE_STATE_INVALID");
        return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), UpdateTrust.Json) ?? throw new IOException("UPDATE_STATE_INVALID");
    }

    public static string NewTask()
    {
        ManagedPaths.RejectLinks(Root);
        Directory.CreateDirectory(Root);
        // Restrict runs on every call, not only when the folder is first created.
        ManagedPaths.Restrict(Root);
        // Guid "N" yields 32 lowercase hex digits, the form RequireTask accepts.
        var result = Child(Root, "task-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(result);
        return result;
    }

    public static void RequireTask(string task)
    {
        // The task must sit directly under Root and have NewTask's name shape; uppercase hex or
        // nested folders fail.
        if (!Path.GetFullPath(task).Equals(Child(Root, Path.GetFileName(task)), StringComparison.OrdinalIgnoreCase) ||
            !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(task), "^task-[a-f0-9]{32}$"))
            throw new IOException("UPDATE_STATE_INVALID");
    }

    public static string RegisteredInstallation(bool validateFiles = true)
    {
        using var hkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
        using var key = hkcu.OpenSubKey(RegistryPath);
        var location = key?.GetValue("InstallLocation") as string;
        // A missing or relative InstallLocation counts as unregistered.
        if (location is null || !Path.IsPathFullyQualified(location)) throw new IOException("UPDATE_INSTALLATION_NOT_REGISTERED");
        ValidateMarker(location);
        // With validateFiles false only the marker is checked, not the layout manifest.
        if (validateFiles) ValidateInstallation(location);
        return Path.GetFullPath(location);
    }

    public static void ValidateMarker(string root)
    {
        // A drive root such as C:\ is refused as an installation folder.
        if (!Path.IsPathFullyQualified(root) || Path.GetFullPath(root).TrimEnd('\\', '/') == Path.GetPathRoot(root)!.TrimEnd('\\', '/'))
            throw new IOException("UPDATE_INSTALLATION_INVALID");
        var marker = Child(root, "安装信息.ini");
        if (!File.Exists(marker) || new FileInfo(marker).Length > 16 * 1024) throw new IOException("UPDATE_INSTALLATION_INVALID");
        var product = ReadInstallValue(marker, "Product");
        var location = ReadInstallValue(marker, "Location");
        // The marker's Location must name this same folder, so a marker copied to another folder
        // fails.
        if (product != UpdateTrust.Product || !Path.IsPathFullyQualified(location) ||
            !Path.GetFullPath(location).TrimEnd('\\', '/').Equals(Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("UPDATE_INSTALLATION_INVALID");
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string? defaultValue, System.Text.StringBuilder value, uint size, string fileName);

    private static string ReadInstallValue(string marker, string key)
    {
        // Without the Windows profile API the [Install] section is read line by line, the way that
        // API reads it.
        if (!OperatingSystem.IsWindows())
        {
            var section = false;
            // Each section header resets the flag; the first matching key inside [Install] wins,
            // and an absent key gives an empty string.
            foreach (var line in File.ReadLines(marker).Select(static line => line.Trim()))
                if (line.StartsWith('[')) section = line.Equals("[Install]", StringComparison.OrdinalIgnoreCase);
                else if (section && line.Split('=', 2) is [var name, var value] && name.Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return value.Trim();
            return "";
        }
        var buffer = new System.Text.StringBuilder(16384);
        // With a null default the API returns an empty string for a missing key, which then fails
        // the product check.
        _ = GetPrivateProfileString("Install", key, null, buffer, (uint)buffer.Capacity, marker);
        return buffer.ToString();
    }

    /// <summary>Requires a valid marker and a valid product layout manifest; returns the installed version.</summary>
    public static string ValidateInstallation(string root)
    {
        ValidateMarker(root);
        var program = Child(root, "程序文件");
        return ManifestVersion(program);
    }

    public static string ManifestVersion(string program)
    {
        var manifest = Child(program, "product-layout.json");
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1024 * 1024) throw new IOException("UPDATE_INSTALLATION_INVALID");
        using var document = JsonDocument.Parse(File.ReadAllBytes(manifest));
        // A missing kind or userVersion property makes GetProperty throw rather than pass.
        if (document.RootElement.GetProperty("kind").GetString() != "configurator-user")
            throw new IOException("UPDATE_INSTALLATION_INVALID");
        var version = document.RootElement.GetProperty("userVersion").GetString()!;
        // ParseVersion only validates; the string is returned as written in the manifest.
        UpdateTrust.ParseVersion(version);
        return version;
    }

    /// <summary>
    /// Child splits on both separators, so the forward slash here is accepted.
    /// </summary>
    public static string Executable(string installation) => Child(installation, @"程序文件/RenteVik.Configurator.exe");

    public static void RequireSpace(string path, long bytes)
    {
        // Compares free space on the volume holding path with the requested byte count.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace < bytes)
            throw new IOException("UPDATE_DISK_SPACE");
    }

    public static async Task<FileStream> VerifyPackage(string path, UpdateRelease release)
    {
        ManagedPaths.RejectLinks(path);
        // FileShare.Read lets other readers open the package but blocks writers while it is
        // hashed.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        try
        {
            if (file.Length != release.Bytes) throw new IOException("UPDATE_PACKAGE_SIZE_MISMATCH");
            var actual = await System.Security.Cryptography.SHA256.HashDataAsync(file);
            // FromHexString throws on malformed hex; that path also goes through the catch below.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(release.Sha256)))
                throw new IOException("UPDATE_PACKAGE_INTEGRITY_FAILED");
            // Rewinds after hashing so the caller reads the verified stream from the start and
            // takes ownership of it.
            file.Position = 0;
            return file;
        }
        catch
        {
            // On any failure the stream is disposed before rethrowing, so no handle leaks to the
            // caller.
            await file.DisposeAsync();
            throw;
        }
    }
}
