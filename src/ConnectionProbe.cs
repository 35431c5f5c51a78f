/*
 * Probes connectivity by calling a caller-supplied request function on each URL in Urls in order,
 * stopping at the first one that returns a positive delay. A blocking path and a cancellable async
 * path build the same Result: reachable with that delay, or unreachable with delay -1, error text
 * and a code prefixed "health_". ErrorCode turns each failure into the short tag used in that
 * code.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVia {
internal static class ConnectionProbe {
    internal sealed class Result {
        public bool Reachable;
        public bool DnsFailure;
        public long Delay;
        public string Error;
        public string ErrorCode;
    }

    /// <summary>
    /// Tests in order: an "HTTP nnn" status in the message wins, so a message containing "HTTP 503"
    /// gives "HTTP_503"; then a socket error code, then a native Win32 code, and otherwise the
    /// exception's type name.
    /// </summary>
    internal static string ErrorCode(Exception ex) {
        Match status = Regex.Match(
            ex.Message ?? "",
            @"\bHTTP ([1-5][0-9]{2})\b");
        if (status.Success) return "HTTP_" + status.Groups[1].Value;
        SocketException sock = ex as SocketException;
        if (sock != null) return "Socket_" + sock.SocketErrorCode;
        Win32Exception win = ex as Win32Exception;
        if (win != null) return "Win32_" + win.NativeErrorCode;
        return ex.GetType().Name;
    }

    internal static readonly string[] Urls = {
        "https://www.gstatic.com/generate_204",
        "https://cp.cloudflare.com/generate_204",
    };

    internal static Result Check(Func<string, long> request) {
        string errors = null;
        string errorCodes = null;
        foreach (string url in Urls) {
            try {
                long delay = request(url);
                // A zero or negative delay counts as a failure, so the catch records it and the
                // loop moves on to the next URL.
                if (delay <= 0) {
                    throw new IOException("Некорректный результат проверки");
                }
                return new Result {
                    Reachable = true,
                    Delay = delay,
                };
            } catch (Exception ex) {
                // Each failure overwrites the one before, so only the last URL's error and code
                // are reported.
                errors = Program.Error(ex);
                errorCodes = ErrorCode(ex);
            }
        }
        return new Result {
            Reachable = false,
            Delay = -1,
            Error = errors,
            ErrorCode = "health_" + errorCodes,
        };
    }

    internal static async Task<Result> CheckAsync(
        Func<string, CancellationToken, Task<long>> request,
        CancellationToken cancel
    ) {
        string errors = null;
        string errorCodes = null;
        foreach (string url in Urls) {
            cancel.ThrowIfCancellationRequested();
            try {
                long delay = await CancellableIo
                    .Result(request(url, cancel), cancel)
                    .ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                if (delay <= 0) {
                    throw new IOException("Некорректный результат проверки");
                }
                return new Result {
                    Reachable = true,
                    Delay = delay,
                };
            } catch (Exception ex) {
                // When the token is cancelled, this rethrows so the caller sees cancellation
                // rather than an unreachable Result.
                cancel.ThrowIfCancellationRequested();
                // Unlike Check, failures accumulate: two failed URLs give text joined by a space
                // and a code such as "health_A+B".
                errors = (errors == null ? "" : errors + " ") + Program.Error(ex);
                errorCodes = (errorCodes == null ? "" : errorCodes + "+") +
                    ErrorCode(ex);
            }
        }
        return new Result {
            Reachable = false,
            Delay = -1,
            Error = errors,
            ErrorCode = "health_" + errorCodes,
        };
    }
}
}
