/*
 * Installs, configures and launches a packaged desktop client whose settings live in a home
 * directory (CODEX_HOME or ~/.codex). It inspects and installs the client package, stores and
 * checks the "gpt" and "auto" keys, refreshes the model catalog, and writes each model choice as a
 * new configuration generation with a saved plan under root/plans. Shared state sits in `state`,
 * saved to root/state.json, and in `installed`, the last package inspection. Every diagnostic goes
 * into the in-memory `events` bag and usually also into the operations journal. Apply needs the
 * client closed and runs key checks, then Prepare, then Commit; Launch needs an active plan found
 * from config.toml.
 */
using System.Security.Cryptography;
using RenteVik.Next.Adapters.Windows;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Adapters.ModelAdapter;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator;

public sealed partial class ConfiguratorService : IConfiguratorService
{
    /// <summary>
    /// Package found by the last CheckClient, or null when none was found. When set,
    /// PrepareClient's source loader uses it instead of reading the official release again.
    /// </summary>
    private PackageSource? checkedRelease;
    /// <summary>
    /// Version reported by the last CheckClient. When set, PrepareClient keeps only sources at or
    /// above it, forces update mode, and fails if the installed version read back afterward is
    /// lower.
    /// </summary>
    private Version? checkedVersion;
    /// <summary>
    /// Per-user directory under LocalApplicationData, set in the constructor. It holds state.json,
    /// plans, caches, runtime copies, credentials, adapters and the operations journal.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Client home: CODEX_HOME when set, otherwise .codex in the user profile. Apply refuses to
    /// continue unless it resolves to the profile .codex.
    /// </summary>
    private readonly string home;
    /// <summary>
    /// Resolves "product/&lt;role&gt;" names to credential pointers; see Pointer.
    /// </summary>
    private readonly CredentialReferences credentials;
    /// <summary>
    /// Any Inspect(home) result other than ClientActivity.Absent counts as a running client.
    /// AssertExited and Inspect rely on this.
    /// </summary>
    private readonly CodexProcessGuard guard;
    /// <summary>
    /// Describes the components shipped beside this executable: source folder, required files,
    /// BuildId and relative Paths.
    /// </summary>
    private readonly ProductRuntimeLayout layout;
    /// <summary>
    /// Adapter runtime for current generations, rooted at root/adapters. It reads secrets through
    /// ReadCredential, imports new ones into their vault, and creates restricted directories.
    /// </summary>
    private readonly AdapterRuntime adapters;
    private readonly OnlineModelCatalog modelCatalog;
    /// <summary>
    /// Set by SyncModels when a key permission refresh fails. Inspect shows it only when the
    /// catalog has no notice of its own.
    /// </summary>
    private string? directoryNotice;
    /// <summary>
    /// Last package inspection. CheckClient, Inspect, Apply and the install paths refresh it;
    /// Prepare and EnsureCurrentCore read the package only when it is still null.
    /// </summary>
    private InstalledClient? installed;
    /// <summary>
    /// Persisted product state. Records are replaced with `with` copies, and SaveState writes the
    /// current value.
    /// </summary>
    private ProductState state;

    /// <summary>
    /// Reuses the release discovery's rule for which exceptions count as a metadata failure, so
    /// PrepareClient swallows the same set.
    /// </summary>
    private static bool MetadataFailure(Exception error) => ClientReleaseDiscovery.IsMetadataFailure(error);

    /// <summary>
    /// Reads the installed package and the newest published release, and records the release
    /// events. The return value pairs installed and published versions and says whether the latest
    /// was confirmed.
    /// </summary>
    public async Task<ClientCheck> CheckClient(CancellationToken token)
    {
        installed = await appx.Inspect(token);
        // Cleared before the network read, so a failed read leaves no stale release or version for
        // PrepareClient to use.
        checkedRelease = null;
        checkedVersion = null;
        using var http = PackageSources.CreateHttpClient(false);
        // A second client, created with the flag set to true, is passed to discovery next to the
        // plain one.
        using var proxy = PackageSources.CreateHttpClient(true);
        var check = await new ClientReleaseDiscovery(http, proxy).Read(token);
        checkedRelease = check.Package;
        checkedVersion = check.Version;
        // Events go into memory first. The journal writes below are best effort; IO or access
        // errors are dropped so the check result is still returned.
        foreach (var evidence in check.Events) events.Add(evidence);
        try
        {
            foreach (var evidence in check.Events)
                new OperationJournal(Path.Combine(root, "operations")).Append(evidence);
        }
        catch (Exception diagnosticError) when (diagnosticError is IOException or UnauthorizedAccessException)
        {
        }
        // A null installed or published version becomes a null string in the result.
        return new(installed.Found, installed.Version?.ToString(), checkedVersion?.ToString(), check.LatestConfirmed);
    }

    /// <summary>
    /// Installs or updates the client package. The client must be closed, runtime components are
    /// reserved first, and the result is verified by reading the package back.
    /// </summary>
    public async Task PrepareClient(bool update, IProgress<ProductProgress> progress, CancellationToken token)
    {
        AssertExited();
        // Reserve runs on the thread pool, so file copying does not block the caller; cancellation
        // is honored only before it starts.
        await Task.Run(new RuntimeComponents(layout.Source, Path.Combine(root, "runtime"),
            layout.Required, layout.IncludedFiles).Reserve, token);
        var transfer = new DownloadProgress();
        // Raw operation progress passes through DownloadProgress, which turns it into product
        // progress for the caller.
        var forwardedProgress = new ForwardProgress<OperationProgress>(p => progress.Report(transfer.Report(p)));
        using var http = PackageSources.CreateHttpClient(false);
        // Source loader given to PackageCache. With no checked version it returns every candidate
        // unchanged. Otherwise it keeps candidates at or above that version, adds the latest
        // release if it qualifies, and sorts newest first. Example: expected 1.5, candidates 1.4
        // and 1.6, latest 1.7 gives [1.7, 1.6].
        async Task<IReadOnlyList<PackageSource>> loadPackageSources(IProgress<OperationProgress> reportProgress, CancellationToken cancellation)
        {
            var candidates = await new PackageSources(http).Load(reportProgress, cancellation);
            var expected = checkedVersion;
            if (expected is null) return candidates;
            var acceptable = candidates.Where(candidate => candidate.Version >= expected).ToList();
            try
            {
                // Metadata failures from the official read are ignored unless cancellation was
                // requested, so the filtered candidates alone can still satisfy the check.
                var latest = checkedRelease ?? await new OfficialAppRelease(http).Read(cancellation);
                if (latest.Version >= expected) acceptable.Add(latest);
            }
            catch (Exception error) when (!cancellation.IsCancellationRequested && MetadataFailure(error))
            {
            }
            // Fails only when neither the candidates nor the latest release reach the checked
            // version.
            if (acceptable.Count == 0) throw new IOException("UPDATE_PACKAGE_NOT_AVAILABLE");
            return acceptable.OrderByDescending(s => s.Version).ToArray();
        }
        var cacheRoot = Path.Combine(root, "cache/codex");
        // Update mode is forced whenever CheckClient found a version, even if the caller passed
        // update = false.
        var outcome = await new InstallClient(appx,
            new PackageCache(cacheRoot, http, [], CodexMsixVerifier.VerifyOfficial, loadSources: loadPackageSources), appx, guard, appx.Preflight).Execute(
            home, update || checkedVersion is not null, forwardedProgress, token);
        // Maps the installer's running-client outcome to the same CLIENT_RUNNING code that
        // AssertExited throws.
        if (outcome.Code == "EXIT_REQUIRED_BEFORE_INSTALL") throw new InvalidOperationException("CLIENT_RUNNING");
        // Only these three outcome codes count as success; any other code becomes an IOException
        // carrying it.
        if (outcome.Code is not "ALREADY_INSTALLED" and not "INSTALLED_VERIFIED" and not "NO_NEWER_PACKAGE")
            throw new IOException(outcome.Code);
        // Read back with CancellationToken.None, so a cancellation arriving after installation
        // cannot skip the verification.
        installed = await appx.Inspect(CancellationToken.None);
        if (!installed.Ready) throw new IOException("INSTALL_READBACK_MISMATCH");
        if (checkedVersion is not null && installed.Version < checkedVersion) throw new IOException("UPDATE_VERSION_NOT_REACHED");
    }

