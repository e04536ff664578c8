/*
 * Drives the application use cases against in-memory fakes: applying a configuration change,
 * recovering a generation, installing or updating the client, and launching it. The fakes log each
 * port call or replay queued readings, so tests can assert both the outcome code and the exact
 * order of calls. Apply and Recover go through the lease, process guard and deployment store.
 * Install goes through inspection, package cache, installer and guard. Launch goes through a
 * session whose observations are scripted by poll count.
 */
using System.Collections.Immutable;
using RenteVik.Next.Application;

namespace RenteVik.Tests;

public class ApplicationFlowTests
{
    /// <summary>
    /// One fake serves as lease, process guard and deployment store, so all three write to the same
    /// Calls list and their relative order is visible. Queued activity and match results are
    /// consumed one per call; once a queue is empty, activity reads Absent and Matches reads true.
    /// </summary>
    private sealed class Recorder : IHomeLease, IProcessGuard, IDeploymentStore
    {
        public List<string> Calls { get; } = [];
        public Queue<ClientActivity> Activity { get; } = new();
        public Queue<bool> Matching { get; } = new();
        public IDisposable Acquire(string home) { Calls.Add("lease"); return new MemoryStream(); }
        public ClientActivity Inspect(string home) { Calls.Add("inspect"); return Activity.Count > 0 ? Activity.Dequeue() : ClientActivity.Absent; }
        public bool Matches(string home, FileSnapshot expected) { Calls.Add("matches"); return Matching.Count == 0 || Matching.Dequeue(); }
        public void Stage(ConfigurationChange change) => Calls.Add("stage");
        public void Commit(ConfigurationChange change) => Calls.Add("commit");
        public ApplyOutcome Recover(string home, string generation, bool restore) { Calls.Add("recover"); return new(true, "RESTORED"); }
    }

    /// <summary>
    /// An empty change for home "/home" and generation "g-1"; its contents do not matter because
    /// the fake store ignores them.
    /// </summary>
    private static readonly ConfigurationChange Change = new("/home", "g-1", new(false, []), [], []);

    [Fact]
    public void Apply_StagesRechecksThenCommits()
    {
        var store = new Recorder();
        var outcome = new ApplyConfiguration(store, store, store).Execute(Change, () => store.Calls.Add("prepare"));
        Assert.Equal(new ApplyOutcome(true, "CONFIG_COMMITTED_LAUNCH_PENDING"), outcome);
        // Under the lease the use case checks the client and drift, runs prepare, stages, then
        // repeats both checks before committing, so a change between prepare and commit is caught.
        Assert.Equal(["lease", "inspect", "matches", "prepare", "stage", "inspect", "matches", "commit"], store.Calls);
    }

    [Theory]
    [InlineData(ClientActivity.Running, ClientActivity.Absent, true, true, "CLIENT_RUNNING")]
    [InlineData(ClientActivity.Unknown, ClientActivity.Absent, true, true, "PROCESS_OWNERSHIP_UNKNOWN")]
    [InlineData(ClientActivity.Absent, ClientActivity.Absent, false, true, "CONFIG_DRIFT_BEFORE_STAGE")]
    [InlineData(ClientActivity.Absent, ClientActivity.Running, true, true, "CLIENT_RESTARTED_DURING_PREPARE")]
    [InlineData(ClientActivity.Absent, ClientActivity.Absent, true, false, "CONFIG_DRIFT_AFTER_STAGE")]
    public void Apply_RefusesWithoutCommit(ClientActivity first, ClientActivity second, bool firstMatch, bool secondMatch, string code)
    {
        var store = new Recorder();
        store.Activity.Enqueue(first); store.Activity.Enqueue(second);
        store.Matching.Enqueue(firstMatch); store.Matching.Enqueue(secondMatch);
        Assert.Equal(new ApplyOutcome(false, code), new ApplyConfiguration(store, store, store).Execute(Change));
        Assert.DoesNotContain("commit", store.Calls);
    }

