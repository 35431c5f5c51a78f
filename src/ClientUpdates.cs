/*
 * Runs a single update-status check against a fixed HTTPS endpoint and returns a strictly
 * validated result, or throws one generic IOException for any failure. CheckAsync validates the
 * caller's JSON through BuildRequest, then runs FetchAsync on the thread pool under a combined
 * caller, lifetime and deadline token. FetchAsync posts the body, bounds and decodes the reply,
 * and hands it to ParseResponse, which checks it with ValidateJsonLexemes before accepting it. The
 * active semaphore allows one check at a time, and the shared HttpClient is created lazily under
 * transportGate. Dispose cancels any running check and blocks later ones.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace DordeVia
{
    internal sealed class ClientUpdates : IDisposable
    {
        /// <summary>
        /// Exactly 64 lowercase hex characters; \z rather than $ also rejects a trailing newline.
        /// </summary>
        static readonly Regex Hash = new Regex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three dot-separated parts of one to five digits with no leading zeros, so "1.2.3" and
        /// "0.10.0" match but "01.2.3" and "1.2" do not.
        /// </summary>
        static readonly Regex Version = new Regex(@"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z", RegexOptions.CultureInvariant);
        internal const string StatusEndpoint = "https://it.updates.example/vpn/client/status/";
        internal const string UpdatesPage = "https://it.updates.example/vpn/apps/";
        internal const string Unavailable = "Update status is unavailable.";
        internal const int MaximumResponseBytes = 16384;
        internal const int DeadlineMilliseconds = 9000;
        HttpClient http;
        readonly string version;
        readonly int deadlineMilliseconds;
        /// <summary>
        /// Held as an int so Interlocked and Volatile can read and set it; it is nonzero once
        /// Dispose has run.
        /// </summary>
        int disposed;

        internal ClientUpdates(string appVersion)
            : this(appVersion, DeadlineMilliseconds) { }

        readonly object transportGate = new object();
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly SemaphoreSlim active = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The timeout must lie between 1 and DeadlineMilliseconds; a longer deadline is rejected
        /// rather than clamped.
        /// </summary>
        ClientUpdates(string appVersion, int timeoutMilliseconds)
        {
            if (!ValidVersion(appVersion) || timeoutMilliseconds < 1 || timeoutMilliseconds > DeadlineMilliseconds) throw Failure();
            version = appVersion;
            deadlineMilliseconds = timeoutMilliseconds;
        }

        /// <summary>
        /// Supplies its own handler, which the created client takes ownership of and disposes with
        /// itself.
        /// </summary>
        internal ClientUpdates(string appVersion, HttpMessageHandler handler, int timeoutMilliseconds)
            : this(appVersion, timeoutMilliseconds)
        {
            if (handler == null) throw Failure();
            http = CreateClient(handler);
        }

        internal static HttpClientHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseDefaultCredentials = false,
                Credentials = null,
                PreAuthenticate = false,
                AutomaticDecompression = DecompressionMethods.None,
                MaxResponseHeadersLength = 16,
                SslProtocols = SslProtocols.Tls12
            };
        }

        static HttpClient CreateClient(HttpMessageHandler handler)
        {
            // The client disposes the handler, and its own timeout is disabled because CheckAsync
            // enforces the deadline through cancellation.
            return new HttpClient(handler, true)
            {
                Timeout = Timeout.InfiniteTimeSpan,
                MaxResponseContentBufferSize = MaximumResponseBytes
            };
        }

        /// <summary>
        /// Builds the default client on first use; sharing transportGate with Dispose keeps a new
        /// client from being created after disposal.
        /// </summary>
        HttpClient Transport()
        {
            lock (transportGate)
            {
                if (Volatile.Read(ref disposed) != 0) throw Failure();
                if (http == null) http = CreateClient(CreateHandler());
                return http;
            }
        }

        internal async Task<JObject> CheckAsync(JObject input, CancellationToken cancel)
        {
            bool owned = false;
            CancellationTokenSource owner = null;
            Task<JObject> operation = null;
            try
            {
                try
                {
                    // Input is validated before the semaphore is taken, so bad input never holds
                    // the gate.
                    var request = BuildRequest(input);
                    // Wait(0) does not block: a second check started while one is still running
                    // fails at once instead of queueing.
                    if (Volatile.Read(ref disposed) != 0 || cancel.IsCancellationRequested || !active.Wait(0)) throw Failure();
                    owned = true;
                    // The linked token fires on caller cancellation, on Dispose through lifetime,
                    // or when the deadline set on the next line passes.
                    owner = CancellationTokenSource.CreateLinkedTokenSource(cancel, lifetime.Token);
                    owner.CancelAfter(deadlineMilliseconds);
                    bool hasProfile = request["profile_key"] != null;
                    string body = request.ToString(Newtonsoft.Json.Formatting.None);
                    var token = owner.Token;
                    operation = Task.Run(() => FetchAsync(body, hasProfile, token));
                    // This delay never finishes by itself; it completes only as cancelled, so it
                    // wins the race exactly when the token fires.
                    var delay = Task.Delay(Timeout.Infinite, token);
                    Task finished = await Task.WhenAny(operation, delay).ConfigureAwait(false);
                    if (!ReferenceEquals(finished, operation)) throw Failure();
                    token.ThrowIfCancellationRequested();
                    return await operation.ConfigureAwait(false);
                }
                catch
                {
                    // Every error, including cancellation and timeout, is rethrown as the same
                    // IOException, so callers cannot tell causes apart.
                    throw Failure();
                }
            }
            finally
            {
                if (owner != null)
                {
                    // Cancelling here stops a fetch that is still running after a timeout or a
                    // failure.
                    try { owner.Cancel(); } catch { }
                    owner.Dispose();
                }
                if (owned)
                {
                    // A fetch still in flight keeps the semaphore until it actually ends, so no
                    // new request can overlap a lingering one.
                    if (operation != null && !operation.IsCompleted) ReleaseWhenDone(operation, active);
                    else
                    {
                        // Reading Exception marks the fault as observed so it is not reported
                        // later as unobserved.
                        if (operation != null && operation.IsFaulted) { var ignored = operation.Exception; }
                        active.Release();
                    }
                }
            }
        }

        JObject BuildRequest(JObject input)
        {
            // Only profile_key and profile_config are allowed, and both or neither must be
            // present; for example, {} yields {"schema":1,"platform":"windows","version":"1.2.3"}
            // for version 1.2.3.
            if (input == null || input.Properties().Any(p =>
                    p.Name != "profile_key" && p.Name != "profile_config")) throw Failure();
            var key = input["profile_key"];
            var config = input["profile_config"];
            if ((key == null) != (config == null)) throw Failure();
            if (key != null)
            {
                if (key.Type != JTokenType.String || config.Type != JTokenType.String ||
                    !Hash.IsMatch((string)key) || !Hash.IsMatch((string)config)) throw Failure();
            }
            var request = JObject.FromObject(new { schema = 1, platform = "windows", version });
            if (key != null)
            {
                request["profile_key"] = (string)key;
                request["profile_config"] = (string)config;
            }
            return request;
        }

        async Task<JObject> FetchAsync(string body, bool hasProfile, CancellationToken cancel)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, StatusEndpoint))
            {
                request.Content = new StringContent(body, new System.Text.UTF8Encoding(false), "application/json");
                request.Headers.Accept.ParseAdd("application/json");
                // ResponseHeadersRead leaves the body unbuffered, so its size is bounded by the
                // read loop below and not by the client buffer.
                using (var response = await Transport().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    cancel.ThrowIfCancellationRequested();
                    if (!response.IsSuccessStatusCode || response.Content == null) throw Failure();
                    var contentType = response.Content.Headers.ContentType;
                    // Requires a JSON media type, a charset that is absent or UTF-8 (quotes
                    // trimmed), no content encoding, and a declared length within the limit.
                    if (contentType == null ||
                        !string.Equals(contentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                        !(string.IsNullOrEmpty(contentType.CharSet) ||
                          string.Equals(contentType.CharSet.Trim('"'), "utf-8", StringComparison.OrdinalIgnoreCase)) ||
                        response.Content.Headers.ContentEncoding.Count != 0 ||
                        response.Content.Headers.ContentLength > MaximumResponseBytes) throw Failure();
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var ms = new MemoryStream())
                    {
                        var buffer = new byte[2048];
                        int read;
                        do
                        {
                            cancel.ThrowIfCancellationRequested();
                            // Asks for at most one byte past the limit: with 16384 bytes held, the
                            // next read requests 1 byte, and any byte that arrives pushes the
                            // length to 16385 and fails.
                            read = await stream.ReadAsync(buffer, 0,
                                Math.Min(buffer.Length, MaximumResponseBytes + 1 - (int)ms.Length),
                                cancel).ConfigureAwait(false);
                            if (read > 0)
                            {
                                ms.Write(buffer, 0, read);
                                if (ms.Length > MaximumResponseBytes) throw Failure();
                            }
                        } while (read > 0);
                        cancel.ThrowIfCancellationRequested();
                        // The throwing UTF-8 decoder turns invalid byte sequences into an
                        // exception instead of replacement characters.
                        return ParseResponse(new System.Text.UTF8Encoding(false, true).GetString(ms.ToArray()), hasProfile);
                    }
                }
            }
        }

        internal static bool ValidVersion(string value)
        {
            // 17 is the longest possible match, five digits per part plus two dots, so the length
            // check only rejects early.
            return value != null && value.Length <= 17 && Version.IsMatch(value);
        }

        /// <summary>
        /// Compares parts numerically, so "1.10.0" is greater than "1.9.0" because 10 &gt; 9;
        /// inputs must already pass ValidVersion, which keeps int.Parse in range.
        /// </summary>
        static int CompareVersions(string left, string right)
        {
            var a = left.Split('.');
            var b = right.Split('.');
            for (int i = 0; i < 3; i++)
            {
                int compared = int.Parse(a[i], CultureInfo.InvariantCulture)
                    .CompareTo(int.Parse(b[i], CultureInfo.InvariantCulture));
                if (compared != 0) return compared;
            }
            return 0;
        }

        /// <summary>
        /// Accepts only an object with exactly schema 1 and four string fields, each appearing
        /// once, and returns a freshly built copy.
        /// </summary>
        internal static JObject ParseResponse(string body, bool hasProfile)
        {
            // The lexical scan runs first and rejects numbers other than 1, literals, arrays,
            // single quotes and comments before the reader sees them.
            ValidateJsonLexemes(body);
            using (var source = new StringReader(body))
            using (var reader = new Newtonsoft.Json.JsonTextReader(source)
            {
                MaxDepth = 4,
                DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
                FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal
            })
            {
                var value = new JObject();
                if (!reader.Read() || reader.TokenType != Newtonsoft.Json.JsonToken.StartObject) throw Failure();
                while (reader.Read() && reader.TokenType != Newtonsoft.Json.JsonToken.EndObject)
                {
                    if (reader.TokenType != Newtonsoft.Json.JsonToken.PropertyName || reader.QuoteChar != '"') throw Failure();
                    string name = (string)reader.Value;
                    // Stored values are never null, so a non-null lookup means the name is a
                    // duplicate.
                    if (value[name] != null || !reader.Read()) throw Failure();
                    if (name == "schema")
                    {
                        if (reader.TokenType != Newtonsoft.Json.JsonToken.Integer ||
                            Convert.ToString(reader.Value, CultureInfo.InvariantCulture) != "1") throw Failure();
                        value[name] = 1;
                    }
                    else if (name == "latest_version" || name == "minimum_version" ||
                             name == "profile_status" || name == "profile_reason")
                    {
                        if (reader.TokenType != Newtonsoft.Json.JsonToken.String || reader.QuoteChar != '"') throw Failure();
                        value[name] = (string)reader.Value;
                    }
                    else throw Failure();
                }
                // A further successful Read means trailing content after the object; a count of 5
                // means every expected field appeared.
                if (reader.TokenType != Newtonsoft.Json.JsonToken.EndObject || reader.Read() ||
                    value.Count != 5 || value["schema"] == null) throw Failure();
                string latest = (string)value["latest_version"];
                string minimum = (string)value["minimum_version"];
                if (!ValidVersion(latest) || !ValidVersion(minimum) || CompareVersions(minimum, latest) > 0) throw Failure();
                string status = (string)value["profile_status"];
                string reason = (string)value["profile_reason"];
                // Without a profile only none/none is valid; with one, each status allows only its
                // listed reasons, so current/key_rotated fails.
                bool valid = (status == "none" && reason == "none" && !hasProfile) ||
                             (hasProfile && (
                                 (status == "current" && reason == "none") ||
                                 (status == "update_required" && (reason == "configuration_changed" || reason == "key_rotated")) ||
                                 (status == "access_disabled" && reason == "access_disabled") ||
                                 (status == "unknown" && reason == "unrecognized")));
                if (!valid) throw Failure();
                return JObject.FromObject(new
                {
                    schema = 1,
                    latest_version = latest,
                    minimum_version = minimum,
                    profile_status = status,
                    profile_reason = reason
                });
            }
        }

        /// <summary>
        /// Outside strings only structural characters, whitespace and the digit 1 may appear;
        /// inside strings raw control characters are rejected and escapes skip the following
        /// character.
        /// </summary>
        static void ValidateJsonLexemes(string json)
        {
            bool quoted = false, escaped = false;
            char lastNonWhitespace = '\0';
            foreach (char character in json)
            {
                if (quoted)
                {
                    if (character < 0x20) throw Failure();
                    if (escaped) escaped = false;
                    else if (character == '\\') escaped = true;
                    else if (character == '"') quoted = false;
                    continue;
                }
                if (character == '"') { quoted = true; lastNonWhitespace = character; continue; }
                if (character == ' ' || character == '\r' || character == '\n' || character == '\t') continue;
                switch (character)
                {
                    case '{': case '}': case ':': case ',': case '1':
                        // Rejects a comma directly before a closing brace, as in {"a":"b",}.
                        if (character == '}' && lastNonWhitespace == ',') throw Failure();
                        lastNonWhitespace = character;
                        continue;
                    default:
                        throw Failure();
                }
            }
        }

        /// <summary>
        /// Every failure gets the same message, so nothing about the cause reaches the caller.
        /// </summary>
        static IOException Failure()
        {
            return new IOException(Unavailable);
        }

        static void ReleaseWhenDone(Task operation, SemaphoreSlim gate)
        {
            // Runs synchronously on the completing thread and reads Exception so a faulted fetch
            // is observed before the gate is released.
            operation.ContinueWith(
                delegate(Task done) { var ignored = done.Exception; gate.Release(); },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        public void Dispose()
        {
            // The exchange makes disposal run once even when called concurrently or repeatedly.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                // Cancelling lifetime reaches any running check through its linked token.
                try { lifetime.Cancel(); } catch { }
                lock (transportGate) if (http != null) http.Dispose();
            }
        }
    }
}
