/*
 * Starts one sing-box core for a session from a private copy of its configuration and exposes the
 * core's clash API to a ConnectionMonitor. The constructor adds a free loopback port and a random
 * secret as the API controller, applies the protocol and DNS provider RouteRecovery currently
 * holds, writes the config to a temporary file and launches the core. It polls the version
 * endpoint until the core answers, exits or ten seconds pass, then builds the monitor, whose
 * probes, resets, protocol switches and DNS checks all go through Send. A failure while starting
 * disposes what exists and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVia
{
    // The engine's sing-box process (core/sing-box.exe beside DordeVia.exe), driven through its clash API.
    internal sealed class OwnedCore : ICoreRuntime
    {
        private readonly Process process;
        private readonly HttpClient http;
        private readonly string file;

        public ConnectionMonitor Monitor { get; }
        public bool HasExited { get { return process.HasExited; } }
        public int ExitCode { get { return process.ExitCode; } }

        internal OwnedCore(JObject config, CancellationToken cancel, RouteRecovery recovery)
        {
            // Cloned so the edits below never reach the caller's object.
            config = (JObject)config.DeepClone();
            // Port 0 lets the OS pick a free loopback port; the listener stops at once so the core
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // 16 random bytes give a 32-character hex secret, written into the config and sent as
            // the Bearer token on every request.
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            string secret = string.Concat(bytes.Select(b => b.ToString("x2")));
            config["experimental"] = JObject.FromObject(new { clash_api = new { external_controller = "127.0.0.1:" + port, secret } });
            var selector = ((JArray)config["outbounds"]).FirstOrDefault(o => (string)o["tag"] == "proxy" && (string)o["type"] == "selector");
            // The selector starts on the protocol RouteRecovery last recorded, so a restarted core
            // keeps an earlier switch; without candidates the config's own default stands.
            if (recovery.Candidates.Length > 0 && selector != null) selector["default"] = recovery.Protocol;
            string dnsProvider = recovery.DnsProvider;
            // References to proxy-dns, as the final server or in rules, move to the current
            // provider: with dns-quad9 current, final proxy-dns becomes dns-quad9, while rules
            // naming other servers stay as they are.
            if (dnsProvider != null && config["dns"] is JObject dns)
            {
                if ((string)dns["final"] == "proxy-dns") dns["final"] = dnsProvider;
                foreach (var rule in ((dns["rules"] as JArray) ?? new JArray()).OfType<JObject>())
                    if ((string)rule["server"] == "proxy-dns") rule["server"] = dnsProvider;
            }
            file = Path.GetTempFileName();
            http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            try
            {
                File.WriteAllText(file, config.ToString(Formatting.None), new UTF8Encoding(false));
                var core = Path.Combine(Program.Root, "core", "sing-box.exe");
                process = Process.Start(new ProcessStartInfo(core, "run -c \"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true });
                // Each round checks cancellation, an early exit and the 10 s deadline, pings
                // version with a 1 s limit, then waits 200 ms or until cancellation.
                var deadline = Stopwatch.StartNew();
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (process.HasExited) throw new IOException("Сетевое ядро остановилось при запуске (код " + process.ExitCode + ")");
                    if (deadline.ElapsedMilliseconds > 10000) throw new IOException("Сетевое ядро не отвечает");
                    // Failed pings are swallowed while the core starts; once the caller's token is
                    // cancelled, the filter lets the exception out.
                    try
                    {
                        using (var ping = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                        {
                            ping.CancelAfter(1000);
                            using (var answer = http.GetAsync("version", ping.Token).GetAwaiter().GetResult())
                                if (answer.IsSuccessStatusCode) break;
                        }
                    }
                    catch (Exception) when (!cancel.IsCancellationRequested) { }
                    cancel.WaitHandle.WaitOne(200);
                }
                // With fewer than two candidates, the monitor gets no candidateProbe or select
                // call.
                bool switching = recovery.Candidates.Length >= 2;
                // The DNS check queries a fresh random name, so no cached answer can serve it, and
                // any reply with a Status field counts as working, NXDOMAIN included.
                Monitor = new ConnectionMonitor(
                    (url, token) => Delay("proxy", url, token),
                    token => Send(HttpMethod.Get, "connections", null, token),
                    recover: token => Send(HttpMethod.Delete, "connections", null, token),
                    recovery: recovery,
                    candidateProbe: switching ? (tag, url, token) => Delay(tag, url, token) : (Func<string, string, CancellationToken, Task<long>>)null,
                    select: switching ? (tag, token) => Send(HttpMethod.Put, "proxies/proxy", new JObject { ["name"] = tag }, token) : (Func<string, CancellationToken, Task>)null,
                    dns: dnsProvider == null ? (Func<CancellationToken, Task<bool>>)null : async token =>
                        (await Send(HttpMethod.Get, "dns/query?name=lansatra" + Guid.NewGuid().ToString("N") + ".example.com&type=A", null, token).ConfigureAwait(false))["Status"] != null);
            }
            catch
            {
                // Monitor and process may still be null here; http and file were set before the
                // try.
                Dispose();
                throw;
            }
        }

        private async Task<long> Delay(string tag, string url, CancellationToken token)
        {
            var answer = await Send(HttpMethod.Get, "proxies/" + Uri.EscapeDataString(tag) + "/delay?url=" + Uri.EscapeDataString(url) + "&timeout=5000", null, token).ConfigureAwait(false);
            return (long)answer["delay"];
        }

        /// <summary>
        /// A non-success status becomes an IOException carrying its code; an empty body, as from a
        /// 204 reply, gives an empty JObject.
        /// </summary>
        private async Task<JObject> Send(HttpMethod method, string path, JObject body, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var answer = await http.SendAsync(request, token).ConfigureAwait(false))
                {
                    string text = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!answer.IsSuccessStatusCode) throw new IOException("Сетевое ядро ответило HTTP " + (int)answer.StatusCode);
                    return text.Length == 0 ? new JObject() : JObject.Parse(text);
                }
            }
        }

        /// <summary>
        /// The monitor is disposed first, then the core is killed and given up to 5 s to exit, and
        /// the temp file is removed last; errors from both the kill and the delete are ignored.
        /// </summary>
        public void Dispose()
        {
            Monitor?.Dispose();
            if (process != null)
            {
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch { }
                process.Dispose();
            }
            http.Dispose();
            try { File.Delete(file); } catch { }
        }
    }
}
