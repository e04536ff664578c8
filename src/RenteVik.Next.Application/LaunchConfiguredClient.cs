/*
 * Runs one client launch through a session in three stages (preparing, activating and observing),
 * each bounded by its own timeout within an overall limit, and reports progress through an
 * optional event callback. Every event and the final result carry the same generated operation id,
 * the milliseconds elapsed since the start, and the process id once it is positive. The observing
 * loop polls the session until the window is ready, the process has exited, observation is
 * unavailable or the window time runs out. Cancellation without caller cancellation becomes a
 * result code named after the current stage; caller cancellation becomes Canceled; other failures
 * are recorded and rethrown.
 */
using System.Diagnostics;

namespace RenteVik.Next.Application;

public sealed record ClientLaunchObservation(bool WindowReady, bool ProcessRunning,
    bool ObservationAvailable = true, int? ProcessId = null, int? ExitCode = null);

public sealed record ClientLaunchResult(ClientLaunchState State, string Code,
    int? ProcessId = null, int? ExitCode = null);

public sealed record ClientLaunchEvent(string OperationId, string Code,
    long ElapsedMs, int? ProcessId = null, int? ExitCode = null);

public sealed record LaunchTimeouts(TimeSpan Overall, TimeSpan Activation,
    TimeSpan Window, TimeSpan Poll)
{
    /// <summary>
    /// By default the whole launch may take 270 s, activation 20 s and window observation 40 s,
    /// with 500 ms between observations.
    /// </summary>
    public static LaunchTimeouts Default { get; } = new(
        TimeSpan.FromSeconds(270), TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(40), TimeSpan.FromMilliseconds(500));
}

public sealed class LaunchConfiguredClient(LaunchTimeouts? timeouts = null)
{
    private readonly LaunchTimeouts _timeouts = timeouts ?? LaunchTimeouts.Default;

    public async Task<ClientLaunchResult> Execute(IClientLaunchSession session,
        Action<ClientLaunchEvent>? record, CancellationToken token)
    {
        var operation = "launch-" + Guid.NewGuid().ToString("N");
        var started = Stopwatch.StartNew();
        var pid = 0;
        string stage = "PREPARING";
        // Exceptions from the callback are swallowed, so a failing recorder cannot change the
        // launch outcome; a pid of zero or less is reported as absent.
        void Record(string code, int? exit = null)
        {
            try { record?.Invoke(new ClientLaunchEvent(operation, code,
                started.ElapsedMilliseconds, pid > 0 ? pid : null, exit)); }
            catch { }
        }
        ClientLaunchResult Finish(ClientLaunchState state, string code,
            int? exit = null)
        {
            Record(code, exit);
            return new(state, code, pid > 0 ? pid : null, exit);
        }
        // The overall source is linked to the caller's token, so either the caller or the overall
        // timeout cancels every stage.
        using var overall = CancellationTokenSource
            .CreateLinkedTokenSource(token);
        overall.CancelAfter(_timeouts.Overall);
        try
        {
            Record("LAUNCH_PREPARING");
            // WaitAsync stops waiting when the token fires even if the session's task ignores the
            // token.
            await session.Prepare(overall.Token).WaitAsync(overall.Token);
            overall.Token.ThrowIfCancellationRequested();
            stage = "ACTIVATING";
            Record("LAUNCH_ACTIVATING");
            // Activation gets its own linked source, so by default it fails after 20 s while the
            // overall limit still applies.
            using (var activation = CancellationTokenSource
                .CreateLinkedTokenSource(overall.Token))
            {
                activation.CancelAfter(_timeouts.Activation);
                pid = await session.Activate(activation.Token)
                    .WaitAsync(activation.Token);
            }
            Record("LAUNCH_REQUEST_ACCEPTED");
            stage = "OBSERVING";
            var stopwatch = Stopwatch.StartNew();
            ClientLaunchObservation? observation = null;
            using (var observing = CancellationTokenSource
                .CreateLinkedTokenSource(overall.Token))
            {
                observing.CancelAfter(_timeouts.Window);
                // The loop is bounded twice: the stopwatch check ends it normally with
                // LAUNCH_WINDOW_TIMEOUT, while the observing token cancels an Observe call or
                // delay still in progress when the window time expires.
                while (stopwatch.Elapsed < _timeouts.Window)
                {
                    observation = await session.Observe(pid, observing.Token)
                        .WaitAsync(observing.Token);
                    if (observation.WindowReady)
                    {
                        // A process id reported by the observation replaces the one returned by
                        // activation.
                        pid = observation.ProcessId ?? pid;
                        return Finish(ClientLaunchState.WindowReady,
                            "LAUNCH_WINDOW_CONFIRMED");
                    }
                    // An exit code counts only once the process is no longer running.
                    if (observation.ExitCode is { } exit &&
                        !observation.ProcessRunning)
                        return Finish(ClientLaunchState.Exited,
                            "LAUNCH_PROCESS_EXITED", observation.ExitCode);
                    if (!observation.ObservationAvailable)
                        return Finish(ClientLaunchState.ObservationUnavailable,
                            "LAUNCH_OBSERVATION_UNAVAILABLE");
                    await Task.Delay(_timeouts.Poll, observing.Token);
                }
                return Finish(ClientLaunchState.Unknown,
                    "LAUNCH_WINDOW_TIMEOUT");
            }
        }
        catch (OperationCanceledException)
        {
            // Any cancellation while the caller's token is not cancelled is reported as a timeout
            // of the current stage; for example, the overall timer firing while observing still
            // yields LAUNCH_WINDOW_TIMEOUT.
            if (!token.IsCancellationRequested)
                return Finish(ClientLaunchState.Unknown,
                    stage == "OBSERVING" ? "LAUNCH_WINDOW_TIMEOUT" :
                    stage == "ACTIVATING" ? "LAUNCH_ACTIVATION_TIMEOUT" :
                    "LAUNCH_PREPARATION_TIMEOUT");
            return Finish(ClientLaunchState.Canceled, "LAUNCH_CANCELED");
        }
        catch (Exception)
        {
            // Records a code such as LAUNCH_ACTIVATING_FAILED before rethrowing, so the caller
            // still receives the original exception.
            Record("LAUNCH_" + stage + "_FAILED");
            throw;
        }
    }
}