    [Fact]
    public void Recover_RequiresConfirmedExit()
    {
        var store = new Recorder();
        store.Activity.Enqueue(ClientActivity.Unknown);
        var apply = new ApplyConfiguration(store, store, store);
        // The first inspection reads Unknown, so recovery is refused. The queue is then empty, the
        // fake reports Absent, and the second call reaches the store's Recover.
        Assert.Equal("CLIENT_NOT_CONFIRMED_EXITED", apply.Recover("/home", "g-1", true).Code);
        Assert.Equal("RESTORED", apply.Recover("/home", "g-1", true).Code);
    }

    /// <summary>
    /// Each Inspect takes the next queued reading, or repeats the last one once the queue is empty;
    /// a queued reading may throw. Counters record how often a package is obtained and deployed,
    /// and the package offered is version 2.0.
    /// </summary>
    private sealed class Client : IInstalledClient, IVerifiedPackageCache, IClientInstaller, IProcessGuard
    {
        public Queue<Func<InstalledClient>> Readings { get; } = new();
        public InstalledClient Last = new(false, null, null);
        public Version Package = new(2, 0);
        public ClientActivity Activity = ClientActivity.Absent;
        public int Obtained, Deployed;
        /// <summary>
        /// Last is updated on every call, so later calls repeat the most recent reading.
        /// </summary>
        public Task<InstalledClient> Inspect(CancellationToken cancellation) => Task.FromResult(Last = Readings.Count > 0 ? Readings.Dequeue()() : Last);
        public Task<VerifiedPackage> Obtain(bool explicitUpdate, IProgress<OperationProgress>? progress, CancellationToken cancellation) { Obtained++; return Task.FromResult(new VerifiedPackage("p.msix", Package, false)); }
        public Task Deploy(VerifiedPackage package, IProgress<OperationProgress>? progress) { Deployed++; return Task.CompletedTask; }
        public ClientActivity Inspect(string home) => Activity;
    }

    private static Task<InstallOutcome> Install(Client client, bool update = false) =>
        new InstallClient(client, client, client, client).Execute("/home", update, null, CancellationToken.None);

    private static InstalledClient Installed(int major) => new(true, new Version(major, 0), "C:/Codex.exe");

    [Fact]
    public async Task Install_DeploysAndVerifiesReadback()
    {
        var client = new Client();
        // Two not-installed readings, then a thrown pending error, then version 2.0. The install
        // must get past the transient error during read-back and finish verified.
        client.Readings.Enqueue(() => new(false, null, null));
        client.Readings.Enqueue(() => new(false, null, null));
        client.Readings.Enqueue(() => throw new IOException("INSTALLED_APP_DEPLOYMENT_PENDING"));
        client.Readings.Enqueue(() => Installed(2));
        Assert.Equal(new InstallOutcome("INSTALLED_VERIFIED", new Version(2, 0), true), await Install(client));
        Assert.Equal(1, client.Deployed);
    }

    [Fact]
    public async Task Install_Branches()
    {
        // Found but with no version is reported as unhealthy.
        var unhealthy = new Client { Last = new(true, null, null) };
        Assert.Equal("INSTALLED_APP_UNHEALTHY", (await Install(unhealthy, true)).Code);
        // Without the update flag, an installed client is left alone and no package is fetched.
        var present = new Client { Last = Installed(1) };
        Assert.Equal("ALREADY_INSTALLED", (await Install(present)).Code);
        Assert.Equal(0, present.Obtained);
        // When the guard cannot confirm that the client has exited, the update stops before
        // fetching.
        var running = new Client { Last = Installed(1), Activity = ClientActivity.Unknown };
        Assert.Equal(new InstallOutcome("EXIT_REQUIRED_BEFORE_INSTALL", new Version(1, 0), false), await Install(running, true));
        Assert.Equal(0, running.Obtained);
        // The offered package 2.0 is not newer than the installed 2.0.
        var current = new Client { Last = Installed(2) };
        Assert.Equal(new InstallOutcome("NO_NEWER_PACKAGE", new Version(2, 0), true), await Install(current, true));
        // The installed version stays 1.0 after deploy, so read-back sees the old version and
        // reports a mismatch after exactly one deploy.
        var stale = new Client { Last = Installed(1) };
        Assert.Equal("INSTALL_READBACK_MISMATCH", (await Install(stale, true)).Code);
        Assert.Equal(1, stale.Deployed);
    }

