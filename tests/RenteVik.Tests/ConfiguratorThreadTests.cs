/*
 * Tests switching conversation threads to another model, effort or provider, and undoing that
 * switch. The first two tests run against the pinned core through CoreThreadClient. They use a
 * temporary home whose config.toml declares both provider ids and whose sessions folder holds
 * rollout files written by Thread. The later tests use the in-memory Threads class so that a
 * switch can fail to persist, one move can be refused, or the core can stop connecting. HasPending
 * is sometimes checked on a new ConversationContinuation that shares only the Switches folder with
 * the one that did the work.
 */
using RenteVik.Configurator;
using RenteVik.Next.Application;

namespace RenteVik.Tests;

/// <summary>
/// Moving conversations to another model or provider: through the pinned core's app-server, and through a
/// double of its thread store where the core cannot answer (a lost core, a switch that does not persist).
/// </summary>
public class ConfiguratorThreadTests : IDisposable
{
    /// <summary>
    /// Owned threads start on this provider id. Both it and rentevik get a model_providers table in
    /// config.toml, so threads on either id name a declared provider.
    /// </summary>
    const string Legacy = "RenteVik-g-0123456789abcdef0123456789abcdef";
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder, and Dispose deletes it
    /// recursively.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("rv-configurator-").FullName;
    string Home => Path.Combine(root, "home");
    string Switches => Path.Combine(root, "conversation-switches");

