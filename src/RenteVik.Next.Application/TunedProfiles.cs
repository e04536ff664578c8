/*
 * Supplies a fixed, ordered catalogue of model choices through IProfileLibrary. Each entry passes
 * an identifier, a display name, a path-like category, a group label, two numeric limits and a
 * note to the constructor. Object initializers then set the allowed efforts, the image-test flag
 * and, for most entries, an output reserve and a route.
 */
using System.Collections.Immutable;
using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

/// <summary>
/// Holds no state beyond the list, which is built once per instance.
/// </summary>
public sealed class TunedProfiles : IProfileLibrary
{
    /// <summary>
    /// The second limit is 85% of the first for three entries (850,000 of 1,000,000; 425,000 of
    /// 500,000), about 84% for the 1,048,576 entry and about 93% for the first. Three entries set
    /// an adapted Route: two share identical Responses arguments, and one uses ChatCompletions with
    /// different adapter names.
    /// </summary>
    public IReadOnlyList<ModelChoice> Models { get; } =
    [
        new("gpt-5.6-sol", "GPT-5.6-Sol", "model/gpt",
            "GPT专线尊享组", 272_000, 253_000,
            "Core 0.158.0-alpha.2.1 内置默认窗口；未启用扩展窗口", true)
        {
            // Only this entry passes the extra trailing constructor argument and lists six
            // efforts. It sets no OutputReserve or Route, so those keep their defaults.
            Efforts = ImmutableArray.Create("low", "medium", "high", "xhigh", "max", "ultra"),
            ImagesTested = true
        },
        new("deepseek-v4.1-flash", "DeepSeek V4.1 Flash", "model/domestic",
            "国产模型分组", 1_000_000, 850_000,
            "官方 1,048,576；本配置保守取 1,000,000，未做满窗口压力测试")
        {
            Efforts = ImmutableArray.Create("low", "high", "max"),
            OutputReserve = 64_000,
            ImagesTested = true,
            Route = new(RouteKind.Adapted,
                WireProtocol.Responses, "responses-title-compat",
                "0.1.1", "1", "title-json-r1",
                "codex", 1, false, false)
        },
        new("glm-5.3-flash", "GLM 5.3 Flash", "model/domestic",
            "国产模型分组", 1_000_000, 850_000,
            "官方 1M；模型配置 1,048,576，本配置保守取 1,000,000")
        {
            Efforts = ImmutableArray.Create("low", "high", "max"),
            OutputReserve = 64_000,
            ImagesTested = true,
            Route = new(RouteKind.Adapted,
                WireProtocol.Responses, "responses-title-compat",
                "0.1.1", "1", "title-json-r1",
                "codex", 1, false, false)
        },
        new("grok-4.6", "Grok 4.6", "model/grok",
            "Grok分组", 500_000, 425_000,
            "xAI 官方 500,000；未做满窗口压力测试")
        {
            Efforts = ImmutableArray.Create("low", "medium", "high", "xhigh"),
            OutputReserve = 64_000,
            ImagesTested = true
        },
        new("gemini-3.8-flash", "Gemini 3.8 Flash", "model/gemini",
            "Gemini分组", 1_048_576, 880_000,
            "Google 官方输入上限 1,048,576；未做满窗口压力测试")
        {
            Efforts = ImmutableArray.Create("low", "medium", "high"),
            OutputReserve = 65_536,
            ImagesTested = true,
            Route = new(RouteKind.Adapted,
                WireProtocol.ChatCompletions, "ccswitch-chat",
                "0.1.1", "1", "strict-r2",
                "codex", 1, false, false)
        }
    ];
}
