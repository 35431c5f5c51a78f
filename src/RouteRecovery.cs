/*
 * Holds, under one lock, a session's probe failure streak, its current protocol and the DNS
 * provider its core should use. Observe escalates consecutive unreachable results, and
 * RuntimeRestarted clears the streak and, after a DNS failure, moves to the next provider.
 * Protocol recovery runs on numbered tickets: one at a time, at most one start per 60 s, each
 * valid for 30 s, and NetworkChanged bumps the number so outstanding tickets lose effect.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DordeVia
{
    // Failure streak, protocol switching and DNS provider of one session, shared by its monitors.
    // Times are Stopwatch timestamps; durations are milliseconds.
    internal sealed class RouteRecovery
    {
        private readonly object gate = new object();
        private string[] providers = new string[0];
        /// <summary>
        /// A caller's ticket counts only while it equals the current ticket value.
        /// </summary>
        private int provider, failures, ticket;
        private bool lastDnsFailure, healthy, recovering;
        private long healthySince, ticketStarted, lastStart;
        private bool started;
        private string protocol;

        internal string[] Candidates { get; private set; } = new string[0];
        internal string Protocol { get { lock (gate) return protocol; } }
        internal string DnsProvider { get { lock (gate) return providers.Length == 0 ? null : providers[provider]; } }
        internal int Attempts { get { lock (gate) return failures; } }

        internal void ConfigureDns(JObject config)
        {
            var servers = (config.SelectToken("dns.servers") as JArray) ?? new JArray();
            var candidates = Engine.ProtocolCandidates(config);
            var selector = ((config["outbounds"] as JArray) ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(o => (string)o["tag"] == "proxy" && (string)o["type"] == "selector");
            lock (gate)
            {
                // Providers keep this fixed order, filtered to tags defined in dns.servers; for
                // example, servers proxy-dns and dns-google give [proxy-dns, dns-google], and the
                // index restarts at the first.
                providers = new[] { "proxy-dns", "dns-quad9", "dns-google" }
                    .Where(tag => servers.Any(s => (string)s["tag"] == tag)).ToArray();
                provider = 0;
                Candidates = candidates ?? new string[0];
                protocol = selector == null ? null : (string)selector["default"];
            }
        }

        internal RecoveryAction Observe(ConnectionProbe.Result result, long now)
        {
            lock (gate)
            {
                if (result.Reachable)
                {
                    failures = 0;
                    // healthySince is set only on the first reachable probe after any unhealthy
                    // spell, so a run of successes is measured from its start.
                    if (!healthy) { healthy = true; healthySince = now; }
                    return RecoveryAction.None;
                }
                healthy = false;
                failures++;
                lastDnsFailure = result.DnsFailure;
                // Streak trace: the 1st failure gives None, the 2nd ResetConnections, the 3rd and
                // later Restart.
                return failures == 2 ? RecoveryAction.ResetConnections
                    : failures >= 3 ? RecoveryAction.Restart : RecoveryAction.None;
            }
        }

        internal long HealthyFor(long now)
        {
            lock (gate) return healthy ? Milliseconds(now - healthySince) : 0;
        }

        internal bool TryProtocolRecovery(long now, out int ticket)
        {
            lock (gate)
            {
                ticket = 0;
                // Refused while a recovery runs or within 60 s of the last start; while started is
                // false, as initially or after NetworkChanged, the 60 s wait does not apply.
                if (recovering || (started && now - lastStart < 60 * Stopwatch.Frequency)) return false;
                recovering = true;
                started = true;
                lastStart = ticketStarted = now;
                ticket = ++this.ticket;
                return true;
            }
        }

        internal bool ValidProtocolTicket(int ticket, long now)
        {
            lock (gate) return Valid(ticket, now);
        }

        private bool Valid(int ticket, long now)
        {
            // A ticket issued at t is accepted until just before t + 30 s, and never after a newer
            // ticket, EndProtocolRecovery or NetworkChanged.
            return recovering && ticket == this.ticket && now - ticketStarted < 30 * Stopwatch.Frequency;
        }

        internal void EndProtocolRecovery(int ticket)
        {
            lock (gate) if (ticket == this.ticket) recovering = false;
        }

        internal void ProtocolSelected(string tag, long now, int ticket)
        {
            lock (gate)
            {
                if (!Valid(ticket, now)) return;
                protocol = tag;
                failures = 0;
            }
        }

        internal void NetworkChanged()
        {
            lock (gate)
            {
                failures = 0;
                healthy = false;
                started = false;
                recovering = false;
                ticket++;
            }
        }

        internal void RuntimeRestarted()
        {
            lock (gate)
            {
                // The provider rotates only if the streak before this restart ended with a DNS
                // failure; with three providers, index 2 wraps to 0.
                if (failures > 0 && lastDnsFailure && providers.Length > 0)
                    provider = (provider + 1) % providers.Length;
                failures = 0;
                healthy = false;
                lastDnsFailure = false;
            }
        }

        internal long RetryAfterMilliseconds(long now)
        {
            lock (gate)
            {
                // Gives 0 without failures or before any recovery start; otherwise the rest of the
                // 60 s since the last start, floored at 0.
                if (failures == 0 || !started) return 0;
                return Math.Max(0, Milliseconds(lastStart + 60 * Stopwatch.Frequency - now));
            }
        }

        private static long Milliseconds(long ticks) { return ticks * 1000 / Stopwatch.Frequency; }
    }
}
