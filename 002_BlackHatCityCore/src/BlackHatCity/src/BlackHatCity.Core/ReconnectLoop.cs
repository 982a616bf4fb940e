using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BlackHatCity.Core;

/// <summary>Reconnect with backoff up to a budget, over an injected connect.
///
/// The policy decides how many attempts, how far apart, and when to stop.</summary>
public static class ReconnectLoop
{
    public static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(10);

    public static TimeSpan DefaultBackoff(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(attempt, 5));

    /// <summary>
    /// connect makes one attempt. It returns normally when the attempt
    /// succeeded, and throws when it did not.
    /// </summary>
    public static async Task<ReconnectOutcome> RunAsync(
        TimeSpan budget,
        Func<CancellationToken, Task> connect,
        CancellationToken shutdown,
        Action<int, TimeSpan> report = null,
        TimeSpan? attemptTimeout = null,
        Func<int, TimeSpan> backoff = null)
    {
        var timeout = attemptTimeout ?? DefaultAttemptTimeout;
        var pauseFor = backoff ?? DefaultBackoff;
        var clock = Stopwatch.StartNew();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        deadline.CancelAfter(budget);

        for (var attempt = 1; ; attempt++)
        {
            var remaining = budget - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) return ReconnectOutcome.BudgetExhausted;
            report?.Invoke(attempt, remaining);

            var pause = Min(pauseFor(attempt), remaining);
            if (pause > TimeSpan.Zero)
            {
                try { await Task.Delay(pause, deadline.Token); }
                catch (OperationCanceledException)
                { return shutdown.IsCancellationRequested ? ReconnectOutcome.Shutdown : ReconnectOutcome.BudgetExhausted; }
            }

            remaining = budget - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) return ReconnectOutcome.BudgetExhausted;

            using var attemptScope = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            attemptScope.CancelAfter(Min(timeout, remaining));
            try
            {
                await connect(attemptScope.Token);
                if (shutdown.IsCancellationRequested) return ReconnectOutcome.Shutdown;
                // An attempt that finishes past the budget still counts as exhausted.
                return clock.Elapsed > budget ? ReconnectOutcome.BudgetExhausted : ReconnectOutcome.Connected;
            }
            catch (Exception) when (shutdown.IsCancellationRequested)
            { return ReconnectOutcome.Shutdown; }
            catch (Exception)
            {
                // Give it another try.
            }
        }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