    public ConfiguratorThreadTests()
    {
        // Thread writes rollout files into this date folder, so the folder must exist before
        // Thread is called.
        Directory.CreateDirectory(Path.Combine(Home, "sessions", "2026", "01", "02"));
        // Writes one providers table per id, both pointing at a loopback base_url.
        File.WriteAllText(Path.Combine(Home, "config.toml"), string.Concat(new[] { "rentevik", Legacy }.Select(id =>
            $"[model_providers.{id}]\nname = \"RenteVik\"\nbase_url = \"http://127.0.0.1:9/v1\"\nwire_api = \"responses\"\n")));
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A thread the client started on the given provider, as its rollout file records it.</summary>
    string Thread(string provider, string model = "deepseek-v4.1-flash", string effort = "high")
    {
        // The same id goes into the rollout file name and into session_meta, and it is returned as
        // the thread id that the tests resume.
        var id = Guid.NewGuid().ToString("D");
        // The session_meta line carries the provider and the turn_context line carries model and
        // effort. Read returns these three values as the thread's binding before any switch.
        File.WriteAllLines(Path.Combine(Home, "sessions", "2026", "01", "02", $"rollout-2026-01-02T10-00-00-{id}.jsonl"),
        [
            $$$"""{"timestamp":"2026-01-02T10:00:00.000Z","type":"session_meta","payload":{"id":"{{{id}}}","timestamp":"2026-01-02T10:00:00Z","cwd":"/tmp","originator":"codex_cli_rs","cli_version":"0.171.0","source":"cli","model_provider":"{{{provider}}}"}}""",
            $$$"""{"timestamp":"2026-01-02T10:00:00.000Z","type":"turn_context","payload":{"cwd":"/tmp","model":"{{{model}}}","effort":"{{{effort}}}","approval_policy":"never","sandbox_policy":{"type":"read-only"},"summary":"auto"}}""",
            """{"timestamp":"2026-01-02T10:00:01.000Z","type":"response_item","payload":{"type":"message","role":"user","content":[{"type":"input_text","text":"继续"}]}}""",
            """{"timestamp":"2026-01-02T10:00:01.000Z","type":"event_msg","payload":{"type":"user_message","message":"继续","images":[]}}""",
        ]);
        return id;
    }

    /// <summary>
    /// The factory opens a new core client for each connection the continuation asks for. The last
    /// callback does nothing.
    /// </summary>
    ConversationContinuation Continuation() =>
        new(async token => await CoreThreadClient.Start(AdaptersCodexTests.Core, Home, token), Switches, () => { });

    /// <summary>The binding a fresh connection to the core reads back.</summary>
    async Task<ConversationBinding?> Read(string id)
    {
        // Opens a separate connection for the check. Passing a null expected binding only reads
        // the current binding, as the Threads class also does.
        await using var client = await CoreThreadClient.Start(AdaptersCodexTests.Core, Home, CancellationToken.None);
        return await client.Resume(id, null, CancellationToken.None);
    }

    [Fact]
    public async Task Continuation_SwitchesAndRestoresAThreadThroughTheCore()
    {
        var id = Thread(Legacy);
        var continuation = Continuation();
        // Only model and effort differ from the thread's binding, and the id is left empty. The
        // assertion below reads the thread back under its own id with the new values. The returned
        // receipt is what Restore uses to undo the switch.
        var receipt = await continuation.Apply([id], new HashSet<string> { Legacy }, new("", "grok-4.6", Legacy, "medium"), CancellationToken.None);
        Assert.Equal(new ConversationBinding(id, "grok-4.6", Legacy, "medium"), await Read(id));
        // Restore puts back the model and effort recorded at the switch, and afterwards nothing is
        // pending.
        await continuation.Restore(receipt, CancellationToken.None);
        Assert.Equal(new ConversationBinding(id, "deepseek-v4.1-flash", Legacy, "high"), await Read(id));
        Assert.False(continuation.HasPending());
    }

    [Fact]
    public async Task Migration_CollectsOwnedThreadsAndUndoesAMoveTheCoreRefuses()
    {
        // Two owned threads with different model and effort, plus one on rentevik. The listing
        // below is filtered to Legacy, so the rentevik thread must not be collected.
        string[] owned = [Thread(Legacy), Thread(Legacy, "glm-5.3-flash", "low")];
        Thread("rentevik");
        string[] ids;
        await using (var client = await CoreThreadClient.Start(AdaptersCodexTests.Core, Home, CancellationToken.None))
            ids = await ProviderBindingMigration.Collect((cursor, token) => client.List([Legacy], cursor, token), CancellationToken.None);
        Assert.Equal(owned.Order(), ids.Order());
        // The pinned core keeps a thread on the provider it started with, so the move is rolled back.
        var error = await Assert.ThrowsAsync<OperationFailure>(() =>
            ProviderBindingMigration.Apply(ids, new HashSet<string> { Legacy }, "rentevik", Continuation(), CancellationToken.None));
        // The refusal surfaces as an OperationFailure. The second thread then reads back its own
        // low effort and its own model, so each thread was restored to its own binding.
        Assert.Equal("THREAD_CORE_REQUEST_FAILED", error.Details.Code);
        Assert.Equal(new ConversationBinding(owned[1], "glm-5.3-flash", Legacy, "low"), await Read(owned[1]));
        Assert.False(Continuation().HasPending());
    }

    /// <summary>A core's thread store in memory: a switch is kept only while Persist is set, and Refuse fails one.</summary>
    sealed class Threads : IThreadBindingClient
    {
        /// <summary>
        /// Keyed by thread id. Resume reads this dictionary when expected is null.
        /// </summary>
        public readonly Dictionary<string, ConversationBinding> Stored = [];
        /// <summary>
        /// When false, Resume still returns the requested binding but does not store it, so a later
        /// read shows the old one.
        /// </summary>
        public bool Persist = true;
        /// <summary>
        /// Checked before storing. Returning true makes that Resume throw CORE_REFUSED.
        /// </summary>
        public Func<ConversationBinding, bool> Refuse = _ => false;

        public string Add(string provider)
        {
            var id = Guid.NewGuid().ToString("D");
            Stored[id] = new(id, "deepseek-v4.1-flash", provider, "high");
            return id;
        }

        public Task<ConversationBinding?> Resume(string id, ConversationBinding? expected, CancellationToken token)
        {
            // A plain read. An id that was never added throws KeyNotFoundException from the
            // dictionary.
            if (expected is null) return Task.FromResult<ConversationBinding?>(Stored[id]);
            if (Refuse(expected)) throw new IOException("CORE_REFUSED");
            // The binding is returned whether or not it was stored, so the caller only finds out
            // on a later read.
            if (Persist) Stored[id] = expected;
            return Task.FromResult<ConversationBinding?>(expected);
        }

        public ValueTask DisposeAsync() => default;
    }

    [Fact]
    public async Task Continuation_KeepsAFailedRollbackUntilRecovered()
    {
        // With Persist off, every switch reads back unchanged.
        var threads = new Threads { Persist = false };
        string[] ids = [threads.Add(Legacy), threads.Add(Legacy)];
        var original = threads.Stored[ids[0]];
        var connects = 0;
        var continuation = new ConversationContinuation(
            _ => ++connects > 3 ? throw new IOException("CORE_GONE") : Task.FromResult<IThreadBindingClient>(threads), Switches, () => { });
        Task Switch() => continuation.Apply(ids, new HashSet<string> { Legacy }, new("", "grok-4.6", Legacy, "medium"), CancellationToken.None);
        // The switch does not persist, and the core is gone before it can be undone.
        Assert.Equal("THREAD_ROLLBACK_REQUIRED", (await Assert.ThrowsAsync<IOException>(Switch)).Message);
        Assert.True(continuation.HasPending());
        // While a rollback is pending, a further Apply is refused with THREAD_RECOVERY_PENDING
        // instead of being started.
        Assert.Equal("THREAD_RECOVERY_PENDING", (await Assert.ThrowsAsync<IOException>(Switch)).Message);
        // Recovery does not overwrite a thread changed elsewhere since.
        connects = int.MinValue;
        // Changing the first thread's model makes it differ from what recovery expects to find, so
        // RecoverPending stops with THREAD_BINDING_CHANGED.
        threads.Stored[ids[0]] = original with { Model = "glm-5.3-flash" };
        Assert.Equal("THREAD_BINDING_CHANGED", (await Assert.ThrowsAsync<IOException>(() => continuation.RecoverPending(CancellationToken.None))).Message);
        threads.Stored[ids[0]] = original;
        // With the original binding back in place, recovery completes and clears the pending
        // state.
        await continuation.RecoverPending(CancellationToken.None);
        Assert.False(continuation.HasPending());
        // A receipt name containing a relative path segment is rejected as THREAD_RECEIPT_INVALID.
        Assert.Equal("THREAD_RECEIPT_INVALID", (await Assert.ThrowsAsync<InvalidDataException>(() => continuation.Restore("../state", CancellationToken.None))).Message);
    }

    [Fact]
    public async Task Migration_MovesThreadsInBatchesAndUndoesThemAllOnFailure()
    {
        var threads = new Threads();
        // 150 threads is more than one batch of 100, so the move runs as two batches: 100 and then
        // 50.
        var ids = Enumerable.Range(0, 150).Select(_ => threads.Add(Legacy)).ToArray();
        var continuation = new ConversationContinuation(_ => Task.FromResult<IThreadBindingClient>(threads), Switches, () => { });
        HashSet<string> owned = [Legacy];
        // A failure in the second batch of 100 also restores the first.
        threads.Refuse = binding => binding.Id == ids[120] && binding.Provider == "rentevik";
        var error = await Assert.ThrowsAsync<IOException>(() => ProviderBindingMigration.Apply(ids, owned, "rentevik", continuation, CancellationToken.None));
        Assert.Equal("CORE_REFUSED", error.Message);
        Assert.All(threads.Stored.Values, binding => Assert.Equal(Legacy, binding.Provider));
        threads.Refuse = _ => false;
        // With nothing refused, the call returns one entry per batch: 150 threads give 2.
        Assert.Equal(2, (await ProviderBindingMigration.Apply(ids, owned, "rentevik", continuation, CancellationToken.None)).Length);
        // Model and effort are kept, and only the provider changes.
        Assert.All(threads.Stored.Values, binding => Assert.Equal(("deepseek-v4.1-flash", "rentevik", "high"), (binding.Model, binding.Provider, binding.Effort)));
        // Over 100 threads at once, or a thread on a provider the caller does not own, is refused before anything moves.
        Assert.Equal("THREAD_SELECTION_INVALID", (await Assert.ThrowsAsync<InvalidDataException>(() =>
            continuation.Apply(ids, owned, new("", "preserve", Legacy, null!), CancellationToken.None))).Message);
        // After the migration every thread is on rentevik, which is not in owned, so even a single
        // thread is refused.
        Assert.Equal("THREAD_PROVIDER_NOT_MANAGED", (await Assert.ThrowsAsync<IOException>(() =>
            continuation.Apply([ids[0]], owned, new("", "preserve", Legacy, null!), CancellationToken.None))).Message);
        // A listing that hands back a cursor it gave before would never end.
        var pages = new Queue<ConversationPage>([new([new(ids[0], "a", Legacy)], "c1"), new([new(ids[1], "b", Legacy)], "c1")]);
        Assert.Equal("THREAD_LIST_CURSOR_REPEATED", (await Assert.ThrowsAsync<IOException>(() =>
            ProviderBindingMigration.Collect((_, _) => Task.FromResult(pages.Dequeue()), CancellationToken.None))).Message);
    }
}
