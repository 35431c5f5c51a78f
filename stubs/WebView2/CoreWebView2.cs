// Stand-in for Microsoft.Web.WebView2.Core (Edge's WebView2 runtime): hands the page to Debian's headless Chromium over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Environment
    {
        internal string UserDataFolder, BrowserFolder;
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment { BrowserFolder = browserExecutableFolder, UserDataFolder = userDataFolder });
        }
    }

    public sealed class CoreWebView2Settings
    {
        // Headless Chromium shows no context menu, DevTools window, accelerator keys, password or autofill prompts: the flags are kept.
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    /// <summary>
    /// These argument types carry only the members shown, whereas WebView2's also expose others,
    /// such as NavigationId and IsUserInitiated for navigations and the permission kind and URI for
    /// permission requests.
    /// </summary>
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }

    public sealed class CoreWebView2 : IDisposable
    {
        /// <summary>
        /// Here window.chrome.webview is built from a Runtime binding plus a script run on every
        /// new document, and it offers only postMessage and message listeners; WebView2's own
        /// object also has members such as hostObjects.
        /// </summary>
        const string Bridge = "(()=>{const post=window.__dordeviaPost,listeners=[];window.chrome=window.chrome||{};window.chrome.webview={" +
            "postMessage:m=>post(JSON.stringify(m)),addEventListener:(t,f)=>{if(t==='message')listeners.push(f);}," +
            "removeEventListener:(t,f)=>{const i=listeners.indexOf(f);if(i>=0)listeners.splice(i,1);}," +
            "__deliver:d=>listeners.slice().forEach(f=>f({data:d}))};delete window.__dordeviaPost;})()";
        readonly Process browser;
        readonly Stream commands;
        readonly SynchronizationContext ui;
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly object writing = new object();
        string session, target, source = "about:blank";
        int next;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        // Chromium's DevTools protocol reports no permission prompts; headless Chromium denies them.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        internal event Action<JObject> ScreencastFrame;

        CoreWebView2(CoreWebView2Environment environment)
        {
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            string chromium = environment.BrowserFolder == null ? "chromium" : Path.Combine(environment.BrowserFolder, "chromium");
            string profile = environment.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "dordevia-webview");
            browser = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec " + chromium + " --headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking" +
                " --disable-component-update --disable-sync --user-data-dir='" + profile.Replace("'", "'\\''") + "' --remote-debugging-pipe 3<&0 4>&1 >/dev/null 2>&1\"")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            commands = browser.StandardInput.BaseStream;
            new Thread(Read) { IsBackground = true, Name = "DevTools" }.Start();
        }

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment)
        {
            var view = new CoreWebView2(environment);
            view.target = (string)(await view.Send("Target.createTarget", new { url = "about:blank" }, false))["targetId"];
            view.session = (string)(await view.Send("Target.attachToTarget", new { targetId = view.target, flatten = true }, false))["sessionId"];
            await view.Send("Target.setDiscoverTargets", new { discover = true }, false);
            await view.Send("Browser.setDownloadBehavior", new { behavior = "default", eventsEnabled = true }, false);
            await view.Send("Runtime.addBinding", new { name = "__dordeviaPost" });
            await view.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
            await view.Send("Page.enable", new { });
            await view.Send("Runtime.enable", new { });
            await view.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
            return view;
        }

        internal Task<JObject> Send(string method, object parameters, bool page = true)
        {
            int id = Interlocked.Increment(ref next);
            var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = answer;
            var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters as JObject ?? JObject.FromObject(parameters) };
            if (page) message["sessionId"] = session;
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\0");
            try { lock (writing) { commands.Write(bytes, 0, bytes.Length); commands.Flush(); } }
            catch (Exception ex) { pending.TryRemove(id, out answer); answer.TrySetException(ex); }
            return answer.Task;
        }

        void Read()
        {
            var stream = browser.StandardOutput.BaseStream;
            var buffer = new MemoryStream();
            int value;
            while ((value = stream.ReadByte()) >= 0)
            {
                if (value != 0) { buffer.WriteByte((byte)value); continue; }
                var message = JObject.Parse(Encoding.UTF8.GetString(buffer.ToArray()));
                buffer.SetLength(0);
                TaskCompletionSource<JObject> answer;
                if (message["id"] != null && pending.TryRemove((int)message["id"], out answer))
                {
                    if (message["error"] != null) answer.TrySetException(new InvalidOperationException((string)message["error"]["message"]));
                    else answer.TrySetResult((JObject)message["result"]);
                }
                else if (message["method"] != null) ui.Post(_ => Handle((string)message["method"], (JObject)message["params"]), null);
            }
            foreach (var id in pending.Keys) if (pending.TryRemove(id, out var answer)) answer.TrySetException(new IOException("Chromium stopped"));
        }

        void Handle(string method, JObject parameters)
        {
            switch (method)
            {
                case "Fetch.requestPaused": Observe(Intercept(parameters)); break;
                case "Runtime.bindingCalled":
                    if ((string)parameters["name"] == "__dordeviaPost")
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = (string)parameters["payload"] });
                    break;
                case "Page.frameNavigated":
                    if (parameters["frame"]["parentId"] == null) source = (string)parameters["frame"]["url"];
                    break;
                case "Page.screencastFrame":
                    Observe(Send("Page.screencastFrameAck", new { sessionId = (int)parameters["sessionId"] }));
                    ScreencastFrame?.Invoke(parameters);
                    break;
                case "Target.targetCreated":
                    var info = parameters["targetInfo"];
                    if ((string)info["openerId"] != target) break;
                    var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)info["url"] };
                    NewWindowRequested?.Invoke(this, window);
                    if (window.Handled) Observe(Send("Target.closeTarget", new { targetId = (string)info["targetId"] }, false));
                    break;
                case "Browser.downloadWillBegin":
                    var download = new CoreWebView2DownloadStartingEventArgs();
                    DownloadStarting?.Invoke(this, download);
                    if (download.Cancel) Observe(Send("Browser.cancelDownload", new { guid = (string)parameters["guid"] }, false));
                    break;
            }
        }

        // Page navigations raise NavigationStarting; https://host/… of a mapped host is served from its folder.
        async Task Intercept(JObject parameters)
        {
            string id = (string)parameters["requestId"];
            var request = parameters["request"];
            var uri = new Uri((string)request["url"]);
            if ((string)parameters["resourceType"] == "Document" && (string)parameters["frameId"] == target)
            {
                var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
                NavigationStarting?.Invoke(this, navigation);
                if (navigation.Cancel) { await Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); return; }
            }
            string folder;
            if (uri.Scheme != "https" || !folders.TryGetValue(uri.Host, out folder)) { await Send("Fetch.continueRequest", new { requestId = id }); return; }
            string root = Path.GetFullPath(folder), file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                await Send("Fetch.fulfillRequest", new { requestId = id, responseCode = 404, body = "" });
                return;
            }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string type = extension == ".html" ? "text/html; charset=utf-8" : extension == ".js" ? "text/javascript; charset=utf-8" : extension == ".css" ? "text/css; charset=utf-8"
                : extension == ".png" ? "image/png" : extension == ".svg" ? "image/svg+xml" : "application/octet-stream";
            await Send("Fetch.fulfillRequest", new { requestId = id, responseCode = 200, responseHeaders = new[] { new { name = "Content-Type", value = type } }, body = Convert.ToBase64String(File.ReadAllBytes(file)) });
        }

        static void Observe(Task task) { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }

        internal void Navigate(string uri)
        {
            var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, navigation);
            if (!navigation.Cancel) Observe(Send("Page.navigate", new { url = uri }));
        }

        /// <summary>
        /// accessKind is ignored here, so a mapped host is served to requests from any origin,
        /// whereas WebView2 applies Deny, Allow or DenyCors to other origins' access.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Observe(Send("Runtime.evaluate", new { expression = "window.chrome.webview.__deliver(" + webMessageAsJson + ")" }));
        }

        internal async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            var value = result["result"]["value"];
            return value == null ? "null" : value.ToString(Formatting.None);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return (await Send(methodName, JObject.Parse(parametersAsJson))).ToString(Formatting.None);
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var shot = await Send("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
            var bytes = Convert.FromBase64String((string)shot["data"]);
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { if (!browser.HasExited) browser.Kill(); } catch { }
            browser.Dispose();
        }
    }
}
