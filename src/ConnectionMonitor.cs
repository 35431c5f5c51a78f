/*
 * Runs a background loop that keeps sampling traffic totals and connection health through injected
 * callbacks, and publishes the results in a snapshot guarded by a lock. Each iteration reads
 * traffic first. It then probes reachability, and internal DNS when configured, if a probe was
 * requested, if no sample exists yet, or if the last sample is old enough. The probe result goes
 * to RouteRecovery, whose action leads to a restart flag, an owned connection reset, or a switch
 * to another validated protocol candidate. Callers read copies through Read, force a fresh probe
 * through RequestProbe, and stop the loop with Dispose. A revision counter and a cancellation
 * source for each iteration let RequestProbe abandon work in flight, so that results gathered
 * before a network change are never written.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DordeVia
{
    internal sealed class ConnectionMonitor : IDisposable
    {
        /// <summary>
        /// Mutable record of the published state. The monitor's own instance is only touched under
        /// the gate lock, and Read hands out field-by-field copies, so callers never see a
        /// half-updated sample.
        /// </summary>
        internal sealed class Snapshot
        {
            public bool Checked;
            public bool Reachable;
            public bool RestartRequested;
            public bool DnsFailure;
            /// <summary>
            /// Copied from recovery.Attempts each time a probe result is recorded.
            /// </summary>
            public int RecoveryAttempt;
            public long Upload;
            public long Download;
            /// <summary>
            /// Taken from recovery.HealthyFor at sample time, and reset to 0 whenever health is
            /// invalidated.
            /// </summary>
            public long HealthyFor;
            /// <summary>
            /// The value -1 means no delay has been measured; every invalidation path puts it back
            /// to -1.
            /// </summary>
            public long Delay = -1;
            public string Error;
            public string ErrorCode;
            public string RecoveryMessage;
            public string Protocol;
            /// <summary>
            /// Null when reachable. Otherwise it is one of "dns_failed", "health_failed",
            /// "candidate_probe", "protocol_switched" or "candidates_failed", or a reset_, select_
            /// or candidate_ prefix followed by an error code.
            /// </summary>
            public string RecoveryState;
        }

        private readonly Func<string, CancellationToken, Task<long>> probe;
        private readonly Func<CancellationToken, Task<JObject>> traffic;
        private readonly Func<CancellationToken, Task> recover;
        private readonly Func<string, string, CancellationToken, Task<long>> candidateProbe;
        private readonly Func<string, CancellationToken, Task> select;
        private readonly Func<CancellationToken, Task<bool>> dns;
        /// <summary>
        /// Timestamps from this clock are compared against multiples of Stopwatch.Frequency, so a
        /// substituted clock must count in Stopwatch ticks.
        /// </summary>
        private readonly Func<long> clock;
        /// <summary>
        /// Used both for the poll pause and as the timer that CancellableIo.Deadline races against.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> wait;
        private readonly RouteRecovery recovery;
        private readonly Task worker;
        private readonly object gate = new object();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Snapshot state = new Snapshot();
        private readonly int pollMilliseconds;
        /// <summary>
        /// probeRequested starts at 1 so the first iteration probes. It is set with Interlocked and
        /// consumed by the exchange in Run. revision is bumped only by RequestProbe under the lock,
        /// and each write of a probe result compares it with the value captured when the iteration
        /// began.
        /// </summary>
        private int probeRequested = 1, revision;
        /// <summary>
        /// Cancellation source of the running iteration, or null between iterations; RequestProbe
        /// cancels it to abort IO in flight.
        /// </summary>
        private CancellationTokenSource activeProbe;

        internal ConnectionMonitor(
            Func<string, CancellationToken, Task<long>> probe,
            Func<CancellationToken, Task<JObject>> traffic,
            int pollMilliseconds = 3000,
            Func<CancellationToken, Task> recover = null,
            Func<long> clock = null,
            Func<int, CancellationToken, Task> wait = null,
            RouteRecovery recovery = null,
            Func<string, string, CancellationToken, Task<long>> candidateProbe = null,
            Func<string, CancellationToken, Task> select = null,
            Func<CancellationToken, Task<bool>> dns = null)
        {
            this.probe = probe;
            this.traffic = traffic;
            this.pollMilliseconds = pollMilliseconds;
            this.recover = recover;
            this.clock = clock ?? Stopwatch.GetTimestamp;
            this.wait = wait ?? Task.Delay;
            this.recovery = recovery ?? new RouteRecovery();
            // candidateProbe and select must be passed together. With select, recover is also
            // required and at least two candidates must exist, because ProbeCandidates skips the
            // current protocol and needs another to try.
            if ((candidateProbe == null) != (select == null))
            {
                throw new ArgumentException("Protocol recovery callbacks must be paired");
            }
            if (select != null)
            {
                if (recover == null || this.recovery.Candidates.Length < 2)
                {
                    throw new ArgumentException("Validated candidates and owned reset required");
                }
            }
            this.candidateProbe = candidateProbe;
            this.select = select;
            this.dns = dns;
            // Without candidate switching, recovery.Protocol is reported only when it is "auto";
            // any other value is reported as "proxy".
            state.Protocol = select != null || this.recovery.Protocol == "auto"
                ? this.recovery.Protocol : "proxy";
            // The worker starts last, after every field it reads has been assigned.
            worker = Task.Run(Run);
        }

        /// <summary>
        /// Builds a new Snapshot under the lock, so all fields come from the same moment and later
        /// changes to the monitor's state do not reach the caller's copy.
        /// </summary>
        internal Snapshot Read()
        {
            lock (gate)
            {
                return new Snapshot
                {
                    Checked = state.Checked,
                    Reachable = state.Reachable,
                    RestartRequested = state.RestartRequested,
                    DnsFailure = state.DnsFailure,
                    RecoveryAttempt = state.RecoveryAttempt,
                    HealthyFor = state.HealthyFor,
                    Delay = state.Delay,
                    Upload = state.Upload,
                    Download = state.Download,
                    Error = state.Error,
                    ErrorCode = state.ErrorCode,
                    RecoveryMessage = state.RecoveryMessage,
                    Protocol = state.Protocol,
                    RecoveryState = state.RecoveryState
                };
            }
        }

        /// <summary>
        /// Invalidates the current health sample and schedules an immediate probe. Error, ErrorCode
        /// and the traffic totals are kept.
        /// </summary>
        internal void RequestProbe()
        {
            lock (gate)
            {
                // After Dispose the request is ignored, so the cleared state stays cleared.
                if (cancel.IsCancellationRequested) return;
                // Bumping revision makes any result the running iteration is still computing fail
                // its revision check, and that result is dropped.
                revision++;
                state.Checked = false;
                state.Reachable = false;
                state.Delay = -1;
                state.RestartRequested = false;
                state.HealthyFor = 0;
                state.RecoveryMessage = null;
                state.DnsFailure = false;
                state.RecoveryState = null;
                recovery.NetworkChanged();
                Interlocked.Exchange(ref probeRequested, 1);
                // Cancelling the running iteration's source makes its awaits throw. Run swallows
                // that cancellation because the monitor itself is not cancelled, waits one poll
                // interval, and then probes at once because probeRequested is set.
                if (activeProbe != null) activeProbe.Cancel();
            }
        }

        /// <summary>
        /// Only OperationCanceledException is caught in this loop. Any other exception ends the
        /// loop and faults the task exposed by Completion.
        /// </summary>
        private async Task Run()
        {
            long nextSample = 0;
            var hasSample = false;
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // A stale revision completes only its token and never clears the
                    // newer active token from this same sequential worker.
                    using (var samplingRequest = CancellationTokenSource
                        .CreateLinkedTokenSource(cancel.Token))
                    {
                        // Because the source is published together with the captured revision
                        // under one lock, a RequestProbe either cancels this source or bumps
                        // revision before the capture, so this iteration starts on the new value.
                        int checkedRevision;
                        lock (gate)
                        {
                            checkedRevision = revision;
                            activeProbe = samplingRequest;
                        }
                        try
                        {
                            try
                            {
                                var current = await CancellableIo
                                    .Result(this.traffic(samplingRequest.Token), samplingRequest.Token)
                                    .ConfigureAwait(false);
                                lock (gate)
                                {
                                    if (!samplingRequest.IsCancellationRequested &&
                                        checkedRevision == revision)
                                    {
                                        // A missing or null total keeps the previous value.
                                        state.Upload = current["uploadTotal"]?.Value<long?>()
                                            ?? state.Upload;
                                        state.Download = current["downloadTotal"]?.Value<long?>()
                                            ?? state.Download;
                                    }
                                }
                            }
                            catch
                            {
                                // A failed traffic read is ignored unless this iteration was
                                // cancelled.
                                samplingRequest.Token.ThrowIfCancellationRequested();
                                // Keep the last traffic snapshot; stale counters are safer than
                                // executing reconnect recovery because the core's traffic stats failed once.
                            }
                            samplingRequest.Token.ThrowIfCancellationRequested();
                            // Worked interval: if Stopwatch.Frequency is 10,000,000, a reachable
                            // connection is probed again after 300,000,000 ticks (30 s) and an
                            // unreachable one after 100,000,000 ticks (10 s). Traffic is still
                            // sampled on every poll.
                            var currentState = Read();
                            // Explicit network/profile changes remain immediate.
                            if (Interlocked.Exchange(ref probeRequested, 0) != 0 ||
                                !hasSample || clock() - nextSample >=
                                (currentState.Reachable ? 30L : 10L) * Stopwatch.Frequency)
                            {
                                var result = await ConnectionProbe
                                    .CheckAsync(this.probe, samplingRequest.Token)
                                    .ConfigureAwait(false);
                                // DNS is checked only after the main probe succeeded. A false
                                // answer, or any error within the 4500 ms deadline, turns the
                                // result into an unreachable DNS failure.
                                if (result.Reachable && dns != null)
                                {
                                    try
                                    {
                                        if (!await CancellableIo.Deadline(
                                            dns, 4500, samplingRequest.Token, wait)
                                            .ConfigureAwait(false))
                                            throw new System.IO.IOException(
                                                "Internal DNS response failed");
                                    }
                                    catch (Exception ex)
                                    {
                                        // Cancellation passes through here instead of being
                                        // recorded as a DNS failure.
                                        samplingRequest.Token.ThrowIfCancellationRequested();
                                        result = new ConnectionProbe.Result
                                        {
                                            Reachable = false,
                                            DnsFailure = true,
                                            Delay = -1,
                                            Error = "Internal DNS check failed",
                                            ErrorCode = "dns_" + ConnectionProbe.ErrorCode(ex)
                                        };
                                    }
                                }
                                bool dnsFailure;
                                RecoveryAction action;
                                lock (gate)
                                {
                                    samplingRequest.Token.ThrowIfCancellationRequested();
                                    // A RequestProbe made during the probe discards this result;
                                    // the thrown cancellation is swallowed by the handler below.
                                    if (checkedRevision != revision)
                                        throw new OperationCanceledException();
                                    // nextSample holds the time of the last recorded sample and
                                    // drives the probe interval above.
                                    nextSample = clock();
                                    hasSample = true;
                                    action = recovery.Observe(result, nextSample);
                                    state.Checked = true;
                                    state.Reachable = result.Reachable;
                                    state.Delay = result.Delay;
                                    state.Error = result.Error;
                                    state.ErrorCode = result.ErrorCode;
                                    state.DnsFailure = result.DnsFailure; dnsFailure = result.DnsFailure;
                                    state.RecoveryState = result.Reachable ? null
                                        : result.DnsFailure ? "dns_failed" : "health_failed";
                                    state.HealthyFor = recovery.HealthyFor(nextSample);
                                    state.RecoveryAttempt = recovery.Attempts;
                                    // Without validated candidates, Restart is the complete
                                    // exhaustion path dispatched by the owning startup flow.
                                    // Multi-candidate clients reserve it for resolver failures.
                                    state.RestartRequested = action == RecoveryAction.Restart &&
                                        (select == null || result.DnsFailure);
                                    // The reset message is set as soon as RouteRecovery asks for a
                                    // reset, before any reset runs.
                                    state.RecoveryMessage = action == RecoveryAction.ResetConnections
                                        ? "Обновление сетевых соединений VPN после повторных ошибок проверки."
                                        : null;
                                }
                                // Candidate switching runs for any action other than None on a
                                // health failure, but not on a DNS failure, which is left to the
                                // restart flag set above. If no switch happened and the action was
                                // Restart, the restart flag is raised after all.
                                if (!dnsFailure && action != RecoveryAction.None && select != null)
                                {
                                    var switched = await TrySwitch(checkedRevision,
                                        samplingRequest.Token)
                                        .ConfigureAwait(false);
                                    lock (gate)
                                    {
                                        if (!samplingRequest.IsCancellationRequested && checkedRevision == revision &&
                                            !switched && action == RecoveryAction.Restart)
                                            state.RestartRequested = true;
                                    }
                                }
                                // Without candidates, a reset action calls the owned reset
                                // directly. On success the sample is marked unchecked and
                                // probeRequested is set, so the next iteration probes again after
                                // one poll interval instead of waiting out the 10 s or 30 s
                                // interval.
                                if (action == RecoveryAction.ResetConnections &&
                                    select == null && !dnsFailure && recover != null)
                                {
                                    try
                                    {
                                        samplingRequest.Token.ThrowIfCancellationRequested();
                                        await CancellableIo.Wait(recover(samplingRequest.Token),
                                            samplingRequest.Token).ConfigureAwait(false);
                                        lock (gate)
                                        {
                                            if (!samplingRequest.IsCancellationRequested &&
                                                checkedRevision == revision)
                                            {
                                                state.RecoveryMessage =
                                                    "Обновление сетевых соединений VPN после повторных ошибок проверки.";
                                                state.Checked = false;
                                                state.Delay = -1;
                                                state.RestartRequested = false;
                                                Interlocked.Exchange(ref probeRequested, 1);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Reset failure remains unchecked so Restart
                                        // remains available without a stale health
                                        // sample or repeated reset loop.
                                        samplingRequest.Token.ThrowIfCancellationRequested();
                                        // The error code is recorded only if no newer revision has
                                        // started.
                                        lock (gate)
                                            if (checkedRevision == revision)
                                                state.RecoveryState =
                                                    "reset_" + ConnectionProbe.ErrorCode(ex);
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation of this iteration alone, from RequestProbe or a stale
                            // revision, ends the iteration quietly; only monitor shutdown reaches
                            // the outer handler.
                            cancel.Token.ThrowIfCancellationRequested();
                        }
                        finally
                        {
                            // Cleared before the using block disposes the source, so RequestProbe
                            // never cancels a disposed source.
                            lock (gate) { activeProbe = null; }
                        }
                    }
                    // The poll pause follows every iteration, including abandoned ones, and only
                    // Dispose cancels it.
                    await CancellableIo.Wait(wait(pollMilliseconds, cancel.Token),
                        cancel.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of the monitor is expected here, and the while condition then
                    // ends the loop; any other cancellation is rethrown and faults the worker.
                    if (!cancel.IsCancellationRequested) throw;
                }
            }
        }

        /// <summary>
        /// Wraps the select callback as a bool-returning task, the same shape
        /// CancellableIo.Deadline takes for the DNS check; true only means the call completed.
        /// </summary>
        private async Task<bool> SelectCandidate(string tag,
            CancellationToken token)
        {
            await CancellableIo.Wait(select(tag, token), token).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Same wrapping for the owned reset callback.
        /// </summary>
        private async Task<bool> ResetOwned(CancellationToken token)
        {
            await CancellableIo.Wait(recover(token), token).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Asks RouteRecovery for a protocol-recovery ticket and, if one is granted, probes the
        /// other candidates under a 30 s overall deadline. It returns true only when a candidate
        /// was selected; a stale revision or a refused ticket returns false without probing.
        /// </summary>
        private async Task<bool> TrySwitch(int checkedRevision,
            CancellationToken token)
        {
            int ticket;
            string current;
            lock (gate)
            {
                token.ThrowIfCancellationRequested();
                if (checkedRevision != revision ||
                    !recovery.TryProtocolRecovery(clock(), out ticket))
                    return false;
                // The protocol in use is captured under the lock so ProbeCandidates can skip it.
                current = state.Protocol;
                state.RecoveryState = "candidate_probe";
            }
            // The finally block releases the ticket only on this path, since the early return
            // above never obtained one.
            try
            {
                return await CancellableIo.Deadline(
                    t => ProbeCandidates(current, checkedRevision, ticket, t), 30000,
                    token, wait).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A candidate that merely fails all checks is normal fallback
                // behavior; only monitor shutdown is an operation cancellation.
                token.ThrowIfCancellationRequested();
                // The failure code is written only if the revision is still current.
                lock (gate)
                    if (checkedRevision == revision)
                        state.RecoveryState =
                            "candidate_" + ConnectionProbe.ErrorCode(ex);
                return false;
            }
            finally { recovery.EndProtocolRecovery(ticket); }
        }

        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled, a newer revision exists,
        /// or RouteRecovery no longer accepts the ticket at the current clock. It is called around
        /// each await so a stale switch stops before its next side effect.
        /// </summary>
        private void CheckTicket(int checkedRevision, int ticket,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lock (gate)
                if (checkedRevision != revision ||
                    !recovery.ValidProtocolTicket(ticket, clock()))
                    throw new OperationCanceledException();
        }

        /// <summary>
        /// Tries the other candidates in order and stops at the first reachable one. Each probe
        /// request is capped at 10 s, and selection and reset at 3 s each, all inside TrySwitch's
        /// 30 s limit.
        /// </summary>
        private async Task<bool> ProbeCandidates(string current,
            int checkedRevision, int ticket, CancellationToken token)
        {
            foreach (var tag in recovery.Candidates.Where(tag => tag != current))
            {
                CheckTicket(checkedRevision, ticket, token);
                var result = await ConnectionProbe.CheckAsync(
                    (url, cancel) => CancellableIo.Deadline(
                        t => candidateProbe(tag, url, t),
                        10000, cancel, wait),
                    token).ConfigureAwait(false);
                // An unreachable candidate is skipped without recording anything.
                if (!result.Reachable) continue;
                try
                {
                    CheckTicket(checkedRevision, ticket, token);
                    await CancellableIo.Deadline(
                        t => SelectCandidate(tag, t), 3000, token, wait)
                        .ConfigureAwait(false);
                    lock (gate)
                    {
                        CheckTicket(checkedRevision, ticket, token);
                        // Recording the selection and publishing the new protocol happen under one
                        // lock after a final ticket check, so a revision change cannot slip in
                        // between them.
                        recovery.ProtocolSelected(tag, clock(), ticket);
                        state.Protocol = tag;
                        // Invalidate stale health before the post-selection
                        // liveness proof below.
                        state.Checked = false;
                        state.Reachable = false;
                        state.RestartRequested = false;
                        state.HealthyFor = 0;
                        state.Delay = -1;
                        state.RecoveryState = "protocol_switched";
                        // probeRequested makes the next iteration test the new route without
                        // waiting for the interval.
                        Interlocked.Exchange(ref probeRequested, 1);
                    }
                    CheckTicket(checkedRevision, ticket, token);
                    try
                    {
                        // A failed reset after the switch is recorded as reset_ plus the error
                        // code, but the method still returns true because the selection already
                        // took effect.
                        await CancellableIo.Deadline(
                            t => ResetOwned(t), 3000, token, wait)
                            .ConfigureAwait(false);
                        CheckTicket(checkedRevision, ticket, token);
                    }
                    catch (Exception ex)
                    {
                        token.ThrowIfCancellationRequested();
                        lock (gate)
                            if (checkedRevision == revision)
                                state.RecoveryState =
                                    "reset_" + ConnectionProbe.ErrorCode(ex);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed selection ends the search instead of trying the next candidate.
                    token.ThrowIfCancellationRequested();
                    lock (gate)
                        if (checkedRevision == revision)
                            state.RecoveryState =
                                "select_" + ConnectionProbe.ErrorCode(ex);
                    return false;
                }
            }
            // Reached only when no other candidate was reachable.
            lock (gate)
                if (!token.IsCancellationRequested &&
                    checkedRevision == revision)
                    state.RecoveryState = "candidates_failed";
            return false;
        }

        /// <summary>
        /// Cancels the worker and clears the health fields under the lock, without waiting for the
        /// worker; its end can be awaited through Completion. The worker checks its linked token
        /// before writing state, so the cleared values stay in place.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                cancel.Cancel();
                state.Checked = false;
                state.Reachable = false;
                state.RestartRequested = false;
                state.RecoveryMessage = null;
                state.HealthyFor = 0;
                state.RecoveryState = null;
            }
        }

        /// <summary>
        /// The worker task. It completes when the loop exits after Dispose, or faults if an
        /// exception other than the handled cancellations escapes.
        /// </summary>
        internal Task Completion
        {
            get { return worker; }
        }
    }
}