    /// <summary>
    /// Returns false when the package is not ready. Otherwise it reports whether the registered
    /// client executable currently has a ready window, using one observer read with argument 0.
    /// </summary>
    public async Task<bool> IsClientOpen()
    {
        var appInstalled = await appx.InspectForRecovery(CancellationToken.None);
        if (!appInstalled.Ready) return false;
        using var observer = new ClientWindowObserver(OfficialClientActivation.RegisteredClient(appInstalled).Executable);
        return observer.Read(0).WindowReady;
    }
    /// <summary>
    /// Restarts adapter hosts for generations kept under home/.rentevik-next/generations, using a
    /// separate runtime rooted in the ManagerNext adapters folder. It returns how many generations
    /// failed, or 0 when that folder does not exist.
    /// </summary>
    private async Task<int> StartLegacyAdapters(Tomlyn.Model.TomlTable config, SavedPlan active, CancellationToken token)
    {
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "ManagerNext");
        var generations = Path.Combine(home, ".rentevik-next", "generations");
        ManagedPaths.RejectLinks(generations);
        if (!Directory.Exists(generations)) return 0;
        var failures = 0;
        // The secret reader accepts only vaults inside the legacy credentials or adapters folders.
        // The appended separator stops a sibling such as "credentialsX" from matching. Account and
        // group must match the pointer, and the entry's secret is blanked after being copied out.
        var runtime = new AdapterRuntime(Path.Combine(legacy, "adapters"), pointer =>
        {
            var vault = Path.GetFullPath(pointer.Vault);
            ManagedPaths.RejectLinks(vault);
            if (!new[] { "credentials", "adapters" }.Any(prefix => vault.StartsWith(Path.Combine(legacy, prefix) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new IOException("LEGACY_CREDENTIAL_PATH_NOT_OWNED");
            var entry = CredentialVault.ReadExact(vault, pointer.Reference, pointer.Revision);
            if (entry.Account != pointer.Account || entry.Group != pointer.Group) throw new IOException("CREDENTIAL_SCOPE_MISMATCH");
            var secret = entry.Secret;
            entry.Secret = "";
            return secret;
        }, (_, _) => throw new IOException("LEGACY_ADAPTER_TOKEN_MISSING"), directory =>
        {
            ManagedPaths.RejectLinks(directory); if (!Directory.Exists(directory)) throw new IOException("LEGACY_ADAPTER_TOKEN_MISSING");
        });
        // Null when config.toml has no model_providers table; every generation is then skipped at
        // the provider check.
        var providers = TomlValues.GetValueOrDefault(config, "model_providers") as Tomlyn.Model.TomlTable;
        foreach (var directory in Directory.EnumerateDirectories(generations))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var planFile = Path.Combine(directory, "plan.json");
                var bindingFile = Path.Combine(directory, "adapter.json");
                ManagedPaths.RejectLinks(planFile); ManagedPaths.RejectLinks(bindingFile);
                // Skips generations with a missing file, or with a plan over 4 MiB or a binding
                // over 64 KiB.
                if (!File.Exists(planFile) || !File.Exists(bindingFile) || new FileInfo(planFile).Length > 4 * 1024 * 1024 || new FileInfo(bindingFile).Length > 64 * 1024) continue;
                var plan = System.Text.Json.JsonSerializer.Deserialize<DeploymentPlan>(File.ReadAllBytes(planFile))!;
                var binding = System.Text.Json.JsonSerializer.Deserialize<AdapterRuntimeBinding>(File.ReadAllBytes(bindingFile))!;
                // A generation is used only if it needs an adapter host, its id equals its
                // directory name, and it targets this same home.
                if (plan?.Profile is null || plan.Route is null || binding is null || !plan.NeedsAdapterHost || plan.GenerationId != Path.GetFileName(directory) || !Path.GetFullPath(plan.TargetHome).Equals(Path.GetFullPath(home), StringComparison.OrdinalIgnoreCase)) continue;
                var provider = (providers is null ? null : TomlValues.GetValueOrDefault(providers, plan.Profile.ProviderId)) as Tomlyn.Model.TomlTable;
                if (provider is null || (TomlValues.GetValueOrDefault(provider, "base_url") as string)?.TrimEnd('/') != binding.Endpoint.ToString().TrimEnd('/')) continue;
                // The adapter executable comes from the active plan's runtime, not from the
                // generation being restarted.
                await runtime.Ensure(plan, binding, Path.Combine(active.Runtime, active.Paths.Adapter), token, "model-catalog-r1");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or
                     InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or System.Security.Cryptography.CryptographicException)
            { RecordHistoricalAdapterFailure(error); failures++; }
        }
        return failures;
    }
    /// <summary>
    /// One receipt per generation id marks that the provider binding migration finished.
    /// </summary>
    private string ProviderBindingReceipt(SavedPlan saved) => Path.Combine(root, "provider-migrations", saved.Plan.GenerationId + ".json");
    /// <summary>
    /// Readiness is decided by PreservedConversationHistory, with the receipt file's existence
    /// supplied as a callback.
    /// </summary>
    private bool ProviderBindingsReady(SavedPlan saved) => PreservedConversationHistory.Ready(saved,
        () => File.Exists(ProviderBindingReceipt(saved)));
    /// <summary>
    /// Lists history for provider aliases owned by earlier plans, leaving out the current provider
    /// id. It returns empty when there is no config or no such alias. The client must be closed,
    /// and the home lease is held throughout.
    /// </summary>
    private async Task<string[]> InspectProviderHistory(CancellationToken token)
    {
        AssertExited();
        using var lease = new HomeLease().Acquire(home);
        var config = Path.Combine(home, "config.toml");
        ManagedPaths.RejectLinks(config);
        if (!File.Exists(config)) return [];
        var model = Tomlyn.Toml.ToModel(File.ReadAllText(config));
        var owned = ProviderAliases.Find(Plans, home, model)
            .Where(id => id != ProviderIdentity.Id).ToHashSet(StringComparer.Ordinal);
        if (owned.Count == 0) return [];
        // Starting the thread client first makes sure the inspected Core is current; see
        // ConnectThreads.
        await using var client = await ConnectThreads(token);
        return await ProviderBindingMigration.Collect((cursor, cancellation) => client.List(owned, cursor, cancellation), token);
    }
    /// <summary>
    /// Refreshes the Core record if needed, then starts a thread client from state.Core's
    /// executable against this home.
    /// </summary>
    private async Task<CoreThreadClient> ConnectThreads(CancellationToken token)
    {
        await EnsureCurrentCore(token);
        return await CoreThreadClient.Start(state.Core!.Executable, home, token);
    }
    /// <summary>
    /// Built fresh on each call. It gets a connection factory, the root/conversation-switches
    /// directory, and AssertExited as its exit check.
    /// </summary>
    private ConversationContinuation Continuation() =>
        new(async cancellation => await ConnectThreads(cancellation),
            Path.Combine(root, "conversation-switches"), AssertExited);
    /// <summary>
    /// Finishes conversation switches left pending, under the home lease and only while the client
    /// is closed.
    /// </summary>
    private async Task RecoverConversations(CancellationToken token)
    {
        AssertExited();
        using var lease = new HomeLease().Acquire(home);
        await Continuation().RecoverPending(token);
    }
    public bool Demonstration => false;
    private string StateFile => Path.Combine(root, "state.json");
    private string Plans => Path.Combine(root, "plans");
    private string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    /// <summary>
    /// Its Inspected event is wired to RecordInspection in the constructor.
    /// </summary>
    private readonly WindowsAppx appx = new();
    private readonly AtomicDeploymentStore store = new();
    /// <summary>
    /// Concurrent bag, because diagnostics can be added from thread-pool work such as Commit.
    /// </summary>
    private readonly ConcurrentBag<DiagnosticEvent> events = new();
    public ProductModels Models { get; } = new();
    /// <summary>
    /// Order matters: root must be set before ReadState, and credentials before
    /// verifiedCredentials. The catalog is loaded before cached discovered models are added and GPT
    /// permissions are applied.
    /// </summary>
    public ConfiguratorService()
    {
        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "Configurator");
        appx.Inspected += RecordInspection;
        home = Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        // ReadState throws for an oversized state file, which makes construction fail.
        state = ReadState();
        credentials = new(Path.Combine(root, "credentials"));
        verifiedCredentials = new(credentials, ReadCredential, new ModelDirectoryVerifier(), Path.Combine(root, "key-verification.json"));
        guard = new(Path.Combine(root, "runtime"), CoreThreadClient.IsOwned);
        layout = new(AppContext.BaseDirectory);
        // Import writes the secret as one new vault entry. The directory callback rejects links,
        // then creates and restricts the folder.
        adapters = new(Path.Combine(root, "adapters"), ReadCredential, (pointer, secret) =>
            CredentialVault.ImportNew(pointer.Vault, [new() { Reference = pointer.Reference, Revision = pointer.Revision, Account = pointer.Account, Group = pointer.Group, Secret = secret }]),
            directory => { ManagedPaths.RejectLinks(directory); Directory.CreateDirectory(directory); ManagedPaths.Restrict(directory); });
        modelCatalog = new(root);
        modelCatalog.Load();
        Models.UseCatalog(modelCatalog.Current);
        // Model ids cached by an earlier SyncModels. Malformed JSON is ignored; other read errors
        // propagate.
        var directoryFile = Path.Combine(root, "model-directory.json");
        if (File.Exists(directoryFile))
        {
            try
            {
                Models.AddDiscovered(System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(directoryFile)) ?? []);
            }
            catch (System.Text.Json.JsonException) { }
        }
        // Applies the last verified GPT model permissions at startup.
        SyncGptPermissions();
    }
    /// <summary>
    /// A missing file or malformed JSON yields a default state, and so does a file that
    /// deserializes to null. A file over 16 MiB throws STATE_LIMIT instead.
    /// </summary>
    private ProductState ReadState()
    {
        ManagedPaths.RejectLinks(StateFile);
        if (!File.Exists(StateFile)) return new();
        if (new FileInfo(StateFile).Length > 16 * 1024 * 1024) throw new InvalidDataException("STATE_LIMIT");
        try { return System.Text.Json.JsonSerializer.Deserialize<ProductState>(File.ReadAllBytes(StateFile)) ?? new(); }
        catch (System.Text.Json.JsonException) { return new(); }
    }
    /// <summary>
    /// Writes to a uniquely named sibling file, then swaps it in with File.Replace, or File.Move
    /// when the target is new. The target is never rewritten in place.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        ManagedPaths.RejectLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix plus FileMode.CreateNew keeps concurrent writers from sharing one
        // temporary file.
        var temporary = path + ".next-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            System.Text.Json.JsonSerializer.Serialize(stream, value);
            // Flush(true) pushes the data to disk before the swap.
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
    /// <summary>
    /// Recreates and restricts root before every write, in case it was removed.
    /// </summary>
    private void SaveState() { Directory.CreateDirectory(root); ManagedPaths.Restrict(root); WriteJson(StateFile, state); }
    /// <summary>
    /// Null when no key has been saved for the role, for example "product/auto".
    /// </summary>
    private CredentialPointer? Pointer(string role) => credentials.Resolve("product/" + role);
    private readonly ProductCredentials verifiedCredentials;
    /// <summary>
    /// The vault must lie under root/credentials or root/adapters, and the exact revision is read.
    /// Account and group must match the pointer. The entry's secret is blanked after the value is
    /// copied out.
    /// </summary>
    private string ReadCredential(CredentialPointer pointer)
    {
        var vault = Path.GetFullPath(pointer.Vault);
        if (!new[] { "credentials", "adapters" }.Any(prefix => vault.StartsWith(Path.Combine(root, prefix) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("CREDENTIAL_PATH_NOT_OWNED");
        ManagedPaths.RejectLinks(vault);
        var entry = CredentialVault.ReadExact(vault, pointer.Reference, pointer.Revision);
        if (entry.Account != pointer.Account || entry.Group != pointer.Group) throw new InvalidDataException("CREDENTIAL_SCOPE_MISMATCH");
        var secret = entry.Secret;
        entry.Secret = "";
        return secret;
    }
    /// <summary>
    /// Defaults used when no options were saved: client summary off, default prompt, default vision
    /// model, native search for GPT.
    /// </summary>
    public AdvancedOptions ReadOptions() => state.Options ?? new(false, default, VisionModels.Default, SearchMode.NativeForGpt);
    /// <summary>
    /// Builds the status shown to the user. It re-inspects the package and reads config.toml, and
    /// when a plan is active it refreshes `state` in memory only, without SaveState.
    /// </summary>
    public async Task<ProductStatus> Inspect()
    {
        installed = await appx.Inspect(CancellationToken.None);
        var config = Path.Combine(home, "config.toml");
        var hasConfig = File.Exists(config);
        string? current = null;
        bool configured = false, needsApply = false;
        if (hasConfig)
        {
            var model = Tomlyn.Toml.ToModel(File.ReadAllText(config));
            // The model counts as current only if it is a string that appears among the known
            // models.
            current = model.TryGetValue("model", out var value) && value is string id
                && Models.All.Any(x => x.Id == id) ? id : null;
            var active = ProductRecovery.FindActive(Plans, home, model);
            if (active is not null)
            {
                // Reapply is needed when the provider binding receipt is missing or preserved
                // history still requires an apply.
                needsApply = !ProviderBindingsReady(active.Value.Saved) || PreservedConversationHistory.RequiresApply(active.Value.Saved);
                current = (string)model["model"];
                state = state with
                {
                    ActivePlan = active.Value.File,
                    AppliedModel = current,
                    Runtime = active.Value.Saved.Runtime,
                    Paths = active.Value.Saved.Paths,
                    Options = active.Value.Saved.Options ?? state.Options,
                    Build = active.Value.Saved.Build ?? state.Build
                };
                configured = current == state.AppliedModel;
            }
        }
        // The last flag is true only for a configured home that needs reapplying: pending
        // migration, incompatible launch runtime, a Core version differing from the installed
        // package, or a changed catalog entry.
        return new(installed.Found, configured, current, Pointer("gpt") is not null, Pointer("auto") is not null, guard.Inspect(home) != ClientActivity.Absent, hasConfig,
            modelCatalog.Notice ?? directoryNotice ?? (installed.Found && !installed.FullHealthReadback
                ? "已确认官方安装和程序文件；Windows 详细健康查询暂不可用。" : null), installed.Version?.ToString(),
            configured && (needsApply || !LaunchRuntimeCompatible() || state.CorePackageVersion != installed.Version?.ToString() || ModelConfigurationChanged()));
    }
    /// <summary>
    /// Runs a catalog refresh and the image updater repair at the same time. Any failure, including
    /// cancellation during the work, is recorded as OPTIONAL_MAINTENANCE_FAILED instead of thrown,
    /// and journal errors from that record are dropped.
    /// </summary>
    public async Task MaintainOptional(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var refresh = RefreshCatalog(false, token);
        var repair = ImageUpdaterRepair.Run(Path.Combine(layout.Source, layout.Paths.ImageSkill), token);
        try { await Task.WhenAll(refresh, repair); }
        catch (Exception error)
        {
            try { RecordFailure(new IOException("OPTIONAL_MAINTENANCE_FAILED", error)); }
            catch (Exception journal) when (journal is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Verifies and stores both keys, then reapplies GPT model permissions from the new
    /// verification.
    /// </summary>
    public async Task SaveKeys(string gpt, string auto,
        CancellationToken cancellation = default)
    {
        await verifiedCredentials.Save(gpt, auto, cancellation);
        SyncGptPermissions();
    }
    /// <summary>
    /// If the verified models cannot be read, permissions fall back to null.
    /// </summary>
    private void SyncGptPermissions()
    {
        try { Models.UseGptPermissions(verifiedCredentials.VerifiedModels("gpt")); }
        catch (InvalidOperationException) { Models.UseGptPermissions(null); }
    }
    /// <summary>
    /// Refreshes the catalog (its errors propagate), then the models allowed for each saved key.
    /// GPT results set permissions; auto results replace the discovered list and are saved for the
    /// constructor to reload. Roles whose refresh fails are listed in directoryNotice.
    /// </summary>
    private async Task SyncModels(bool force, CancellationToken cancellation = default)
    {
        await RefreshCatalog(force, cancellation);
        var failed = new List<string>();
        foreach (var role in new[] { "gpt", "auto" })
        {
            if (Pointer(role) is null) continue;
            try
            {
                var discovered = await verifiedCredentials.Refresh(role, cancellation);
                if (role == "gpt") Models.UseGptPermissions(discovered);
                else
                {
                    Models.ReplaceDiscovered(discovered);
                    WriteJson(Path.Combine(root, "model-directory.json"), discovered);
                }
            }
            catch (Exception error) when (error is IOException or
                      HttpRequestException or InvalidOperationException)
            {
                // A failed role keeps its previous permissions or discovered list, because nothing
                // is replaced on failure.
                failed.Add(role == "gpt" ? "GPT" : "Auto");
                events.Add(new(DateTimeOffset.UtcNow, "ModelDirectory", "MODEL_DIRECTORY_REFRESH_FAILED"));
            }
        }
        // Example: both roles failing gives "GPT、Auto" before the notice text; with no failure the
        // notice is cleared.
        directoryNotice = failed.Count == 0 ? null
            : string.Join("、", failed) + " Key 权限刷新失败，暂用上次结果；最新权限尚未确认。";
    }
    private async Task RefreshCatalog(bool force, CancellationToken token)
    {
        await modelCatalog.Refresh(force, token);
        Models.UseCatalog(modelCatalog.Current);
    }
    /// <summary>
    /// False when no model was applied, the plan file is gone, or the catalog lacks the model. True
    /// when the catalog marks the model not ready, or when the saved policy revision differs from
    /// the catalog revision.
    /// </summary>
    private bool ModelConfigurationChanged()
    {
        if (state.AppliedModel is not { } modelId || state.ActivePlan is not { } activePlan ||
            !File.Exists(activePlan)) return false;
        var model = modelCatalog.Current?.Find(modelId);
        if (model is null) return false;
        var saved = System.Text.Json.JsonSerializer.Deserialize<SavedPlan>(File.ReadAllBytes(activePlan));
        if (!model.Ready) return true;
        return saved?.Plan.ModelPolicy?.Revision != model.Revision;
    }
    /// <summary>
    /// Always syncs before returning; refresh only decides whether the catalog refresh is forced.
    /// </summary>
    public async Task<IReadOnlyList<ProductModel>> Discover(bool refresh)
    {
        await SyncModels(refresh, default);
        return Models.All;
    }
    /// <summary>
    /// Throws CLIENT_RUNNING whenever the guard sees any client activity in this home.
    /// </summary>
    private void AssertExited()
    {
        if (guard.Inspect(home) != ClientActivity.Absent) throw new InvalidOperationException("CLIENT_RUNNING");
    }
    /// <summary>
    /// True only when runtime and paths are recorded and all six files exist under the runtime:
    /// auth, tools, search, adapter, the localization launcher and the configurator executable.
    /// </summary>
    private bool RuntimePresent() => state.Runtime is not null && state.Paths is not null &&
        new[] { state.Paths.Auth, state.Paths.Tools, state.Paths.Search, state.Paths.Adapter,
            Path.Combine(state.Paths.Localization, "RenteVik-Codex-Launcher.exe"),
            "RenteVik.Configurator.exe" }.All(file => File.Exists(Path.Combine(state.Runtime, file)));
    /// <summary>
    /// Brings runtime components, the client package, the Core record and the image skill up to
    /// date before Commit. Components are reserved before a possible install and completed after
    /// it.
    /// </summary>
    private async Task Prepare(ProductModel model, IProgress<ProductProgress> progress, CancellationToken token)
    {
        RuntimeComponents? reserved = null;
        // Reserved only when components are missing or the shipped build differs from the recorded
        // one.
        if (!RuntimePresent() || state.Build != layout.BuildId)
        {
            reserved = new(layout.Source, Path.Combine(root, "runtime"),
                layout.Required, layout.IncludedFiles);
            await Task.Run(reserved.Reserve, token);
        }
        var transfer = new DownloadProgress();
        var forwardedProgress = new ForwardProgress<OperationProgress>(p => progress.Report(transfer.Report(p)));
        if (installed is null) installed = await appx.Inspect(token);
        if (!installed.Found)
        {
            using var http = PackageSources.CreateHttpClient(false);
            var cache = new PackageCache(Path.Combine(root, "cache/codex"), http, [], CodexMsixVerifier.VerifyOfficial,
                loadSources: new PackageSources(http).Load);
            // Installs only when the package is absent; update mode is off. Unlike PrepareClient,
            // a failing code surfaces as InvalidOperationException.
            var outcome = await new InstallClient(appx, cache, appx, guard, appx.Preflight).Execute(
                home, false, forwardedProgress, token);
            if (outcome.Code is not "ALREADY_INSTALLED" and not "INSTALLED_VERIFIED" and not "NO_NEWER_PACKAGE")
                throw new InvalidOperationException(outcome.Code);
            installed = await appx.Inspect(token);
        }
        progress.Report(new(2, "正在准备配置"));
        if (reserved is not null)
        {
            // Ensure returns the runtime directory. It is saved together with the layout paths and
            // build before the Core step runs.
            var runtime = await Task.Run(reserved.Ensure, token);
            state = state with { Runtime = runtime, Paths = layout.Paths, Build = layout.BuildId };
            SaveState();
        }
        await EnsureCurrentCore(token);
        // The resolved metadata is not used here; Commit resolves it again.
        ProductModels.ResolveMetadata(model, state.Core!.Json);
        var authPointer = Pointer("auto");
        if (authPointer is null) throw new InvalidOperationException("AUTO_KEY_REQUIRED");
        // The updater image skill must be current before model configuration.
        // Otherwise the installed skill can contain only the previous provider and
        // would overwrite a freshly saved provider during its own initialization.
        if (state.ImageCredentialRevision != authPointer.Revision || state.ImageBuild != state.Build)
        {
            // The skill gets the auto key's secret. Progress is shown at stage 2 with a fixed
            // message.
            var imageSkill = await new ImageSkillSupport(Path.Combine(state.Runtime!, state.Paths!.ImageSkill), Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), ImageSkillSupport.DefaultCredentialPath).EnsureForConfigurator(ReadCredential(authPointer), new ForwardProgress<OperationProgress>(_ => progress.Report(new(2, "正在配置内置工具"))));
            if (imageSkill.PreservedConflict is { } conflict)
                events.Add(new(DateTimeOffset.UtcNow, "ImageSkill", "IMAGE_SKILL_PRESERVED_CONFLICT", Failure: conflict));
            else if (imageSkill.BackupDirectory is not null) events.Add(new(DateTimeOffset.UtcNow, "ImageSkill", "IMAGE_SKILL_INSTALLED_WITH_BACKUP"));
            // Recording the revision and build stops this step from repeating until the auto key
            // or the build changes.
            state = state.WithImageSetup(authPointer.Revision, imageSkill);
            SaveState();
        }
    }
    /// <summary>
    /// Re-reads the Core catalog when NeedsCoreRead is true or the recorded executable is gone, and
    /// saves the result with the package version it came from.
    /// </summary>
    private async Task EnsureCurrentCore(CancellationToken token)
    {
        if (installed is null) installed = await appx.Inspect(token);
        // Finding the Core path is not enough: an app update can add/remove models
        // without changing the Core itself. Keep the package-version tag coupled to
        // the inspected catalog that last committed a model choice.
        if (!NeedsCoreRead(state, installed) && File.Exists(state.Core!.Executable)) return;
        var relocated = new InstalledCoreRuntime(Path.Combine(root, "core-runtime"));
        // The reader gets one candidate: the Core copied into root/core-runtime from the installed
        // package.
        var reader = new CoreCatalogReader(() => [], Path.Combine(root, "core-inspection"),
            async cancellation => (IReadOnlyList<string>)[await relocated.Prepare(installed, cancellation)], null, "core_candidate");
        // The new state is built on a copy and assigned only after the read succeeds, so a failed
        // read leaves `state` untouched.
        var updated = state with { };
        updated = updated with { Core = await reader.Read(token) };
        updated = updated with { CorePackageVersion = installed.Version.ToString() };
        state = updated;
        SaveState();
    }
    /// <summary>
    /// True when no Core is recorded, the package is not ready, or versions differ. Example:
    /// recorded "1.2" with installed "1.3" returns true.
    /// </summary>
    public static bool NeedsCoreRead(ProductState state, InstalledClient installed)
        => state.Core is null || !installed.Ready || state.CorePackageVersion != installed.Version.ToString();
    /// <summary>
    /// Applies a model choice. It validates options and the model, requires a closed client and the
    /// profile home, checks keys, runs Prepare when anything is stale, commits through the history
    /// migration, then sets reasoning display and desktop entries, whose failures become warnings.
    /// </summary>
    public async Task<ProductApplyResult> Apply(string modelId, AdvancedOptions options, IProgress<ProductProgress> progress, CancellationToken token)
    {
        options.Validate();
        await modelCatalog.Refresh(false, token);
        Models.UseCatalog(modelCatalog.Current);
        var model = Models.Get(modelId);
        ProductModels.RequireContext(model);
        AssertExited();
        installed = await appx.Inspect(token);
        // Pending conversation switches are finished before a new generation is committed.
        if (Continuation().HasPending()) await RecoverConversations(token);
        var officialCodex = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        // Compares through ManagedPaths.Home, so a CODEX_HOME pointing elsewhere stops Apply with
        // PACKAGED_APP_HOME_NOT_VERIFIED.
        if (!ManagedPaths.Home(home).Equals(ManagedPaths.Home(officialCodex), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("PACKAGED_APP_HOME_NOT_VERIFIED");
        progress.Report(new(installed?.Found == true ? 2 : 0, "正在检查所需 Key", null, true));
        // Tries to import a GPT key from the existing client configuration before requiring one.
        if (Pointer("gpt") is null) await ImportR14Gpt(token);
        if (Pointer("gpt") is null) throw new InvalidOperationException("GPT_KEY_REQUIRED");
        if (Pointer("auto") is null) throw new InvalidOperationException("AUTO_KEY_REQUIRED");
        installed ??= await appx.Inspect(token);
        try
        {
            // Full setup verification runs for online catalog models, when no client is installed,
            // or when nothing was applied yet.
            await verifiedCredentials.Ensure(
                model, token,
                setup: model.Online is not null || !installed.Found ||
                    state.ActivePlan is null);
        }
        finally { SyncGptPermissions(); }
        if (VisionModels.NeedsBridge(model)) verifiedCredentials.EnsureVision(options.VisionModel);
        // Conditions mirror what Prepare refreshes: runtime files, Core record, build, image
        // credential revision, image build and package readiness.
        if (!RuntimePresent() || NeedsCoreRead(state, installed) || state.Build != layout.BuildId ||
            state.ImageCredentialRevision != Pointer("auto")!.Revision ||
            state.ImageBuild != state.Build || !installed.Ready)
            await Prepare(model, progress, token);
        token.ThrowIfCancellationRequested();
        // Checked again because Prepare can take long enough for the client to be started.
        AssertExited();
        var configurationStartedAt = Stopwatch.StartNew();
        progress.Report(new(2, "正在检查旧会话兼容性", null, true));
        // The history helper receives InspectProviderHistory and a commit callback taking a
        // conversation count. Commit runs on the thread pool with CancellationToken.None, so the
        // caller's token cannot stop it once started.
        var preservedConversations = await PreservedConversationHistory.Apply(
            InspectProviderHistory, count =>
            {
                progress.Report(new(2, "正在应用所选模型"));
                return Task.Run(() => Commit(modelId, options, count), CancellationToken.None);
            }, token);
        string? providerWarning = null;
        // Runs for non-native models unless their reasoning entry has an empty Values array; a
        // null lookup result also passes this pattern.
        if (!model.Native && (model.Online?.Reasoning ?? ModelReasoningCatalog.Find(model.Id)) is not { Values.Length: 0 })
        {
            try
            {
                // A false return means the client's effort setting was not recognized; the
                // configuration stays committed and only a warning is returned.
                if (!AppEffortPreferences.Ensure(home, installed.Executable!, model.Choice.Efforts, AssertExited))
                {
                    providerWarning = "模型已配置；当前 Codex 的思考档位显示设置方式尚未识别，请在 Codex 设置中检查允许显示的档位。";
                    events.Add(new(DateTimeOffset.UtcNow, "ReasoningDisplay", "APP_EFFORT_SETTING_UNSUPPORTED",
                        CoreVersion: installed.Version?.ToString()));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                             or InvalidOperationException)
            {
                providerWarning = "模型已配置；思考档位显示设置未能更新。请完全退出 Codex 后重试，或导出诊断。";
                events.Add(new(DateTimeOffset.UtcNow, "ReasoningDisplay", "APP_EFFORT_UPDATE_PENDING",
                    Failure: Failures.Describe(error, "Configurator", "ReasoningDisplay")));
            }
        }
        try
        {
            // The shortcut warning is used only when no earlier warning was set.
            var shortcutWarning = DesktopEntries.Ensure(Desktop, state.Runtime!, installed.Executable!,
                path => IsManagedCommand(path, Path.Combine(state.Runtime!, "RenteVik.Configurator.exe")), Path.Combine(root, "icons"));
            providerWarning ??= shortcutWarning;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            providerWarning = "模型已配置；桌面入口暂未创建成功，可从配置器打开 Codex。";
            // Shortcut placement is a comfort feature, not a model-configuration
            // prerequisite; retain its diagnosis without misreporting a bad save.
            events.Add(new(DateTimeOffset.UtcNow, "Shortcut", "SHORTCUT_CREATE_FAILED"));
        }
        progress.Report(new(3, "配置已完成", 1.0));
        // Blank warnings are dropped and the rest joined by newlines; the result message is null
        // when none remain.
        var warnings = new[] { PreservedConversationHistory.Notice(preservedConversations), state.ImageNotice(),
            providerWarning }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        return new(modelId, configurationStartedAt.ElapsedMilliseconds, warnings.Length == 0 ? null : string.Join("\n", warnings));
    }
    /// <summary>
    /// Imports OPENAI_API_KEY from auth.json as the GPT key, only when config.toml's active
    /// provider has an https base_url on host rentevik.example. Anything else returns without
    /// change.
    /// </summary>
    private async Task ImportR14Gpt(CancellationToken token)
    {
        var configPath = Path.Combine(home, "config.toml");
        var authPath = Path.Combine(home, "auth.json");
        if (!File.Exists(configPath) || !File.Exists(authPath)) return;
        var config = Tomlyn.Toml.ToModel(File.ReadAllText(configPath));
        if (TomlValues.GetValueOrDefault(config, "model_provider") is not string provider ||
            TomlValues.GetValueOrDefault(config, "model_providers") is not Tomlyn.Model.TomlTable providers ||
            TomlValues.GetValueOrDefault(providers, provider) is not Tomlyn.Model.TomlTable current ||
            TomlValues.GetValueOrDefault(current, "base_url") is not string text || !Uri.TryCreate(text, UriKind.Absolute, out var endpoint) ||
            endpoint.Host != "rentevik.example" || endpoint.Scheme != "https") return;
        // Reading the official OpenAI key is only a migration bridge. Persist it
        // in the Configurator-owned verified Key store; do not copy it back into
        // Codex auth.json.
        ManagedPaths.RejectLinks(authPath);
        using var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(authPath));
        // The value is saved only when CredentialInput reports no error for it; the auto key is
        // passed as null.
        if (saved.RootElement.TryGetProperty("OPENAI_API_KEY", out var openaiKey) &&
            openaiKey.GetString() is { } secret && CredentialInput.Error("local-user", secret, true) is null)
            await verifiedCredentials.Save(secret, null, token);
    }
    /// <summary>
    /// Builds the plan and file set for a new generation, saves the plan, and commits the
    /// configuration under the home lease. It updates state afterward. Runs on the thread pool from
    /// Apply.
    /// </summary>
    private void Commit(string modelId, AdvancedOptions options, int preservedConversations)
    {
        var model = Models.Get(modelId);
        var choice = ProductModels.ResolveMetadata(model, state.Core!.Json);
        // Null-forgiving is backed by Apply's key checks.
        var gpt = Pointer(model.KeyRole)!;
        var auto = Pointer("auto")!;
        // Generation id is "g-" plus 32 hex digits; it names the generation directory and the plan
        // file.
        var generation = "g-" + Guid.NewGuid().ToString("N");
        var provider = ProviderIdentity.Id;
        // Remote compaction only for native models without the client-summary option; every other
        // case uses client summary.
        var compact = model.Native && !options.ClientSummary ? CompactionPolicy.Remote : CompactionPolicy.ClientSummary;
        var gptBinding = new CredentialBinding(gpt.Reference, gpt.Revision, gpt.Account, gpt.Group, true, true, false, []);
        var authBinding = new CredentialBinding(auto.Reference, auto.Revision, auto.Account, auto.Group, true, true, false, []);
        var profile = new ModelProfile(model.Id, "product-r1", model.Id, model.Name, "rentevik-v1", new Uri("https://rentevik.example/v1"), provider, CodexConfigPlanner.ProviderDisplayName(state.Core!.Version, compact),
            gpt.Reference, gpt.Group, choice.ContextWindow, choice.CompactAt, choice.OutputReserve, choice.Efforts, choice.DefaultEffort, compact, [])
        { NativeImages = choice.SupportsImages, SummaryPrompt = options.Prompt };
        var plan = new DeploymentPlan("run-" + Guid.NewGuid().ToString("N"), generation, home, state.Core!.Version, profile,
            choice.Route, choice.DefaultEffort, RunPurpose.AcceptedRuntime, gptBinding, authBinding,
            false, false) { Vision = VisionModels.NeedsBridge(model) ? new AuxiliaryVisionPlan(options.VisionModel, "aux-vision-r1") : null, ModelPolicy = model.Online?.RuntimePolicy };
        // One snapshot of the current config feeds the effort choice, the previous configuration,
        // alias discovery and the change's base.
        var existing = AtomicDeploymentStore.Capture(home);
        // The effective effort comes from the existing config when present, otherwise from an
        // empty table.
        plan = plan with { Effort = ProductConfiguration.EffectiveEffort(existing.Exists
                ? Tomlyn.Toml.ToModel(System.Text.Encoding.UTF8.GetString(existing.Content.AsSpan())) : [], profile) };
        // An adapter binding is created only when the plan needs an adapter host.
        var adapter = plan.NeedsAdapterHost ? adapters.Create(plan, gpt) : null;
        var generationDirectory = ManagedPaths.Generation(home, generation);
        var currentCatalog = Path.Combine(generationDirectory, "catalog.json");
        var previousConfiguration = Tomlyn.Toml.ToModel(existing.Exists ? System.Text.Encoding.UTF8.GetString(existing.Content.AsSpan()) : "");
        // The catalog is part of the exact and reversible file set; read the
        // retained snapshot before replacing the generation directory.
        var retainedCatalog = existing.Exists ? ProductRecovery.ReadRetainedCatalog(home, previousConfiguration) : null;
        var discoveryAliases = existing.Exists ? ProviderAliases.Find(Plans, home, previousConfiguration, command =>
            IsManagedCommand(command, Path.Combine(state.Runtime!, state.Paths!.Auth))).ToArray() : [];
        // Stops here unless the previous provider entry is owned by this product or absent.
        ProviderIdentity.RequireOwnedOrAbsent(previousConfiguration, discoveryAliases);
        // Allows a tool path to be replaced when it is a managed command, or when
        // ManagedToolMigration accepts it against the two runtime roots. The second path logs an
        // event with the outcome.
        bool canReplaceTool(string previous, string next)
        {
            if (IsManagedCommand(previous, next)) return true;
            var recovered = ManagedToolMigration.CanReplace(previous, next, state.Runtime!, [
                Path.Combine(root, "runtime"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "ManagerNext", "runtime")]);
            var code = recovered ? "MANAGED_TOOL_REFERENCE_RECOVERED" : "TOOL_REFERENCE_NOT_OWNED";
            var details = new FailureDetails(code, "Configurator", "MigrateTools", "None", "0x00000000", null,
                File.Exists(previous) ? "PREVIOUS_FILE_PRESENT" : "PREVIOUS_FILE_MISSING", null,
                Path.GetFileName(next) == "RenteVik.Next.Tools.exe" ? "threads" : "search_or_vision", null, null);
            events.Add(new(DateTimeOffset.UtcNow, "MigrateTools", code, Failure: details));
            return recovered;
        }
        var configurationWithProvider = ProductConfiguration.Build(
            existing, plan, state.Core!, gpt, auto, currentCatalog, state.Runtime!, state.Paths!, adapter,
            canReplaceTool, retainedCatalog, discoveryAliases,
            model.Native ? verifiedCredentials.VerifiedModels("gpt") : null, options.Search);
        // The change holds the new config bytes plus catalog.json and plan.json for the generation
        // directory.
        var change = new ConfigurationChange(home, generation, existing,
            System.Text.Encoding.UTF8.GetBytes(configurationWithProvider.Config).ToImmutableArray(),
            [
                new("catalog.json", System.Text.Encoding.UTF8.GetBytes(configurationWithProvider.Catalog).ToImmutableArray()),
                new("plan.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(plan).ToImmutableArray())
            ]);
        Directory.CreateDirectory(Plans);
        ManagedPaths.Restrict(Plans);
        var savedPlan = new SavedPlan(plan, adapter, state.Runtime!, state.Paths!, options, state.Build!, discoveryAliases,
            1, true, preservedConversations);
        var planFile = Path.Combine(Plans, generation + ".json");
        // The saved plan is written before the configuration commit runs.
        WriteJson(planFile, savedPlan);
        // Import earlier-validated Key material only if this exact committed
        // route later needs the local adapter.
        var outcome = new ApplyConfiguration(new HomeLease(), guard, store).Execute(change, () =>
        {
            if (adapter is not null) adapters.Prepare(plan, adapter);
        });
        if (!outcome.Committed) throw new InvalidOperationException(outcome.Code);
        state = state with { AppliedModel = modelId, ActivePlan = planFile, Options = options };
        // The configuration is already committed here, so a state save failure is wrapped as
        // CONFIG_COMMITTED_STATE_PENDING instead of passing as a plain IO error.
        try { SaveState(); }
        catch (IOException error) { throw new IOException("CONFIG_COMMITTED_STATE_PENDING", error); }
        events.Add(new(DateTimeOffset.UtcNow, "Apply", "CONFIG_COMMITTED", Model: modelId));
    }
    /// <summary>
    /// True when file sits in a "runtime-*" folder under one of two runtime roots and next lies
    /// under state.Runtime with the same file name. That folder's complete.json must have Version 1
    /// and list the file's relative path with its exact size. Every listed error returns false.
    /// </summary>
    private bool IsManagedCommand(string file, string next)
    {
        try
        {
            var roots = new[] {
                Path.Combine(root, "runtime"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "ManagerNext", "runtime") };
            var full = Path.GetFullPath(file); ManagedPaths.RejectLinks(full);
            if (!Path.GetFullPath(next).StartsWith(state.Runtime + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).Equals(
                    Path.GetFileName(next), StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var runtimeRoot in roots)
            {
                if (!full.StartsWith(runtimeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                // Example: root/runtime/runtime-a1/tools/x.exe gives parts[0] "runtime-a1" and
                // component "tools/x.exe".
                var parts = Path.GetRelativePath(runtimeRoot, full).Split(Path.DirectorySeparatorChar);
                // Fewer than two parts means the file sits directly in the runtime root, outside
                // any runtime folder.
                if (parts.Length < 2 || !parts[0].StartsWith("runtime-", StringComparison.Ordinal)) return false;
                var manifestPath = Path.Combine(runtimeRoot, parts[0], "complete.json");
                ManagedPaths.RejectLinks(manifestPath);
                if (!File.Exists(manifestPath) || !File.Exists(full) || new FileInfo(manifestPath).Length > 1048576) return false;
                using var manifest = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(manifestPath));
                var component = Path.GetRelativePath(Path.Combine(runtimeRoot, parts[0]), full).Replace('\\', '/');
                return manifest.RootElement.GetProperty("Version").GetInt32() == 1
                    && manifest.RootElement.GetProperty("Files").EnumerateArray().Any(x =>
                        x.GetProperty("Path").GetString()!.Replace('\\', '/').Equals(component, StringComparison.OrdinalIgnoreCase)
                        && x.GetProperty("Size").GetInt64() == new FileInfo(full).Length);
            }
            // Reached when the file is under neither root.
            return false;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException
                 or UnauthorizedAccessException or ArgumentException or KeyNotFoundException or InvalidOperationException
                 or NotSupportedException or FormatException) { return false; }
    }

    public Task<ProductLaunchResult> Launch(IProgress<ProductProgress> progress, CancellationToken token) => LaunchCore(progress, token, false);

    public Task<ProductLaunchResult> LaunchWithoutLocalization(IProgress<ProductProgress> progress, CancellationToken token) => LaunchCore(progress, token, true);

    /// <summary>
    /// Launches the configured client. It holds the launch lock and requires config.toml and an
    /// active plan, refusing when the catalog or runtime is not ready. The adapter start runs as a
    /// required launch step; a result with the default state then starts retained recovery.
    /// </summary>
    private async Task<ProductLaunchResult> LaunchCore(IProgress<ProductProgress> progress, CancellationToken token, bool withoutLocalization)
    {
        Directory.CreateDirectory(root);
        using var lease = AcquireLaunchLease();
        var installed = await appx.Inspect(token);
        // A missing config.toml throws from ReadAllText.
        var configuration = Tomlyn.Toml.ToModel(File.ReadAllText(Path.Combine(home, "config.toml")));
        var active = ProductRecovery.FindActive(Plans, home, configuration)?.Saved
            ?? throw new InvalidOperationException("CONFIGURATION_REQUIRED");
        var model = modelCatalog.Current?.Find(active.Plan.Profile.ModelId);
        // A model absent from the catalog passes; only a catalog entry marked not ready stops the
        // launch.
        if (model is not null && !model.Ready) throw new IOException("MODEL_CATALOG_NOT_READY");
        if (PreservedConversationHistory.RequiresApply(active) || !ProviderBindingsReady(active)
            || !ProductLaunchCompatibility.Accepts(active, Path.Combine(root, "runtime")))
            throw new IOException("APPLY_UPDATED_CONFIGURATOR_REQUIRED");
        var result = await PrepareAndActivate(installed, Path.Combine(active.Runtime, active.Paths.Localization), withoutLocalization, progress, token, required: async cancellation =>
        {
            if (active.Adapter is not null)
            {
                // The retained adapter must match this home and configuration before it is
                // started.
                if (!RetainedAdapterLaunch.Matches(active, home, configuration)) throw new IOException("ADAPTER_SCOPE_MISMATCH");
                await adapters.Ensure(active.Plan, active.Adapter, Path.Combine(active.Runtime, active.Paths.Adapter), cancellation, "model-catalog-r1");
            }
        });
        if (result.State == default) StartRetainedRecovery();
        return result;
    }
    /// <summary>
    /// Exclusive lock on root/launch.lock, held until the caller disposes it. Windows sharing or
    /// lock violations (32, 33) become LAUNCH_ALREADY_IN_PROGRESS.
    /// </summary>
    private FileStream AcquireLaunchLease()
    {
        var lockFile = Path.Combine(root, "launch.lock");
        try { return new(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) when ((error.HResult & 0xffff) is 32 or 33) { throw new IOException("LAUNCH_ALREADY_IN_PROGRESS"); }
    }
    /// <summary>
    /// Any IO, access or JSON error reading the active plan counts as incompatible.
    /// </summary>
    private bool LaunchRuntimeCompatible()
    {
        try
        {
            return state.ActivePlan is { } file && File.Exists(file) &&
                ProductLaunchCompatibility.Accepts(System.Text.Json.JsonSerializer.Deserialize<SavedPlan>(File.ReadAllBytes(file)), Path.Combine(root, "runtime"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return false; }
    }
    /// <summary>
    /// Starts this executable again with --restore-retained and no window, then drops the handle
    /// without waiting. Start failures are recorded only.
    /// </summary>
    private void StartRetainedRecovery()
    {
        try
        {
            // The retained local front door follows Codex's normal relaunch, not
            // the Configurator lifetime. Recovery has its own short-lived locks.
            var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add("--restore-retained");
            System.Diagnostics.Process.Start(start)?.Dispose();
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception) { RecordHistoricalAdapterFailure(error); }
    }
    /// <summary>
    /// Serialized by an exclusive lock on root/retained.lock. It starts retained adapters and then
    /// legacy ones for a compatible active plan. Every error is recorded, never thrown.
    /// </summary>
    public async Task RestoreRetained(CancellationToken token)
    {
        Directory.CreateDirectory(root);
        try
        {
            using var serialized = new FileStream(Path.Combine(root, "retained.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var configuration = Tomlyn.Toml.ToModel(File.ReadAllText(Path.Combine(home, "config.toml")));
            var active = ProductRecovery.FindActive(Plans, home, configuration)?.Saved
                ?? throw new IOException("CONFIGURATION_REQUIRED");
            // An incompatible runtime ends quietly with no adapters started.
            if (!ProductLaunchCompatibility.Accepts(active, Path.Combine(root, "runtime"))) return;
            await RetainedAdapterLaunch.Start(Plans, home, configuration, active,
                (saved, cancellation) => adapters.Ensure(saved.Plan, saved.Adapter!,
                    Path.Combine(active.Runtime, active.Paths.Adapter), cancellation, "model-catalog-r1"), RecordHistoricalAdapterFailure, token, false);
            await StartLegacyAdapters(configuration, active, token);
        }
        catch (Exception error) { RecordHistoricalAdapterFailure(error); }
    }
    /// <summary>
    /// Adds the event in memory first; a journal that cannot be written is ignored.
    /// </summary>
    private void RecordHistoricalAdapterFailure(Exception error)
    {
        var evidence = new DiagnosticEvent(DateTimeOffset.UtcNow, "RetainedAdapter", "HISTORICAL_ADAPTER_UNAVAILABLE",
            Failure: Failures.Describe(error, "Configurator", "RetainedAdapter"));
        events.Add(evidence);
        try { new OperationJournal(Path.Combine(root, "operations")).Append(evidence); }
        catch (Exception journalError) when (journalError is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Every package inspection is kept with the other diagnostics; a journal that cannot be
    /// written never fails the inspection itself.
    /// </summary>
    private void RecordInspection(DiagnosticEvent evidence)
    {
        events.Add(evidence);
        try { new OperationJournal(Path.Combine(root, "operations")).Append(evidence); }
        catch (Exception journalError) when (journalError is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// A direct launch needs no localization; otherwise the launcher in the given components
    /// prepares the connection and reports its state.
    /// </summary>
    private async Task<LocalizationState?> PrepareLocalization(string components, bool withoutLocalization,
        Action<OperationProgress> progress, CancellationToken token) => withoutLocalization ? null
        : await new LocalizationSupport(components, Path.Combine(root, "localization-status"))
            .Prepare(new ForwardProgress<OperationProgress>(progress), token);
    /// <summary>
    /// Unlike the other recorders, journal errors propagate here, which is why MaintainOptional
    /// guards its call.
    /// </summary>
    public void RecordFailure(Exception error)
    {
        var failure = Failures.Describe(error, "Configurator", "Operation");
        var evidence = new DiagnosticEvent(DateTimeOffset.UtcNow, "Configurator", failure.Code, Failure: failure);
        events.Add(evidence);
        new OperationJournal(Path.Combine(root, "operations")).Append(evidence);
    }
    /// <summary>
    /// Runs on the thread pool. It appends every in-memory event to the journal, then merges
    /// journal, memory, Core, app, crash and adapter diagnostics. These pass through Distinct and
    /// are sorted by time, then exported to the desktop with plan and credential identifiers.
    /// </summary>
    public Task<string> Export(Exception? error = null) => Task.Run(async () =>
    {
        if (error is not null)
        {
            var failure = Failures.Describe(error, "Configurator", "Operation");
            events.Add(new(DateTimeOffset.UtcNow, "Configurator", failure.Code, Failure: failure));
        }
        var journal = new OperationJournal(Path.Combine(root, "operations"));
        foreach (var item in events) journal.Append(item);
        IEnumerable<DiagnosticEvent> collected = journal.Read().Concat(events).Concat(CoreDiagnosticCollector.Collect(home))
            .Concat(AppDiagnosticCollector.Collect());
        var client = await ClientCrashDiagnostics.Collect();
        var diagnostics = collected.Concat(client).Concat(AdapterDiagnosticCollector.Collect(Path.Combine(root, "adapters")))
            .Distinct().OrderBy(x => x.Time).ToArray();
        string buildId;
        // Layout read errors leave the build id as "unavailable" instead of failing the export.
        try { buildId = layout.BuildId; }
        catch (Exception layoutError) when (layoutError is IOException or
                  System.Text.Json.JsonException or KeyNotFoundException) { buildId = "unavailable"; }
        SavedPlan? saved = null;
        if (state.ActivePlan is { } savedFile && File.Exists(savedFile))
            saved = System.Text.Json.JsonSerializer.Deserialize<SavedPlan>(File.ReadAllBytes(savedFile));
        // Version is shown as three parts, for example 1.4.2.
        var version = typeof(ConfiguratorService).Assembly.GetName().Version?.ToString(3) ?? "unavailable";
        return DiagnosticArchive.Export(Desktop, new(
            version, state.Core?.Version ?? "unavailable", saved?.Plan.GenerationId ?? "unavailable", state.AppliedModel ?? "unavailable",
            "rentevik-v1", saved?.Plan.Credential.Reference ?? "unavailable",
            saved?.Plan.Credential.Revision ?? "unavailable",
            saved?.Plan.Route.EngineId ?? "unavailable", "product-r2", diagnostics, buildId));
    });
    public Task<ProductLaunchResult> LaunchForRecovery(CancellationToken token) => LaunchRecoveryCore(token, false);
    public Task<ProductLaunchResult> LaunchRecoveryWithoutLocalization(CancellationToken token) => LaunchRecoveryCore(token, true);
    /// <summary>
    /// Recovery launch uses only package readiness, with no active-plan or catalog checks.
    /// Localization uses the recorded launcher when the guard owns it; otherwise it ensures just
    /// the localization components.
    /// </summary>
    private async Task<ProductLaunchResult> LaunchRecoveryCore(CancellationToken token, bool withoutLocalization)
    {
        var installed = await appx.InspectForRecovery(token);
        if (!installed.Ready) throw new IOException("INSTALLED_APP_FILES_MISSING");
        Directory.CreateDirectory(root);
        using var lease = AcquireLaunchLease();
        var localization = "";
        if (!withoutLocalization)
        {
            if (state.Runtime is { } runtime && state.Paths is { } paths &&
                guard.IsOwnedLocalization(Path.Combine(runtime, paths.Localization, "RenteVik-Codex-Launcher.exe")))
                localization = Path.Combine(runtime, paths.Localization);
            else
                localization = Path.Combine(await Task.Run(new RuntimeComponents(layout.Source, Path.Combine(root, "runtime"),
                    layout.LocalizationRequired, layout.LocalizationFiles).Ensure, token), layout.Paths.Localization);
        }
        // No progress reporter and no required step are given.
        return await PrepareAndActivate(installed, localization, withoutLocalization, null, token);
    }
    /// <summary>
    /// Runs a launch session under a new operation id, journaling stage changes and attempt events
    /// with elapsed times. The session is disposed even when the launch throws.
    /// </summary>
    private async Task<ProductLaunchResult> PrepareAndActivate(InstalledClient client, string components,
        bool withoutLocalization, IProgress<ProductProgress>? progress, CancellationToken token,
        Func<CancellationToken, Task>? required = null)
    {
        var operation = "launch-" + Guid.NewGuid().ToString("N");
        var clock = Stopwatch.StartNew();
        string? lastStage = null;
        void Progress(OperationProgress p)
        {
            // Records only when the stage changes. Stages A, A, B yield two launch records, while
            // progress is reported every time.
            if (lastStage != p.Stage) { lastStage = p.Stage; RecordLaunch(new(operation, p.Stage, clock.ElapsedMilliseconds), client); }
            progress?.Report(new(3, "正在准备中文连接…", null, true));
        }
        var attempt = new WindowsClientLaunchSession(Environment.ProcessPath!, client,
            cancellation => PrepareLocalization(components, withoutLocalization, Progress, cancellation), required);
        ClientLaunchResult result;
        void RecordAttemptEvent(ClientLaunchEvent entry)
        {
            RecordLaunch(entry with { OperationId = operation }, client);
            progress?.Report(new(3, entry.Code == "LAUNCH_REQUEST_ACCEPTED" ? "已请求打开，正在确认窗口…" : "正在打开 Codex…", Fraction: null));
        }
        try
        {
            result = await new LaunchConfiguredClient().Execute(attempt, RecordAttemptEvent, token);
        }
        finally
        {
            attempt.Dispose();
        }
        // A direct launch adds a notice that the interface may be in English.
        return new(withoutLocalization
            ? "本次使用直接启动，界面可能显示英文。"
            : null, false, result.State, result.Code);
    }
    private void RecordLaunch(ClientLaunchEvent entry, InstalledClient client)
    {
        // Each launch record carries client and configurator versions, process id, exit code and
        // whether this process is elevated.
        var diagnostic = new DiagnosticEvent(DateTimeOffset.UtcNow, "Launch", entry.Code, ElapsedMs: entry.ElapsedMs,
            OperationId: entry.OperationId, CoreVersion: client.Version?.ToString(), AppVersion: typeof(ConfiguratorService).Assembly.GetName().Version?.ToString(3), ProcessId: entry.ProcessId, ExitCode: entry.ExitCode,
            Elevated: DesktopUserProcess.Elevated);
        events.Add(diagnostic);
        try { new OperationJournal(Path.Combine(root, "operations")).Append(diagnostic); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
