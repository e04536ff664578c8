/*
 * Runs the built command-line program as a child process and checks its exit code, standard output
 * and standard error for each command: version, vault import from standard input, credential
 * status, auth, drafting a reference, migration preview, diagnostic export and rendering. Fixtures
 * come from the adapter helpers of the other test classes, and outputs are parsed as JSON where a
 * command prints JSON. Several tests assert that no secret-like text reaches outputs or written
 * files, and that failed commands print nothing on standard output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Tests;

/// <summary>Runs RenteVik.Next.Commands as built, the way its users start it (see README).</summary>
public class CommandsTests
{
    /// <summary>
    /// Path of the built program under the repository, using this test assembly's build
    /// configuration and a .exe suffix only on Windows; the program must already be built when
    /// these tests run.
    /// </summary>
    static readonly string Program = AdaptersCodexTests.Repo("src", "RenteVik.Next.Commands", "bin",
        typeof(CommandsTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration, "net10.0",
        "RenteVik.Next.Commands" + (OperatingSystem.IsWindows() ? ".exe" : ""));
    /// <summary>
    /// Secret stored in the test vaults; its "sk-" prefix is searched for to detect leaks.
    /// </summary>
    const string Secret = "sk-command-secret-0000000000000";

    internal static (int Code, string Out, string Error) Run(string? input, params string[] args) => RunWith(input, [], args);

    /// <summary>
    /// Starts the program with all three streams redirected and any extra environment variables.
    /// Arguments go through ArgumentList one by one, so no shell quoting applies.
    /// </summary>
    static (int Code, string Out, string Error) RunWith(string? input, Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo(Program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) start.Environment[key] = value;
        using var process = Process.Start(start)!;
        if (input is not null) process.StandardInput.Write(input);
        // Closing standard input even when there is no input lets a command that reads it see end
        // of input instead of waiting.
        process.StandardInput.Close();
        // Standard output is read in the background while standard error is read to the end, so
        // neither pipe can fill up and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>
    /// Creates a vault holding one entry, product/gpt revision r1 in group-a, with Secret as its
    /// secret.
    /// </summary>
    static string Vault(string folder)
    {
        var vault = Path.Combine(folder, "keys.vault");
        CredentialVault.ImportNew(vault, [AdaptersWindowsTests.Entry("product/gpt", "r1", Secret)]);
        return vault;
    }

    /// <summary>
    /// Reads technicalCode from one JSON error text.
    /// </summary>
    internal static string TechnicalCode(string error) => JsonNode.Parse(error)!["technicalCode"]!.GetValue<string>();

    [Fact]
    public void Version_PrintsTheAssemblyVersion()
    {
        var (code, output, _) = Run(null, "--version");
        // Output is the version of the adapters assembly followed by a newline.
        Assert.Equal((0, typeof(CredentialVault).Assembly.GetName().Version + Environment.NewLine), (code, output));
    }

    [Fact]
    public void ImportStdin_CreatesANewVaultOnceAndPrintsNoSecret()
    {
        var vault = Path.Combine(AdaptersWindowsTests.Folder(), "new.vault");
        // One JSON array on a single line, ended by a newline.
        var line = $$"""[{"reference":"product/gpt","revision":"r1","account":"local-user","group":"product-gpt","secret":"{{Secret}}"}]""" + "\n";
        var (code, output, error) = Run(line, "import-stdin", vault);
        // On success, standard error holds only the readiness marker.
        Assert.Equal((0, "READY_PROTECTED_INPUT"), (code, error.Trim()));
        Assert.Equal("""{"importedCount":1,"storageMode":"DPAPI-CurrentUser","legacyMutated":false}""", output.Trim());
        Assert.Equal(Secret, CredentialVault.ReadExact(vault, "product/gpt", "r1").Secret);
        var again = Run(line.Replace("r1", "r2"), "import-stdin", vault);
        // The second line of standard error is the JSON failure, after the readiness line; an
        // existing vault is not replaced even for a new revision.
        Assert.Equal((1, "CREDENTIAL_VAULT_EXISTS"), (again.Code, TechnicalCode(again.Error.Split('\n')[1])));
        Assert.DoesNotContain("sk-", again.Error + again.Out);
    }

    [Fact]
    public void CredentialStatus_ShowsTheScopeButNeverTheSecret()
    {
        var vault = Vault(AdaptersWindowsTests.Folder());
        var (code, output, _) = Run(null, "credential-status", vault, "product/gpt", "r1");
        Assert.Equal(0, code);
        // Status prints the account and group from the vault, with secretIncluded false.
        Assert.Equal("""{"reference":"product/gpt","revision":"r1","account":"local-user","group":"group-a","secretIncluded":false}""", output.Trim());
        var wrong = Run(null, "credential-status", vault, "product/gpt", "r2");
        Assert.Equal((1, "", "CREDENTIAL_REVISION_NOT_FOUND"), (wrong.Code, wrong.Out, TechnicalCode(wrong.Error)));
        // The user-facing code is generic, while technicalCode keeps the specific reason.
        Assert.Equal("CREDENTIAL_OPERATION_FAILED", JsonNode.Parse(wrong.Error)!["code"]!.GetValue<string>());
    }

    [Fact]
    public void Auth_PrintsExactlyTheSecret()
    {
        var vault = Vault(AdaptersWindowsTests.Folder());
        var (code, output, _) = Run(null, "auth", vault, "product/gpt", "r1");
        // Output is the bare secret with no trailing newline.
        Assert.Equal((0, Secret), (code, output));
        var wrong = Run(null, "auth", vault, "product/gpt", "r0");
        // On failure, nothing at all is printed on standard output.
        Assert.Equal((1, ""), (wrong.Code, wrong.Out));
    }

    [Fact]
    public void DraftReference_SavesTheEntryUnderTheOwnerWithANewRevision()
    {
        var folder = AdaptersWindowsTests.Folder();
        // Arguments: reference directory, source vault, source reference and revision, then the
        // new reference.
        var (code, output, _) = Run(null, "draft-reference", Path.Combine(folder, "refs"), Vault(folder), "product/gpt", "r1", "draft/gpt");
        Assert.Equal(0, code);
        var printed = JsonNode.Parse(output)!;
        var pointer = new CredentialReferences(Path.Combine(folder, "refs")).Resolve("draft/gpt")!;
        Assert.Equal((pointer.Revision, "local-user", "group-a", false), (printed["revision"]!.GetValue<string>(), printed["account"]!.GetValue<string>(), printed["group"]!.GetValue<string>(), printed["secretIncluded"]!.GetValue<bool>()));
        // The draft gets a fresh revision rather than reusing r1, and its vault holds the same
        // secret under the new reference.
        Assert.NotEqual("r1", pointer.Revision);
        Assert.Equal(Secret, CredentialVault.ReadExact(pointer.Vault, "draft/gpt", pointer.Revision).Secret);
        Assert.DoesNotContain("sk-", output);
    }

    [Fact]
    public void MigrationPreview_WritesTheCandidateWithoutCredentialsAndKeepsIt()
    {
        var folder = AdaptersWindowsTests.Folder();
        var (settings, registry) = AdaptersWindowsTests.LegacyFiles(folder);
        var legacy = File.ReadAllText(settings);
        var candidate = Path.Combine(folder, "drafts", "candidate.json");
        var (code, output, _) = Run(null, "migration-preview", settings, registry, candidate);
        Assert.Equal(0, code);
        // The summary names the candidate path and model count, and confirms that no credentials
        // were included and the legacy files were not changed.
        Assert.Equal(JsonSerializer.Serialize(new { candidate, models = 1, credentialIncluded = false, legacyMutated = false }), output.Trim());
        Assert.Equal("deepseek-v4", JsonNode.Parse(File.ReadAllText(candidate))!["Models"]![0]!["Id"]!.GetValue<string>());
        Assert.DoesNotContain("sk-", File.ReadAllText(candidate));
        Assert.Equal(legacy, File.ReadAllText(settings));
        // Changing the legacy model id changes the preview, so writing over the existing candidate
        // is refused.
        File.WriteAllText(settings, legacy.Replace("deepseek-v4\"", "deepseek-v5\""));
        var conflict = Run(null, "migration-preview", settings, registry, candidate);
        Assert.Equal((1, "MIGRATION_CANDIDATE_CONFLICT"), (conflict.Code, TechnicalCode(conflict.Error)));
    }

    [Fact]
    public void Diagnose_ExportsTheActivePlanAndEventsWithoutSecrets()
    {
        var folder = AdaptersWindowsTests.Folder();
        var home = Path.Combine(folder, "home");
        Directory.CreateDirectory(home);
        // A fresh generation id for each run keeps the adapter log file name unique.
        var plan = RuntimePlanFactory.Create(PlanningTests.Request() with { GenerationId = "g-" + Guid.NewGuid().ToString("N"), TargetHome = home }).Plan!;
        // Stages and commits a real generation, with a config naming the model plus the plan file,
        // so diagnose has an active plan to read.
        var change = new ConfigurationChange(home, plan.GenerationId, AtomicDeploymentStore.Capture(home), [.. Encoding.UTF8.GetBytes("model = \"gpt-5.6-sol\"\n")],
            [new("plan.json", [.. JsonSerializer.SerializeToUtf8Bytes(plan)])]);
        var store = new AtomicDeploymentStore();
        store.Stage(change); store.Commit(change);
        // Pooling is off, so the database file is released when the connection is disposed.
        using (var connection = new SqliteConnection("Data Source=" + Path.Combine(home, "logs_2.sqlite") + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // One core log row with a request id and a bearer secret; the export has to keep the
            // id and drop the secret.
            command.CommandText = "CREATE TABLE logs(id INTEGER PRIMARY KEY, ts INTEGER, level TEXT, target TEXT, feedback_log_body TEXT);" +
                "INSERT INTO logs(ts, level, target, feedback_log_body) VALUES (1700000000, 'ERROR', 'codex_core::responses', 'status 503; x-request-id: req_core01 Authorization: Bearer " + Secret + "')";
            command.ExecuteNonQuery();
        }
        var data = Path.Combine(folder, "data");
        var adapters = Directory.CreateDirectory(Path.Combine(data, "RenteVik", "ManagerNext", "adapters")).FullName;
        // One adapter event whose request id looks like a secret, followed by a line that is not
        // JSON and must not stop the export.
        File.WriteAllText(Path.Combine(adapters, plan.GenerationId + ".jsonl"),
            """{"time":"2026-01-01T00:00:00Z","stage":"AdapterResponse","code":"UPSTREAM_HTTP_ERROR","httpStatus":429,"requestId":"sk-leaked-request","model":"deepseek-v4.1-flash","finishReason":"length","purpose":"conversation"}""" + "\nnot json\n");
        // XDG_DATA_HOME points the program at the data folder, where the adapter log was written
        // above.
        var (code, output, _) = RunWith(null, new() { ["XDG_DATA_HOME"] = data }, "diagnose", home, Path.Combine(folder, "out"));
        Assert.Equal(0, code);
        using var archive = ZipFile.OpenRead(JsonNode.Parse(output)!["report"]!.GetValue<string>());
        // The archive holds exactly these two entries, in this order.
        Assert.Equal(["README.txt", "diagnostics.json"], archive.Entries.Select(e => e.FullName));
        using var reader = new StreamReader(archive.GetEntry("diagnostics.json")!.Open());
        var text = reader.ReadToEnd();
        var report = JsonNode.Parse(text)!;
        Assert.Equal((plan.GenerationId, "gpt-5.6-sol", "model/gpt", "rev-1", "ClientSummary"),
            (report["generation"]!.GetValue<string>(), report["model"]!.GetValue<string>(), report["credentialRef"]!.GetValue<string>(), report["credentialRevision"]!.GetValue<string>(), report["compaction"]!.GetValue<string>()));
        var events = report["events"]!.AsArray();
        var adapter = events.Single(e => e!["Stage"]!.GetValue<string>() == "AdapterResponse")!;
        // The secret-like adapter request id is replaced by "unavailable", while status and finish
        // reason are kept.
        Assert.Equal((429, "unavailable", "length"), (adapter["HttpStatus"]!.GetValue<int>(), adapter["RequestId"]!.GetValue<string>(), adapter["FinishReason"]!.GetValue<string>()));
        Assert.Equal("req_core01", events.Single(e => e!["Stage"]!.GetValue<string>() == "CoreResponse")!["RequestId"]!.GetValue<string>());
        Assert.Contains(events, e => e!["Code"]!.GetValue<string>() == "APP_ENVIRONMENT");
        Assert.DoesNotContain("sk-", text);
        // A relative home is refused.
        var refused = Run(null, "diagnose", "relative-home", Path.Combine(folder, "out"));
        Assert.Equal((1, "DIAGNOSTIC_EXPORT_FAILED"), (refused.Code, JsonNode.Parse(refused.Error)!["code"]!.GetValue<string>()));
        // The drive root is no client home either.
        Assert.Equal(1, Run(null, "diagnose", Path.GetPathRoot(folder)!, Path.Combine(folder, "out")).Code);
    }

    [Fact]
    public void RenderStdin_RendersConfigAndCatalogAndRefusesAPlanWithIssues()
    {
        // The input is a fixture file from the test data folder.
        var input = File.ReadAllText(AdaptersCodexTests.Repo("tests", "RenteVik.Tests", "data", "render-input.json"));
        var (code, output, _) = Run(input, "render-stdin");
        Assert.Equal(0, code);
        var rendered = JsonNode.Parse(output)!;
        var config = Tomlyn.Toml.ToModel(rendered["Config"]!.GetValue<string>());
        var auth = (Tomlyn.Model.TomlTable)((Tomlyn.Model.TomlTable)((Tomlyn.Model.TomlTable)config["model_providers"])["OpenAI"])["auth"];
        // The provider's auth entry calls this program's auth command with the vault path,
        // reference and revision taken from the input.
        Assert.Equal(["auth", "/home/client/credentials/rev-1.vault", "product/gpt", "rev-1"], ((Tomlyn.Model.TomlArray)auth["args"]).Cast<string>());
        Assert.Equal("gpt-5.6-sol", JsonNode.Parse(rendered["Catalog"]!.GetValue<string>())!["models"]![0]!["slug"]!.GetValue<string>());
        // Changing the expected group to auto makes the plan invalid, and the issue code is
        // printed as plain text on standard error.
        var refused = Run(input.Replace("\"expectedGroup\": \"product-gpt\"", "\"expectedGroup\": \"auto\""), "render-stdin");
        Assert.Equal((1, "", "AGGREGATE_NOT_ALLOWED"), (refused.Code, refused.Out, refused.Error.Trim()));
    }
}
