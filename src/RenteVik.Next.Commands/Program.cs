/*
 * Runs one command-line operation chosen by the shape of the arguments: credential vault reads and
 * imports, reference drafting, legacy migration previews, diagnostic export, config rendering, or
 * image-skill setup. Each branch writes its result to stdout, usually as JSON, and returns 0.
 * Secrets are read from stdin or the vault and their holders are set to empty after use. Any
 * exception is caught in one place and turned into a JSON failure record on stderr with exit code
 * 1. An argument shape that matches no branch gets exit code 2.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Application;
using RenteVik.Next.Adapters.Windows;

internal class Program
{
    /// <summary>
    /// Exit codes: 0 on success, 1 on a failed plan or any exception, 2 on unrecognised arguments.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            // Both streams use UTF-8 without a byte-order mark, so piped JSON and secrets start
            // with no extra bytes.
            Console.InputEncoding = new UTF8Encoding(false); Console.OutputEncoding = new UTF8Encoding(false);
            if (args is { Length: 1 } && args[0] == "--version")
            {
                Console.WriteLine(typeof(CredentialVault).Assembly.GetName().Version);
                return 0;
            }
            // The API key comes from the first stdin line rather than from the arguments, which
            // keeps it out of the argument list. If stdin has no line, the key is an empty string.
            if (args.Length==4 && args[0]=="install-image-skill-stdin")
            {
                var apiKey=await Console.In.ReadLineAsync()??"";
                try{await new ImageSkillSupport(args[1],args[2],args[3]).Ensure(apiKey,new Progress<OperationProgress>()); Console.WriteLine("{\"status\":\"ready\",\"credentialVerified\":true,\"paidRequestMade\":false}"); return 0;}
                finally{apiKey="";}
            }
            // args[1] is the reference store path, matched by a discard and read by index. The
            // exact vault entry is copied under the new owner, and its Secret is cleared in the
            // finally block even if Save throws.
            if (args is ["draft-reference", _, var vault, var reference, var revision, var owner])
            {
                var entry=CredentialVault.ReadExact(vault,reference,revision);
                try
                {
                    var saved=new CredentialReferences(args[1]).Save(owner,entry.Account,entry.Group,entry.Secret,true);
                    Console.WriteLine(JsonSerializer.Serialize(new{reference=saved.Reference,revision=saved.Revision,account=saved.Account,group=saved.Group,secretIncluded=false}));
                }
                finally { entry.Secret=""; }
                return 0;
            }
            if (args is ["migration-preview", var dir, var migrationVault, var candidate])
            {
                // The candidate file receives the preview, and the output reports only the model
                // count.
                var preview=LegacyMigration.Preview(dir,migrationVault);
                LegacyMigration.SaveCandidate(candidate,preview);
                Console.WriteLine(JsonSerializer.Serialize(new{candidate,models=preview.Models.Length,credentialIncluded=false,legacyMutated=false}));
                return 0;
            }
            if (args is ["diagnose", _, _])
            {
                var localData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenteVik/ManagerNext");
                // Events from the journal and the core, app and adapter collectors are merged and
                // sorted by Time, so the report is one timeline.
                var events=new OperationJournal(Path.Combine(localData,"operations")).Read()
                    .Concat(CoreDiagnosticCollector.Collect(args[1]))
                    .Concat(AppDiagnosticCollector.Collect(null))
                    .Concat(AdapterDiagnosticCollector.Collect(Path.Combine(localData,"adapters")))
                    .OrderBy(e=>e.Time).ToArray();
                // With no active plan, every string field becomes "unavailable", except compaction
                // and summary prompt, which are passed as null.
                var active=ActiveDeploymentReader.Read(args[1]).Plan;
                Console.WriteLine(JsonSerializer.Serialize(new{report=DiagnosticArchive.Export(args[2],new DiagnosticSnapshot(
                    RuntimeLayout.Version,active?.CoreVersion??"unavailable",active?.GenerationId??"unavailable",
                    active?.Profile.ModelId??"unavailable",active?.Profile.EndpointId??"unavailable",
                    active?.Credential.Reference??"unavailable",active?.Credential.Revision??"unavailable",
                    active?.Route.Kind.ToString()??"unavailable",active?.Route.PolicyRevision??"unavailable",
                    events,new RuntimeLayout(AppContext.BaseDirectory).BuildId,
                    active?.Profile.Compaction.ToString(),
                    active?.Profile.SummaryPrompt?.ToString()))}));
                return 0;
            }
            if (args is ["render-stdin"])
            {
                var options=new JsonSerializerOptions { PropertyNameCaseInsensitive=true };
                options.Converters.Add(new JsonStringEnumConverter());
                var text=await Console.In.ReadToEndAsync();
                // 8388608 characters is 8 × 1024 × 1024. Larger input is rejected before
                // deserialization.
                if(text.Length>8388608) throw new InvalidDataException();
                var input=JsonSerializer.Deserialize<RenderInput>(text,options) ?? throw new InvalidDataException();
                var plan=RuntimePlanFactory.Create(input.Request);
                // A failed plan prints only its comma-joined issue codes to stderr, returns 1, and
                // writes nothing to stdout.
                if (!plan.Success) { Console.Error.WriteLine(string.Join(",",plan.Issues.Select(i=>i.Code))); return 1; }
                Console.Write(JsonSerializer.Serialize(CodexConfigPlanner.Build(input.Original,plan.Plan,input.BundledCatalog,input.Policy,input.CatalogPath,input.AuthCommand,input.AuthArgs,input.AdapterEndpoint)));
                return 0;
            }
            if (args is ["import-stdin", var fresh])
            {
                // This marker goes to stderr, telling the caller that input may be sent while
                // stdout stays reserved for the JSON result.
                Console.Error.WriteLine("READY_PROTECTED_INPUT");
                string text;
                // Redirected input is read as a single line. Otherwise keys are read with
                // intercept so they are not echoed.
                if(Console.IsInputRedirected) text=Console.ReadLine()??"";
                else
                {
                    var builder = new StringBuilder();
                    while (true) {
                        var key=Console.ReadKey(intercept:true);
                        if(key.Key==ConsoleKey.Enter) break;
                        // Backspace on an empty buffer does nothing, and other control characters
                        // are dropped.
                        if(key.Key==ConsoleKey.Backspace) { if(builder.Length>0) builder.Length--; continue; }
                        if(!char.IsControl(key.KeyChar)) builder.Append(key.KeyChar);
                        // The check runs after appending, so the 32769th character throws.
                        if(builder.Length>32*1024) throw new InvalidDataException();
                    }
                    text=builder.ToString(); builder.Clear();
                }
                var options=new JsonSerializerOptions { PropertyNameCaseInsensitive=true };
                var entries=JsonSerializer.Deserialize<System.Collections.Generic.List<CredentialEntry>>(text,options)??throw new InvalidDataException();
                CredentialVault.ImportNew(fresh,entries);
                Console.WriteLine(JsonSerializer.Serialize(new{importedCount=entries.Count,storageMode="DPAPI-CurrentUser",legacyMutated=false}));
                // Secrets are cleared only after the JSON count has been written.
                foreach(var e in entries) e.Secret=""; return 0;
            }
            // The "or" pattern applies only to args[0], so both commands still need exactly four
            // arguments.
            if (args.Length==4 && args[0] is "auth" or "credential-status")
            {
                var entry=CredentialVault.ReadExact(args[1],args[2],args[3]);
                // auth writes the raw secret with no newline, so a caller gets exactly the secret
                // bytes.
                if(args[0]=="auth") Console.Write(entry.Secret);
                else Console.WriteLine(JsonSerializer.Serialize(new{reference=entry.Reference,revision=entry.Revision,account=entry.Account,group=entry.Group,secretIncluded=false}));
                entry.Secret="";
                return 0;
            }
            // Any argument shape not matched above ends here.
            Console.Error.WriteLine("Usage: import-stdin <new-vault> | auth|credential-status <vault> <reference> <revision>");
            return 2;
        }
        catch (Exception exception)
        {
            // An empty args array, and any command not listed, including draft-reference and
            // migration-preview, map to CREDENTIAL_OPERATION_FAILED.
            var fallback=args.FirstOrDefault() switch { "render-stdin"=>"CONFIG_RENDER_FAILED","diagnose"=>"DIAGNOSTIC_EXPORT_FAILED","install-image-skill-stdin"=>"IMAGE_SKILL_SETUP_FAILED",_=>"CREDENTIAL_OPERATION_FAILED" };
            var details=Failures.Describe(exception,"Commands",fallback,null,null);
            // Only classified details go to stderr, never the exception message.
            Console.Error.WriteLine(JsonSerializer.Serialize(new{code=fallback,technicalCode=details.Code,exceptionType=details.ExceptionType,hResult=details.HResult,stage=details.Stage,nativeCode=details.NativeCode}));
            return 1;
        }
    }
}
/// <summary>
/// Bound by render-stdin with case-insensitive property names and string enums. AdapterEndpoint is
/// null when absent.
/// </summary>
public sealed record RenderInput(
    RenteVik.Next.Domain.PlanRequest Request,string Original,string BundledCatalog,
    CatalogPolicy Policy,string CatalogPath,string AuthCommand,string[] AuthArgs,
    System.Uri? AdapterEndpoint=null);