    /// <summary>
    /// Activate always returns process id 41, and Observe passes the 1-based poll count to the
    /// script.
    /// </summary>
    private sealed class Session(Func<int, ClientLaunchObservation> observe, TimeSpan? prepareDelay = null) : IClientLaunchSession
    {
        /// <summary>
        /// Prepare waits with CancellationToken.None, so only the launcher's own timeout can end
        /// the wait.
        /// </summary>
        public Task Prepare(CancellationToken cancellation) => Task.Delay(prepareDelay ?? TimeSpan.Zero, CancellationToken.None);
        public Task<int> Activate(CancellationToken cancellation) => Task.FromResult(41);
        public int Polls;
        public Task<ClientLaunchObservation> Observe(int processId, CancellationToken cancellation) => Task.FromResult(observe(++Polls));
    }

    private static readonly LaunchTimeouts Fast = new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(10));

    [Fact]
    public async Task Launch_OutcomesFromObservation()
    {
        var events = new List<string>();
        // The window is reported only on the third poll, with process id 77, which replaces the
        // activated id 41 in the result.
        var ready = await new LaunchConfiguredClient(Fast).Execute(new Session(n => new(n == 3, true, ProcessId: n == 3 ? 77 : null)), e => events.Add(e.Code), CancellationToken.None);
        Assert.Equal(new ClientLaunchResult(ClientLaunchState.WindowReady, "LAUNCH_WINDOW_CONFIRMED", 77), ready);
        Assert.Equal(["LAUNCH_PREPARING", "LAUNCH_ACTIVATING", "LAUNCH_REQUEST_ACCEPTED", "LAUNCH_WINDOW_CONFIRMED"], events);
        // An exited process is reported with the activated id and its exit code; the event
        // callback throws, and the result is still returned.
        var exited = await new LaunchConfiguredClient(Fast).Execute(new Session(_ => new(false, false, ExitCode: 3)), e => throw new Exception(), CancellationToken.None);
        Assert.Equal(new ClientLaunchResult(ClientLaunchState.Exited, "LAUNCH_PROCESS_EXITED", 41, 3), exited);
        // A third value of false yields ObservationUnavailable.
        var blind = await new LaunchConfiguredClient(Fast).Execute(new Session(_ => new(false, true, false)), null, CancellationToken.None);
        Assert.Equal(ClientLaunchState.ObservationUnavailable, blind.State);
    }

    [Fact]
    public async Task Launch_TimeoutsAndCancellation()
    {
        // Never ready before the window timeout: the state is Unknown and the activated id is
        // kept.
        var waiting = await new LaunchConfiguredClient(Fast).Execute(new Session(_ => new(false, true)), null, CancellationToken.None);
        Assert.Equal(new ClientLaunchResult(ClientLaunchState.Unknown, "LAUNCH_WINDOW_TIMEOUT", 41), waiting);
        // Overall is cut to 100 ms while Prepare takes 2 s, so preparation times out.
        var slow = await new LaunchConfiguredClient(Fast with { Overall = TimeSpan.FromMilliseconds(100) }).Execute(new Session(_ => new(true, true), TimeSpan.FromSeconds(2)), null, CancellationToken.None);
        Assert.Equal("LAUNCH_PREPARATION_TIMEOUT", slow.Code);
        using var canceled = new CancellationTokenSource();
        // The token is already cancelled before Execute, giving Canceled.
        canceled.Cancel();
        Assert.Equal(ClientLaunchState.Canceled, (await new LaunchConfiguredClient(Fast).Execute(new Session(_ => new(true, true)), null, canceled.Token)).State);
    }
}
