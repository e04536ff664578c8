/*
 * Maps a model id or family name to a bundled logo and caches each decoded image by asset name, so
 * repeated lookups share one frozen bitmap. Inputs that match no rule return null instead of a
 * fallback image.
 */
using System.Collections.Concurrent;
using System.IO;

namespace RenteVik.Configurator;
public static class ModelLogos
{
    private static readonly ConcurrentDictionary<string,System.Windows.Media.Imaging.BitmapImage> Images=new(StringComparer.Ordinal);

    /// <summary>Accepts canonical model ids or Codex presentation metadata; unknown models are not guessed.</summary>
    public static System.Windows.Media.Imaging.BitmapImage? Find(string modelOrFamily)
    {
        // Only the text after the last '/' is matched, after invariant lowercasing. An empty input
        // leaves an empty segment, which matches nothing.
        var parts=modelOrFamily.ToLowerInvariant().Split('/');
        // Exact family names are tried first, then id prefixes in order. "hy" counts only when a
        // digit follows, so "hy3" matches but "hyper" does not.
        var asset=parts[^1]switch
        {
            "gpt" or "openai"=>"gpt",
            "glm" or "z.ai"=>"glm",
            "qwen" or "千问"=>"qwen",
            "豆包"=>"doubao",
            "腾讯混元"=>"hunyuan",
            "小米 mimo"=>"mimo",
            { } model when model.StartsWith("gpt-")=>"gpt",
            { } model when model.StartsWith("deepseek")=>"deepseek",
            { } model when model.StartsWith("glm-")=>"glm",
            { } model when model.StartsWith("gemini")=>"gemini",
            { } model when model.StartsWith("grok")=>"grok",
            { } model when model.StartsWith("qwen")=>"qwen",
            { } model when model.StartsWith("kimi")=>"kimi",
            { } model when model.StartsWith("minimax")=>"minimax",
            { } model when model.StartsWith("doubao")=>"doubao",
            { } model when model.StartsWith("hunyuan")||(model.Length>2&&model.StartsWith("hy")&&char.IsAsciiDigit(model[2]))=>"hunyuan",
            { } model when model.StartsWith("mimo")=>"mimo",
            _=>null
        };
        // Under contention GetOrAdd may run Load more than once, but only one image is stored. A
        // missing resource throws out of Find and nothing is cached.
        return asset is null?null:Images.GetOrAdd(asset,Load);
    }

    private static System.Windows.Media.Imaging.BitmapImage Load(string asset)
    {
        using var stream=typeof(ModelLogos).Assembly.GetManifestResourceStream("RenteVik.Configurator.ModelLogos."+asset+".png")??throw new IOException("MODEL_LOGO_MISSING");
        var image=new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so disposing the resource stream
        // afterwards does not affect the image. Freeze then makes the image read-only and usable
        // from any thread.
        image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource=stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
