/*
 * Builds a zip of diagnostic metadata in which each identifier must pass a character whitelist and
 * each count must fall in a fixed range; anything else becomes "unavailable" or null. Export
 * checks the destination for reparse points, creates a uniquely named zip, and writes a fixed
 * README entry plus a JSON document. The JSON holds snapshot fields and at most the last 1000
 * distinct sanitized events. ManagedPaths resolves a fully qualified home, its owner-only state
 * folder and per-generation folders. HomeLease holds an exclusive handle on a lock file in that
 * state folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using RenteVik.Next.Application;
namespace RenteVik.Next.Adapters.Windows;
public static partial class DiagnosticArchive
{
  /// <summary>
  /// Accepts 1 to 180 characters drawn only from letters, digits, underscore, dot, colon, slash and
  /// hyphen, so spaces and other punctuation make any free text fail.
  /// </summary>
  [GeneratedRegex(@"^[\p{L}\p{N}_.:/-]{1,180}$")] private static partial Regex Identifier();
  private static string Id(string? value)=>value is not null&&Identifier().IsMatch(value)&&!value.Contains("sk-",StringComparison.OrdinalIgnoreCase)&&!value.Contains("tvly-",StringComparison.OrdinalIgnoreCase)&&!value.Contains("://",StringComparison.Ordinal)?value:"unavailable";
  /// <summary>
  /// Returns a copy built with "with": identifiers go through Id, counts through Count, and
  /// enum-like strings must be in fixed lists. CacheComparison and Failure are sanitized the same
  /// way when present and stay null otherwise. Event ids may hold only digits and underscores.
  /// HResults must be one to ten "0x" plus eight hex digits, joined by underscores. Members not
  /// listed, such as Time or HttpStatus, are copied unchanged.
  /// </summary>
  public static DiagnosticEvent Sanitize(DiagnosticEvent e)=>e with{Stage=Id(e.Stage),Code=Id(e.Code),RequestId=Id(e.RequestId),OperationId=Id(e.OperationId),Generation=Id(e.Generation),Model=Id(e.Model),CredentialRef=Id(e.CredentialRef),CredentialRevision=Id(e.CredentialRevision),ManagerVersion=Id(e.ManagerVersion),BuildId=Id(e.BuildId),AppVersion=Id(e.AppVersion),CoreVersion=Id(e.CoreVersion),CoreSource=Id(e.CoreSource),WindowsVersion=Id(e.WindowsVersion),Architecture=Id(e.Architecture),ProcessId=e.ProcessId is >0?e.ProcessId:null,FinishReason=e.FinishReason is "stop" or "tool_calls" or "function_call" or "length" or "content_filter" or "missing" or "unknown"?e.FinishReason:"unavailable",TextChars=Count(e.TextChars),ToolItems=Count(e.ToolItems),DroppedTools=Count(e.DroppedTools),RequestBytes=e.RequestBytes is >=0 and <=10_000_000_000?e.RequestBytes:null,RequestedModel=Id(e.RequestedModel),Purpose=e.Purpose is "conversation" or "title" or "vision_tool"?e.Purpose:"unavailable",ImageItems=Count(e.ImageItems),PackageStatus=Id(e.PackageStatus),PackageHealth=Id(e.PackageHealth),VisionModel=Id(e.VisionModel),InputItemIndex=Count(e.InputItemIndex),InputItemType=Id(e.InputItemType),AgentMessages=Count(e.AgentMessages),HistoryItems=Count(e.HistoryItems),Notifications=Count(e.Notifications),ReasoningStateOmitted=Count(e.ReasoningStateOmitted),ConfigurationUpdates=Count(e.ConfigurationUpdates),RequestedEffort=Id(e.RequestedEffort),ReasoningControl=Id(e.ReasoningControl),WireEffort=Id(e.WireEffort),ThinkingBudget=Count(e.ThinkingBudget),ImagesInspected=Count(e.ImagesInspected),ImagesPadded=Count(e.ImagesPadded),ImagesUninspected=Count(e.ImagesUninspected),MinimumImageWidth=Count(e.MinimumImageWidth),MinimumImageHeight=Count(e.MinimumImageHeight),ProviderRequestId=Id(e.ProviderRequestId),InputTokens=Count(e.InputTokens),OutputTokens=Count(e.OutputTokens),CachedTokens=Count(e.CachedTokens),CacheComparison=e.CacheComparison is {} comparison?comparison with{Status=comparison.Status is "first" or "compared" or "unscoped" or "skipped_limit"?comparison.Status:"unavailable",PreviousRequestId=Id(comparison.PreviousRequestId),ElapsedMs=Count(comparison.ElapsedMs),InputPrefixItems=Count(comparison.InputPrefixItems),PreviousInputItems=Count(comparison.PreviousInputItems),MessagePrefixItems=Count(comparison.MessagePrefixItems),PreviousMessageItems=Count(comparison.PreviousMessageItems),SystemPrefixBytesLowerBound=Count(comparison.SystemPrefixBytesLowerBound)}:null,Failure=e.Failure is null?null:e.Failure with{Code=Id(e.Failure.Code),Component=Id(e.Failure.Component),Stage=Id(e.Failure.Stage),ExceptionType=Id(e.Failure.ExceptionType),HResult=Id(e.Failure.HResult),NativeCode=Id(e.Failure.NativeCode),RequestId=Id(e.Failure.RequestId),SourceId=Id(e.Failure.SourceId),DeploymentEventIds=e.Failure.DeploymentEventIds is not null&&Regex.IsMatch(e.Failure.DeploymentEventIds,@"\A[0-9_]{1,180}\z")?e.Failure.DeploymentEventIds:"unavailable",DeploymentHResults=e.Failure.DeploymentHResults is not null&&Regex.IsMatch(e.Failure.DeploymentHResults,@"\A0x[0-9A-Fa-f]{8}(_0x[0-9A-Fa-f]{8}){0,9}\z")?e.Failure.DeploymentHResults:"unavailable"}};
  public static string Export(string destination,DiagnosticSnapshot snapshot)
  {
    // Runs before CreateDirectory, so a link already present anywhere on the destination path
    // stops the export before anything is created.
    ManagedPaths.RejectLinks(destination);
    Directory.CreateDirectory(destination);
    // Combines a local timestamp with six hex characters of a new GUID. Together with
    // FileMode.CreateNew below, a name clash throws instead of overwriting an existing file.
    string path=Path.Combine(destination,$"RenteVik-Next-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.zip");
    using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
    // The archive is disposed inside this block, so its central directory is written before the
    // file stream closes and the path is returned.
    using(var archive=new ZipArchive(stream,ZipArchiveMode.Create))
    {
      Add(archive,"README.txt","澜舟新管理器诊断。仅包含版本、固定计划引用、错误阶段与可取得请求元数据。unavailable 表示无法安全取得。无配置正文、Key、聊天、工具结果、截图、订阅。\n");
      // Events are sanitized before Distinct, so events that differ only in scrubbed values
      // collapse into one. TakeLast then keeps the final 1000 in the snapshot's order. The
      // anonymous type's property names become the JSON keys as written.
      var data=new
      {
        schemaVersion=9,
        generatedAt=DateTimeOffset.UtcNow,
        buildId=Id(snapshot.BuildId),
        managerVersion=Id(snapshot.ManagerVersion),
        coreVersion=Id(snapshot.CoreVersion),
        generation=Id(snapshot.Generation),
        model=Id(snapshot.Model),
        endpointId=Id(snapshot.EndpointId),
        credentialRef=Id(snapshot.CredentialRef),
        credentialRevision=Id(snapshot.CredentialRevision),
        route=Id(snapshot.Route),
        policy=Id(snapshot.Policy),
        compaction=snapshot.Compaction is "ClientSummary" or "Remote"?snapshot.Compaction:"unavailable",
        summaryPrompt=snapshot.SummaryPrompt is "Native" or "EnhancedV1" or "LongTaskV2"?snapshot.SummaryPrompt:"unavailable",
        summaryPromptHash=new{field="only when present in Core metadata",status="unavailable",storesPrompt=false},
        events=snapshot.Events.Select(Sanitize).Distinct().TakeLast(1000).Select(e=>new{e.Time,e.Stage,e.Code,e.HttpStatus,e.RequestId,e.ElapsedMs,e.OutboundCount,e.OperationId,e.Generation,e.Model,e.CredentialRef,e.CredentialRevision,e.Failure,e.ManagerVersion,e.BuildId,e.AppVersion,e.CoreSource,e.WindowsVersion,e.Architecture,e.FinishReason,e.TextChars,e.ToolItems,e.DroppedTools,e.ReasoningPresent,e.RequestBytes,e.RequestedModel,e.Purpose,e.ImageItems,e.Elevated,e.PackageStatus,e.PackageHealth,e.InputItemIndex,e.InputItemType,e.AgentMessages,e.HistoryItems,e.Notifications,e.ReasoningStateOmitted,e.ConfigurationUpdates,e.RequestedEffort,e.ReasoningControl,e.WireEffort,e.ThinkingBudget,e.ImagesInspected,e.ImagesPadded,e.ImagesUninspected,e.MinimumImageWidth,e.MinimumImageHeight,e.ProviderRequestId,e.VisionModel,e.CacheComparison,e.InputTokens,e.OutputTokens,e.CachedTokens,e.CacheUsageReported,e.ProcessId,e.ExitCode,e.CoreVersion}).ToArray()
      };
      // Indented output keeps the JSON readable; this entry is written after the README.
      Add(archive,"diagnostics.json",JsonSerializer.Serialize(data,new JsonSerializerOptions{WriteIndented=true}));
    }
    return path;
  }
  private static void Add(ZipArchive archive,string name,string text)
  {
    // UTF8Encoding(false) writes no byte-order mark. Disposing the writer closes the entry stream,
    // which must happen before the next entry is created.
    using var writer=new StreamWriter(archive.CreateEntry(name).Open(),new UTF8Encoding(false));
    writer.Write(text);
  }
  /// <summary>
  /// Keeps 0 through 100,000,000 and maps anything else to null; for example, -1 or null gives
  /// null.
  /// </summary>
  private static int? Count(int? value)=>value is >=0 and <=100000000?value:null;
}
public static class ManagedPaths
{
  /// <summary>
  /// Requires a fully qualified path, normalizes it, and trims a trailing separator. A root such as
  /// "C:\" keeps its separator, equals its path root and is refused. A home that does not exist yet
  /// is allowed; an existing file is not.
  /// </summary>
  public static string Home(string home){if(!Path.IsPathFullyQualified(home))throw new InvalidDataException("ABSOLUTE_HOME_REQUIRED");string full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(home));if(full==Path.GetPathRoot(full))throw new InvalidDataException("ROOT_HOME_FORBIDDEN");RejectLinks(full);if(File.Exists(full))throw new InvalidDataException("HOME_IS_FILE");return full;}
  /// <summary>
  /// Each call re-checks links, creates the folder if missing and reapplies the owner-only access
  /// rule.
  /// </summary>
  public static string State(string home){string path=Path.Combine(Home(home),".rentevik-next");RejectLinks(path);Directory.CreateDirectory(path);Restrict(path);return path;}
  /// <summary>
  /// The name must be 1 to 80 ASCII letters, digits, hyphens or underscores. This rules out
  /// separators and "..", so the path cannot leave the generations folder. The folder itself is not
  /// created here.
  /// </summary>
  public static string Generation(string home,string generation){if(string.IsNullOrEmpty(generation)||generation.Length>80||generation.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_')))throw new InvalidDataException("INVALID_GENERATION");string path=Path.Combine(State(home),"generations",generation);RejectLinks(path);return path;}
  public static void RejectLinks(string path)
  {
    // Walks from the given path up through every parent to the root. Components that do not exist
    // yet are skipped, so a path still to be created can pass.
    for(var item=new DirectoryInfo(path);item is not null;item=item.Parent)
    {
      // DirectoryInfo.Exists is false for a file, so File.Exists lets an existing file at this
      // path be checked as well.
      if(item.Exists||File.Exists(item.FullName))
      {
        var attributes=File.GetAttributes(item.FullName);
        if((attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("REPARSE_PATH_FORBIDDEN");
      }
    }
  }
  public static void Restrict(string directory)
  {
    // Without Windows ACLs the same owner-only rule is the directory's mode 0700.
    if(!OperatingSystem.IsWindows()){File.SetUnixFileMode(directory,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);return;}
    // Turns off inheritance and discards inherited rules, leaving only the explicit rules added
    // below.
    var security=new System.Security.AccessControl.DirectorySecurity();security.SetAccessRuleProtection(true,false);
    // Gives the current user and LocalSystem full control, inherited by subfolders and files.
    foreach(var sid in new[]{System.Security.Principal.WindowsIdentity.GetCurrent().User!,new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null)})
      security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));
    new DirectoryInfo(directory).SetAccessControl(security);
  }
}
public sealed class HomeLease : IHomeLease
{
  /// <summary>
  /// FileShare.None makes a second acquire fail while the handle is open. Disposing the returned
  /// stream releases the lease, but the lock file is left in place.
  /// </summary>
  public IDisposable Acquire(string home)=>new FileStream(Path.Combine(ManagedPaths.State(home),"apply.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
}
