/*
 * Turns OperationProgress updates into ProductProgress values for display. Non-download stages map
 * to a fixed Chinese status text and a stage index. Download updates carry a completed fraction
 * and a measured speed. Report keeps the current download run's start time and byte baseline
 * between calls, so its results depend on call order. The static helpers format decimal megabytes
 * and build the amount and speed/remaining-time labels.
 */
using System.Diagnostics;
using System.Globalization;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

/// <summary>Converts official package bytes into a UI-only display/ETA model.</summary>
public sealed class DownloadProgress
{
    private readonly Func<double> now;
    private double started;
    private long startBytes;
    private long lastBytes;
    private bool measuring;

    public DownloadProgress(Func<double>? seconds = null) => now = seconds ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);

    public ProductProgress Report(OperationProgress progress)
    {
        if (progress.Stage != "DownloadPackage")
        {
            measuring = false;
            // Deployment and post-install checks report stage 1; every other non-download stage,
            // including unknown names, reports stage 0.
            var completed = progress.Stage is "WindowsDeployment" or "VerifyInstalled" or "InstallationReadback";
            var activeStage = completed ? 1 : 0;
            var text = progress.Stage switch { "WindowsDeployment" => "正在安装 Codex", "VerifyInstalled" or "InstallationReadback" => "正在确认安装结果", "ValidatePackageDigest" => "下载完成，正在校验安装包完整性", "ValidateSignature" => "正在验证官方安装包签名", "ValidateCache" or "RecoverDownloadedPackage" => "正在检查已下载的安装包", "ConnectPackageSource" => "正在连接下载源", "PackageSourceFailed" => "下载暂时中断，正在尝试可用下载源", _ => "正在准备安装" };
            return new(activeStage, text, null, progress.CanCancel);
        }
        var bytes = progress.Bytes ?? 0; var instant = now();
        // A byte count below the previous one, such as 5 MB after 40 MB, restarts measurement from
        // that point.
        if (!measuring || bytes < lastBytes) { started = instant; startBytes = bytes; measuring = true; }
        lastBytes = bytes;
        var elapsed = instant - started;
        // Speed stays null for the first half second; e.g. 3,000,000 bytes over 2 s past the
        // baseline gives 1,500,000 B/s.
        double? speed = elapsed >= 0.5 && bytes > startBytes ? (bytes - startBytes) / elapsed : null;
        return new(0, "正在下载 Codex", progress.Total is > 0 ? bytes / (double)progress.Total.Value : null, progress.CanCancel, bytes, progress.Total, speed);
    }

    public static string Size(long bytes) => (bytes / 1_000_000.0).ToString("N1", CultureInfo.InvariantCulture) + " MB";
    public static string Amount(ProductProgress p) => p.Total is > 0 ? $"已下载 {Size(p.Bytes ?? 0)} / {Size(p.Total.Value)}" : $"已下载 {Size(p.Bytes ?? 0)} · 总大小待下载源提供";
    public static string Rate(ProductProgress p)
    {
        if (p.BytesPerSecond is not > 0) return "正在测量下载速度…";
        var rate = p.BytesPerSecond.Value; var label = rate >= 1_000_000 ? $"{rate / 1_000_000:N1} MB/s" : $"{rate / 1_000:N0} KB/s";
        if (p.Total is > 0 && p.Bytes is { } bytes && bytes < p.Total.Value)
        {
            var seconds = (p.Total.Value - bytes) / rate;
            // E.g. 30 MB left at 1.5 MB/s gives 20 s, shown in seconds; estimates of a day or more
            // are omitted.
            if (double.IsFinite(seconds) && seconds < 86_400) label += "  ·  预计剩余 " + (seconds < 60 ? $"{Math.Ceiling(seconds):0} 秒" : $"{Math.Ceiling(seconds / 60):0} 分钟");
        }
        return label;
    }
}
