/*
 * Checks that the configurator assembly carries the embedded resources its windows load: the
 * tutorial page and desktop icon written to disk, the model logo PNGs, and the compiled theme
 * dictionary. Each test looks up the resource by the exact manifest or component name the code
 * asks for, so a renamed or unembedded file fails here rather than in a running window.
 */
using System.Collections;
using System.Resources;
using RenteVik.Configurator;

namespace RenteVik.Tests;

/// <summary>The resources the configurator's windows read, found by the names the code asks for.</summary>
public class ConfiguratorResourcesTests
{
    /// <summary>
    /// Any type from the configurator assembly would do; Tutorial only anchors the lookup of
    /// manifest resource streams.
    /// </summary>
    private static readonly System.Reflection.Assembly Configurator = typeof(Tutorial).Assembly;

    [Fact]
    public void Tutorial_Extract_WritesTheShippedPage()
    {
        // A non-ASCII folder name checks that extraction copes with Unicode paths, matching the
        // Unicode page name expected below.
        var directory = Path.Combine(Directory.CreateTempSubdirectory("tutorial-").FullName, "帮助");
        var path = Tutorial.Extract(directory);
        Assert.Equal(Path.Combine(directory, "开始使用.html"), path);
        Assert.StartsWith("<!DOCTYPE html>", File.ReadAllText(path));
        // Exactly one file shows that extraction writes the page alone, with no side files.
        Assert.Single(Directory.GetFiles(directory));
    }

    [Fact]
    public void DesktopIcon_Extract_WritesTheIconAndLeavesAnIdenticalCopyUntouched()
    {
        var directory = Directory.CreateTempSubdirectory("icon-").FullName;
        var path = DesktopIcon.Extract(directory);
        // The first four bytes must match the icon file header.
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, File.ReadAllBytes(path)[..4]);
        // Backdating the file and extracting again shows that an identical copy is left unwritten,
        // since a rewrite would move the timestamp.
        var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, written);
        Assert.Equal(path, DesktopIcon.Extract(directory));
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
    }

    /// <summary>Every asset ModelLogos.Find can name (it loads them as WPF images, which the tests cannot).</summary>
    [Fact]
    public void ModelLogos_EveryAssetIsShippedAsPng()
    {
        // Each name maps to the manifest name RenteVik.Configurator.ModelLogos.<asset>.png, so the
        // logo must be embedded under exactly that path.
        foreach (var asset in new[] { "gpt", "glm", "qwen", "doubao", "hunyuan", "mimo", "deepseek", "gemini", "grok", "kimi", "minimax" })
        {
            using var stream = Configurator.GetManifestResourceStream("RenteVik.Configurator.ModelLogos." + asset + ".png");
            Assert.True(stream is not null, asset);
            var signature = new byte[8];
            // ReadExactly throws if the stream holds fewer than eight bytes; the bytes are
            // compared with the standard PNG signature.
            stream.ReadExactly(signature);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, signature);
        }
    }

    /// <summary>The dictionary the advanced and update windows merge from /RenteVik.Configurator;component/Theme.xaml.</summary>
    [Fact]
    public void Theme_IsCompiledAtTheComponentPath()
    {
        // WPF compiles XAML pages into the g.resources stream as BAML under lowercased keys, so
        // Theme.xaml appears as theme.baml.
        using var stream = Configurator.GetManifestResourceStream("RenteVik.Configurator.g.resources");
        Assert.NotNull(stream);
        Assert.Contains("theme.baml", new ResourceReader(stream).Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
    }
}
