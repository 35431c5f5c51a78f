/*
 * Drives Engine, ConnectionMonitor and RouteRecovery with injected clocks, waits, probes and core
 * launchers. This lets backoff, health failures, protocol switching, DNS provider rotation and the
 * protocol-recovery cooldown be checked without a real core or network. Clocks are longs in
 * Stopwatch ticks, moved by hand or by a delay callback, and the injected waits last only
 * milliseconds. RouteRecovery is built from a validated config and shared: the monitor changes it
 * and the test reads it, sometimes after the monitor is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVia.Tests
{
    public class RecoveryTests
    {
        /// <summary>
        /// Checks up to 400 times, 50 ms apart (about 20 s), then asserts once more so a late
        /// success still counts.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// A core that never exits. Its monitor uses the given probe (30 ms by default) and reports
        /// traffic totals 1 and 2, and it receives the RouteRecovery the engine passes to the
        /// launcher.
        /// </summary>
        sealed class Core : ICoreRuntime
        {
            public Core(RouteRecovery recovery, Func<string, CancellationToken, Task<long>> probe = null) { Monitor = new ConnectionMonitor(probe ?? ((url, t) => Task.FromResult(30L)), t => Task.FromResult(new JObject { ["uploadTotal"] = 1, ["downloadTotal"] = 2 }), recovery: recovery); }
            public bool HasExited { get { return false; } }
            public int ExitCode { get { return 0; } }
            public ConnectionMonitor Monitor { get; }
            public void Dispose() { Monitor.Dispose(); }
        }

        [Fact]
        public void SessionBacksOffBetweenFailedCoreStartsThenConnects()
        {
            long now = 0;
            int launches = 0;
            // The launcher throws on its first two calls and then returns a working core. Time
            // moves only when the test adds to now, and every wait the engine asks for lasts 10
            // ms.
            using (var engine = new Engine((config, cancel, recovery) =>
                {
                    if (Interlocked.Increment(ref launches) <= 2) throw new IOException("core failed");
                    return new Core(recovery);
                }, () => Interlocked.Read(ref now), (ms, cancel) => Task.Delay(10, cancel)))
            {
                engine.Start(Configs.Basic());
                // After two failures, retryAfterMs is 2000 at now 0. Adding Stopwatch.Frequency
                // (one second of ticks) gives 1000, and a second addition lets the third launch
                // run.
                Until(() => launches == 2 && (long)engine.Status()["retryAfterMs"] == 2000);
                var status = engine.Status();
                Assert.Equal("reconnecting", (string)status["phase"]);
                Assert.Equal(2, (int)status["recoveryAttempt"]);
                Assert.Equal("start_IOException", (string)status["errorCode"]);
                // With the clock frozen, 300 ms of real time must bring no new launch, so retries
                // follow the injected clock rather than the short waits.
                Thread.Sleep(300);
                Assert.Equal(2, launches);
                Interlocked.Add(ref now, Stopwatch.Frequency);
                Assert.Equal(1000, (long)engine.Status()["retryAfterMs"]);
                Interlocked.Add(ref now, Stopwatch.Frequency);
                Until(() => (string)engine.Status()["phase"] == "connected");
                Assert.Equal(3, launches);
                // 30 is the delay returned by the fake probe.
                Assert.Equal(30, (long)engine.Status()["delay"]);
                engine.Stop();
                Assert.Equal("stopped", (string)engine.Status()["phase"]);
            }
        }

        [Fact]
        public void StartingSessionReportsNoFailedCheckBeforeTheFirstCheck()
        {
            // A probe that never completes keeps the session from ever finishing its first health
            // check.
            var never = new TaskCompletionSource<long>();
            using (var engine = new Engine((config, cancel, recovery) => new Core(recovery, (url, t) => never.Task), wait: (ms, cancel) => Task.Delay(10, cancel)))
            {
                engine.Start(Configs.Basic());
                // Once status carries upload, the session is running but still unchecked: the
                // phase must be starting and the message null.
                Until(() => engine.Status()["upload"] != null);
                var status = engine.Status();
                Assert.Equal("starting", (string)status["phase"]);
                Assert.Null((string)status["message"]);
            }
        }

        // A monitor whose clock moves 11 s a poll, so that every poll probes; deadlines never run out.
        static ConnectionMonitor Monitor(RouteRecovery recovery, Func<string, CancellationToken, Task<long>> probe, Func<CancellationToken, Task> recover,
            Func<string, string, CancellationToken, Task<long>> candidateProbe = null, Func<string, CancellationToken, Task> select = null, Func<CancellationToken, Task<bool>> dns = null)
        {
            long now = 0;
            // Any wait other than 3000 ms hangs until cancelled, so only the 3000 ms poll loop
            // moves. Each poll adds 11 s to the clock and then pauses 20 ms of real time.
            return new ConnectionMonitor(probe, t => Task.FromResult(new JObject()), 3000, recover, () => Interlocked.Read(ref now),
                (ms, t) => { if (ms != 3000) return Task.Delay(Timeout.Infinite, t); Interlocked.Add(ref now, 11 * Stopwatch.Frequency); return Task.Delay(20, t); },
                recovery, candidateProbe, select, dns);
        }

        static RouteRecovery Configured(string config)
        {
            // The config goes through Engine.Validate first, so ConfigureDns reads the validated
            // JObject. The tests then read Candidates, Protocol and DnsProvider from it.
            var recovery = new RouteRecovery();
            recovery.ConfigureDns(Engine.Validate(config));
            return recovery;
        }

        /// <summary>
        /// Every probe fails with this message.
        /// </summary>
        static Task<long> Unreachable(string url, CancellationToken cancel) { throw new IOException("HTTP 504 Gateway Timeout"); }

        [Fact]
        public void RepeatedFailuresResetConnectionsThenAskForRestart()
        {
            int resets = 0;
            var recovery = Configured(Configs.Basic());
            Assert.Null(recovery.Protocol);
            Assert.Null(recovery.DnsProvider);
            Assert.Empty(recovery.Candidates);
            // With the basic layout, before the monitor runs, there are no candidates and Protocol
            // and DnsProvider are null. With every probe failing, recover must run exactly once,
            // and a restart must be requested only after at least three attempts. The snapshot
            // still names proxy as the protocol.
            using (var monitor = Monitor(recovery, Unreachable, t => { Interlocked.Increment(ref resets); return Task.FromResult(0); }))
            {
                Until(() => monitor.Read().RestartRequested);
                var snapshot = monitor.Read();
                Assert.Equal(1, resets);
                Assert.True(snapshot.RecoveryAttempt >= 3);
                Assert.Equal("health_HTTP_504+HTTP_504", snapshot.ErrorCode);
                Assert.Equal("proxy", snapshot.Protocol);
            }
        }

        [Fact]
        public void FailingProtocolSwitchesToTheFirstCandidateThatAnswers()
        {
            var selected = new ConcurrentQueue<string>();
            int resets = 0;
            var recovery = Configured(Configs.Selector());
            Assert.Equal(new[] { "primary", "entry-1", "entry-2" }, recovery.Candidates);
            Assert.Equal("primary", recovery.Protocol);
            Assert.Equal("proxy-dns", recovery.DnsProvider);
            // Only entry-2 answers a candidate probe (42 ms). The select callback records every
            // tag chosen, and the DNS check always succeeds.
            using (var monitor = Monitor(recovery, Unreachable, t => { Interlocked.Increment(ref resets); return Task.FromResult(0); },
                (tag, url, t) => tag == "entry-2" ? Task.FromResult(42L) : Unreachable(url, t),
                (tag, t) => { selected.Enqueue(tag); return Task.FromResult(0); }, t => Task.FromResult(true)))
            {
                // primary and entry-1 fail, so entry-2 must be the only tag selected.
                // recovery.Protocol follows the switch, and connections are reset once.
                Until(() => monitor.Read().Protocol == "entry-2");
                Assert.Equal(new[] { "entry-2" }, selected.ToArray());
                Assert.Equal("entry-2", recovery.Protocol);
                Until(() => resets == 1);
            }
        }

        [Fact]
        public void DnsFailuresAskForRestartAndTheNextCoreUsesTheNextProvider()
        {
            var recovery = Configured(Configs.Selector());
            int selects = 0;
            // Every probe and candidate probe answers in 25 ms, but the DNS check returns false.
            // So a restart is requested with no protocol selected, and the error code is
            // dns_IOException.
            using (var monitor = Monitor(recovery, (url, t) => Task.FromResult(25L), t => Task.FromResult(0),
                (tag, url, t) => Task.FromResult(25L), (tag, t) => { Interlocked.Increment(ref selects); return Task.FromResult(0); }, t => Task.FromResult(false)))
            {
                Until(() => monitor.Read().RestartRequested);
                var snapshot = monitor.Read();
                Assert.True(snapshot.DnsFailure);
                Assert.Equal("dns_failed", snapshot.RecoveryState);
                Assert.Equal("dns_IOException", snapshot.ErrorCode);
                Assert.Equal(0, selects);
            }
            // RuntimeRestarted moves to the next server listed after proxy-dns and sets Attempts
            // back to zero.
            recovery.RuntimeRestarted();
            Assert.Equal("dns-quad9", recovery.DnsProvider);
            Assert.Equal(0, recovery.Attempts);
        }

        [Fact]
        public void NetworkChangeEndsTheStreakTheCooldownAndTheTicket()
        {
            bool reachable = false;
            var recovery = Configured(Configs.Basic());
            using (var monitor = Monitor(recovery, (url, t) => Volatile.Read(ref reachable) ? Task.FromResult(20L) : Unreachable(url, t), t => Task.FromResult(0)))
            {
                // Probes fail until reachable is set. Attempts must already be zero when
                // RequestProbe returns, before any further probe has run.
                Until(() => monitor.Read().RecoveryAttempt >= 1);
                Volatile.Write(ref reachable, true);
                monitor.RequestProbe();
                Assert.Equal(0, recovery.Attempts);
                Until(() => monitor.Read().Reachable);
                Assert.Equal(0, monitor.Read().RecoveryAttempt);
            }
            // The cooldown traced in seconds of ticks. A ticket taken at 0 blocks another at 1 and
            // is valid until just under 30. After EndProtocolRecovery, a new ticket is refused at
            // 59 and granted at 60. NetworkChanged voids the current ticket and lifts the
            // cooldown, so 61 is granted.
            long second = Stopwatch.Frequency;
            Assert.True(recovery.TryProtocolRecovery(0, out int ticket));
            Assert.False(recovery.TryProtocolRecovery(second, out _));
            Assert.True(recovery.ValidProtocolTicket(ticket, 29 * second));
            Assert.False(recovery.ValidProtocolTicket(ticket, 30 * second));
            recovery.EndProtocolRecovery(ticket);
            Assert.False(recovery.TryProtocolRecovery(59 * second, out _));
            Assert.True(recovery.TryProtocolRecovery(60 * second, out ticket));
            recovery.NetworkChanged();
            Assert.False(recovery.ValidProtocolTicket(ticket, 61 * second));
            Assert.True(recovery.TryProtocolRecovery(61 * second, out _));
        }
    }
}
