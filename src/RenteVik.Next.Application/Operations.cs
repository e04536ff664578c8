/*
 * Turns a thread history inspection into advice for carrying a conversation over to another model.
 * Explain checks the thread id, builds a thread link and picks the first matching case in order:
 * an incomplete inspection, then a history containing opaque compaction, then a plain
 * explicit-selection path. Every advice carries the same two prompts: one asks the old session for
 * a plaintext handoff, and the other has the new session read the old thread. The records after it
 * hold data for operation progress, the installed client and install results.
 */
using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

public static class HistoryCompatibility
{
    public static HistoryAdvice Explain(ThreadInspection history, string targetName)
    {
        // The "D" format accepts only the hyphenated 36-character form, so braces or bare 32
        // digits throw. The link re-renders the id in lowercase.
        if (!Guid.TryParseExact(history.ThreadId, "D", out var id)) throw new InvalidDataException("INVALID_THREAD_ARGUMENT");
        var link = $"codex://threads/{id}";
        const string prompt = "请基于当前任务生成一份可见的明文交接，包含：最新目标与纠正、约束、关键文件完整路径、已完成操作、实际执行的测试和结果、失败原因、尚未解决的问题、下一步与禁止重复的操作。请区分事实、推测和未验证项，不含 Key、密码、隐藏推理或加密数据。先只输出交接，不重复执行任务。";
        var verification = "请读取旧任务 " + link + "，优先用 read_thread_summaries、search_thread 定位最新交接；read_thread 若显示 truncated，请用 read_thread_page 按 nextCursor 续读。不要把截断内容或远程加密项当作已恢复；需要工具回执时，先指出缺失项，再按我的明确授权读取 section=tool_outputs。先列出目标、约束、已完成、失败与待办，标出缺失或矛盾，并等待我核对后继续；不要重复已完成操作。";
        // This text is used only by the final branch. A null targetName adds nothing to the text.
        var switchText = "目标选择：" + targetName + "。先结束任务并完全退出 Codex，在管理器应用目标模型并重新启动；再打开原会话，在右下角明确选择这次已应用的模型，核对名称。发送一个只核对任务状态的消息，确认实际窗口和历史状态后继续。模型名称或占用可能要新一轮才刷新。";
        // This check runs first, so gaps are reported even when opaque compaction was also seen.
        if (!history.Complete)
            return new HistoryAdvice("HISTORY_INCOMPLETE", "历史检查不完整，不能确认能否直接续接。缺口：" + string.Join("、", history.Gaps) + "。先保留原会话；若原模型仍能继续，让它输出明文交接，再在新模型的新会话核对。", prompt, verification);
        if (history.HasOpaqueCompaction) return new("HISTORY_OPAQUE_DETECTED", "历史中发现远程加密压缩项。这不证明该项当前仍活动，但不能据此保证其他模型能接续。继续原 GPT 仍取决于原兼容线路；换其他模型建议先由原会话输出明文交接，再退出、应用新模型，在新会话接手。读取旧链接能取到可见记录，不等于解密；原模型若无法恢复，只能从可见记录重建并核对缺失信息。", prompt, verification);
        return new("HISTORY_EXPLICIT_SELECTION", "未发现远程加密压缩项，可尝试在原会话接续。" + switchText + " 注意：现有历史必须容纳于目标窗口，图片、工具调用及其结果仍需目标线路支持；检查通过不等于所有协议都兼容。", prompt, verification);
    }
}



public sealed record HistoryAdvice(string Code, string Explanation, string SourcePrompt, string DestinationPrompt);
public sealed record OperationContext(string Generation, string Model, string CredentialRef, string CredentialRevision);
public sealed record OperationProgress(string Stage, long? Bytes = null, long? Total = null, bool CanCancel = true, FailureDetails? Failure = null, OperationContext? Context = null, string? InstalledVersion = null);
/// <summary>
/// Ready ignores FullHealthReadback. It needs a found client with a version and a non-blank
/// executable path.
/// </summary>
public sealed record InstalledClient(bool Found, Version? Version, string? Executable, bool FullHealthReadback = true) { public bool Ready => Found && Version is not null && !string.IsNullOrWhiteSpace(Executable); }
public sealed record VerifiedPackage(string Path, Version Version, bool Reused);
public sealed record InstallOutcome(string Code, Version? Version, bool DownloadRequested);
