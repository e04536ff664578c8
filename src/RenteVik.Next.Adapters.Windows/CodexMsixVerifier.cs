/*
 * Checks that a downloaded Codex MSIX is the x64 package from the official publisher before it is
 * used. VerifyOfficial runs the checks in a fixed order: host OS and build, file size, manifest
 * identity via ReadIdentity, Windows trust via VerifyWithWindows, and finally the signer
 * certificate's subject and issuer. It returns the identity read from the manifest only if every
 * step passes. RequiresAdministrator separately scans the manifest for service declarations.
 * VerifyWithWindows owns and frees all unmanaged memory passed to WinVerifyTrust.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed record CodexPackageIdentity(string Name, Version Version, string Architecture, string Publisher);

public static class CodexMsixVerifier
{
    /// <summary>
    /// These bounds are in bytes: 500 MiB is 524,288,000 and 3 GiB is 3,221,225,472. A file outside
    /// them is rejected as incomplete before it is opened.
    /// </summary>
    public const long MinimumPackageBytes = 500L * 1024L * 1024L;
    public const long MaximumPackageBytes = 3L * 1024L * 1024L * 1024L;
    public const string PackageName = "OpenAI.Codex";
    /// <summary>
    /// The manifest Publisher must equal this exactly (ordinal, case-sensitive), while the
    /// certificate Subject is compared ignoring case.
    /// </summary>
    public const string OfficialPublisher = "CN=50BDFD77-8903-4850-9FFE-6E8522F64D5B";
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

    public static CodexPackageIdentity VerifyOfficial(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Codex MSIX 只能在 Windows 上验证。");
        if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Codex 桌面端只支持 Windows x64。");
        // For example, build 10.0.19045 passes this check and 10.0.18363 throws.
        if (Environment.OSVersion.Version < new Version(10, 0, 19041, 0))
            throw new InvalidOperationException("此版本 Codex 要求 Windows 10 19041 或更高版本，请先更新 Windows。");
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < MinimumPackageBytes || info.Length > MaximumPackageBytes)
            throw new InvalidDataException("Codex 安装包大小异常，可能没有完整下载。");
        // The manifest is read before the trust call, so a file that is not a readable MSIX fails
        // with a format error rather than a trust result.
        var identity = ReadIdentity(path);
        var result = VerifyWithWindows(path);
        // Any nonzero result fails. 0x800B0107, which the code tags TRUST_E_SUBJECT_FORM_UNKNOWN,
        // is reported as an unsupported format rather than an invalid signature, and the raw value
        // is kept as eight hex digits.
        if (result != 0)
            throw new OperationFailure(new FailureDetails(result == unchecked((int)0x800B0107)
                ? "MSIX_SIGNATURE_FORMAT_UNSUPPORTED" : "MSIX_SIGNATURE_INVALID", "PackageVerifier", "ValidateSignature", "WinVerifyTrust",
                "0x" + ((uint)result).ToString("X8"), UpstreamFailureClassifier: result == unchecked((int)0x800B0107) ? "TRUST_E_SUBJECT_FORM_UNKNOWN" : null));
        // Passing trust is not enough on its own: the signer must also have the official publisher
        // as Subject and an issuer that names Microsoft Marketplace.
        using var certificate = X509Certificate.CreateFromSignedFile(path);
        using var certificate2 = new X509Certificate2(certificate);
        if (!string.Equals(certificate2.Subject, OfficialPublisher, StringComparison.OrdinalIgnoreCase)
            || certificate2.Issuer.IndexOf("Microsoft Marketplace", StringComparison.OrdinalIgnoreCase) < 0)
            throw new InvalidDataException("MSIX_CERTIFICATE_PUBLISHER_MISMATCH");
        return identity;
    }

    public static CodexPackageIdentity ReadIdentity(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            var manifest = archive.GetEntry("AppxManifest.xml");
            if (manifest is null || archive.GetEntry("AppxBlockMap.xml") is null || archive.GetEntry("AppxSignature.p7x") is null)
                throw new InvalidDataException("MSIX 签名或清单文件缺失。");
            using var stream = manifest.Open();
            var document = XDocument.Load(stream);
            // Identity is matched by local name among the root's direct children, so the manifest
            // namespace is ignored. Missing attributes become empty strings and then fail the
            // exact comparisons below.
            var identity = document.Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "Identity")
                ?? throw new InvalidDataException("MSIX Identity 缺失。");
            var name = identity.Attribute("Name")?.Value ?? "";
            var architecture = identity.Attribute("ProcessorArchitecture")?.Value ?? "";
            var publisher = identity.Attribute("Publisher")?.Value ?? "";
            if (!string.Equals(name, PackageName, StringComparison.Ordinal))
                throw new InvalidDataException("MSIX 包名不是 OpenAI.Codex。");
            if (!string.Equals(architecture, "x64", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("MSIX 架构不是 x64。");
            if (!string.Equals(publisher, OfficialPublisher, StringComparison.Ordinal))
                throw new InvalidDataException("MSIX 发布者不是预期的 OpenAI Microsoft Store 身份。");
            if (!Version.TryParse(identity.Attribute("Version")?.Value, out var version)) throw new InvalidDataException("MSIX 版本号无效。");
            return new CodexPackageIdentity(name, version, architecture, publisher);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Xml.XmlException)
        {
            throw new InvalidDataException("Codex 安装包格式异常：" + error.Message, error);
        }
    }

    /// <summary>
    /// Returns true when any element is an Extension with Category windows.service, or a Capability
    /// named packagedServices or localSystemServices. Because &amp;&amp; binds tighter than ||,
    /// each pair is tested on the same element. Read errors are not wrapped here.
    /// </summary>
    public static bool RequiresAdministrator(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        using var stream = (archive.GetEntry("AppxManifest.xml") ?? throw new InvalidDataException("MSIX 清单缺失。")).Open();
        return XDocument.Load(stream).Descendants().Any(node =>
            node.Name.LocalName == "Extension" && node.Attribute("Category")?.Value == "windows.service" ||
            node.Name.LocalName == "Capability" &&
                node.Attribute("Name")?.Value is "packagedServices" or "localSystemServices");
    }

    private static int VerifyWithWindows(string path)
    {
        var nativePath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = IntPtr.Zero;
        try
        {
            var fileInfoValue = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = nativePath
            };
            // The struct is copied into freshly allocated memory, so there are no old contents to
            // delete. The finally block frees this block and the path string even if the call
            // throws.
            fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfoValue, fileInfo, false);
            // UiChoice 2 suppresses any UI, and UnionChoice 1 makes WinVerifyTrust read the
            // file-info block that FileInfo points to.
            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(), UiChoice = 2, RevocationChecks = 0,
                UnionChoice = 1, FileInfo = fileInfo, ProviderFlags = 0x00000080
            };
            var action = GenericVerifyV2;
            return WinVerifyTrust(new IntPtr(-1), ref action, ref trustData);
        }
        finally
        {
            if (fileInfo != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfo);
            Marshal.FreeCoTaskMem(nativePath);
        }
    }
}
