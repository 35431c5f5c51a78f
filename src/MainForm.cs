/*
 * Hosts a WebView2 page built from local UI files in a window that hides to the tray instead of
 * closing, and turns JSON messages from that page into native commands through Dispatch. Start,
 * stop and the 3-second status poll share a one-slot semaphore around their Broker calls. A
 * generation token from the connection intent lets results from a superseded connection be
 * dropped. Every state change goes through State, which stamps the current token, updates the tray
 * and pushes the state to the page once Initialize has finished. Smoke mode loads the page, saves
 * a screenshot, can run tray and stale-poll checks, then exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVia {
internal sealed class MainForm : Form {
    private readonly WebView2 web = new WebView2();
    private readonly Broker broker = new Broker();
    private readonly ClientUpdates updates = new ClientUpdates(Program.Version);
    private readonly CancellationTokenSource formLifetime = new CancellationTokenSource();
    /// <summary>
    /// One slot, held by start, stop and the poll tick, so broker calls never overlap; the tick
    /// uses Wait(0), so a busy slot skips that tick instead of queuing it.
    /// </summary>
    private readonly SemaphoreSlim commands = new SemaphoreSlim(1, 1);
    private readonly ConnectionIntent intent = new ConnectionIntent();
    /// <summary>
    /// In smoke mode the profile and WebView data live under the program root, so a test run leaves
    /// the user's local application data alone.
    /// </summary>
    private readonly string data = Program.Smoke ? Path.Combine(Program.Root, "smoke-data") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordeVia");
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 3000 };
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
    private readonly ToolStripMenuItem trayStatus = new ToolStripMenuItem("VPN отключён") { Enabled = false };
    private readonly ToolStripMenuItem trayDisconnect = new ToolStripMenuItem("Отключить VPN") { Enabled = false };
    /// <summary>
    /// Last published state, replaced whole by State and returned to the page by the "ready"
    /// command.
    /// </summary>
    private JObject state = JObject.FromObject(new { phase = "stopped" });
    /// <summary>
    /// polling blocks overlapping ticks, because an awaited call lets the timer fire again;
    /// initialized means CoreWebView2 exists, so State may post to it; exiting separates a real
    /// exit from a close that only hides.
    /// </summary>
    private bool polling, initialized, exiting;

    public MainForm() {
        Text = "DORDEVIA";
        // Capped at 1180x960 and kept 64 px inside the working area: a 1366x728 working area gives
        // 1180x664.
        Size = new Size(Math.Min(1180, Screen.PrimaryScreen.WorkingArea.Width - 64), Math.Min(960, Screen.PrimaryScreen.WorkingArea.Height - 64));
        MinimumSize = new Size(390, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = SystemIcons.Shield;
        trayMenu.Items.Add(trayStatus);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Открыть", null, (s, e) => Reveal());
        trayMenu.Items.Add(trayDisconnect);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Выйти и отключить VPN", null, (s, e) => ExitApplication());
        tray.Icon = Icon;
        tray.Text = "DORDEVIA: отключён";
        tray.ContextMenuStrip = trayMenu;
        tray.Visible = true;
        tray.DoubleClick += (s, e) => Reveal();
        trayDisconnect.Click += async (s, e) => {
            // Disabled at once so repeated clicks do nothing; State turns it back on if the
            // resulting phase is still active.
            trayDisconnect.Enabled = false;
            try { await Dispatch("stop", new JObject()); }
            catch (Exception ex) { await State(JObject.FromObject(new { phase = "error", message = Program.Error(ex) })); }
        };
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        Load += async (s, e) => {
            try { await Initialize(); }
            catch (Exception ex) { if (Program.Smoke) File.WriteAllText(Path.Combine(Program.Root, "smoke-error.txt"), ex.ToString()); else MessageBox.Show("Не удалось открыть интерфейс. Требуется Microsoft Edge WebView2 Runtime.\n" + Program.Error(ex), Text); ExitApplication(); }
        };
        FormClosing += (s, e) => {
            // Only a user close while not exiting is turned into a hide; plain smoke mode lets the
            // close go through so the run can end, and ExitApplication sets exiting first so its
            // Close really closes.
            if (e.CloseReason == CloseReason.UserClosing && !exiting && (!Program.Smoke || Program.TraySmoke)) {
                e.Cancel = true;
                ShowInTaskbar = false;
                Hide();
            }
        };
        FormClosed += (s, e) => {
            exiting = true;
            // Cancelling formLifetime aborts update checks still in flight; exiting also makes
            // late async handlers skip posting to the disposed WebView.
            formLifetime.Cancel();
            updates.Dispose();
            timer.Stop(); broker.Dispose(); tray.Visible = false; tray.Dispose(); trayMenu.Dispose();
        };
        timer.Tick += async (s, e) => {
            // Skips when a tick is still running, when the broker is not connected, or when a
            // command holds the semaphore.
            if (polling || !broker.Connected || !commands.Wait(0)) return;
            polling = true;
            // Captured before the call: if stop runs during the await, the token changes and State
            // discards this now-stale status.
            var generation = intent.Token;
            try { var value = await broker.Call("status", null); await State(value, generation); }
            catch (Exception ex) { broker.Dispose(); await State(JObject.FromObject(new { phase = "error", message = Program.Error(ex) }), generation); }
            finally { polling = false; commands.Release(); }
        };
    }

    private void ExitApplication() {
        exiting = true;
        Close();
    }

    private void Reveal() {
        if (exiting || IsDisposed) return;
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void WndProc(ref Message m) {
        // A non-zero registered message matching Program.ShowMessage restores the window and is
        // not passed to the base handler.
        if (Program.ShowMessage != 0 && m.Msg == Program.ShowMessage) { Reveal(); return; }
        base.WndProc(ref m);
    }

    private async Task Initialize() {
        Directory.CreateDirectory(data);
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "webview"));
        await web.EnsureCoreWebView2Async(env);
        // Clearing the cache makes the page load the current files from the mapped folder.
        await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
        // The virtual host serves the ui folder under the program root; navigation, new windows,
        // permissions and downloads are all refused outside that origin below.
        web.CoreWebView2.SetVirtualHostNameToFolderMapping("app.lansatra.local", Path.Combine(Program.Root, "ui"), CoreWebView2HostResourceAccessKind.DenyCors);
        web.CoreWebView2.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith("https://app.lansatra.local/", StringComparison.Ordinal)) e.Cancel = true; };
        web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
        web.CoreWebView2.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
        web.CoreWebView2.DownloadStarting += (s, e) => { e.Cancel = true; };
        web.CoreWebView2.WebMessageReceived += async (s, e) => {
            // Messages from any other origin are ignored and get no reply.
            if (!e.Source.StartsWith("https://app.lansatra.local/", StringComparison.Ordinal)) return;
            // Stays 0 until parsing succeeds, so a message that fails before then is answered with
            // id 0.
            int id = 0;
            try {
                if (e.WebMessageAsJson.Length > 300000) throw new Exception("Запрос слишком большой");
                var message = JObject.Parse(e.WebMessageAsJson); id = (int)message["id"];
                var result = await Dispatch((string)message["method"], message["payload"] as JObject ?? new JObject());
                // Replies carry the request id so the page can match them; nothing is posted once
                // exiting, because the WebView may already be gone.
                if (!exiting && !IsDisposed) web.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(new { id, ok = true, result }));
            }
            catch (Exception ex) { if (!exiting && !IsDisposed) web.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(new { id, ok = false, error = Program.Error(ex) })); }
        };
        // Set before navigation so every state published after this point reaches the page.
        initialized = true;
        web.Source = new Uri("https://app.lansatra.local/index.html");
        timer.Start();
        if (Program.Smoke) {
            // Polls every 500 ms, up to 60 times (about 30 s), for the platform label;
            // ExecuteScriptAsync returns JSON, hence the quoted string.
            for (int i=0;i<60;i++) { await Task.Delay(500); var platform = await web.ExecuteScriptAsync("document.getElementById('platform-label')?.textContent"); if (platform == "\"WINDOWS\"") {
                    using (var image = File.Create(Path.Combine(Program.Root, "native-ui.png"))) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                    if (Program.TraySmoke) {
                        // Takes the token, stops (which changes it), then feeds states tagged with
                        // the old token to check they are ignored; then checks that close only
                        // hides and that Reveal restores.
                        var smokeIntent = intent.Token;
                        await Dispatch("stop", new JObject());
                        await State(JObject.FromObject(new { phase = "connected" }), smokeIntent);
                        if ((string)state["phase"] != "stopped" || trayDisconnect.Enabled) throw new Exception("Obsolete poll resurrected the disconnected UI");
                        await State(JObject.FromObject(new { phase = "error" }), smokeIntent);
                        if ((string)state["phase"] != "stopped") throw new Exception("Obsolete poll error overwrote Off");
                        await State(JObject.FromObject(new { phase = "connected" }));
                        Close();
                        await Task.Delay(200);
                        if (IsDisposed || Visible || ShowInTaskbar || !tray.Visible || (string)state["phase"] != "connected" || !timer.Enabled) throw new Exception("Tray close changed lifecycle/state");
                        Reveal();
                        if (!Visible || !ShowInTaskbar) throw new Exception("Tray restore failed");
                        await State(JObject.FromObject(new { phase = "stopped" }));
                        if (trayDisconnect.Enabled) throw new Exception("Tray stop state not updated");
                        Close(); Reveal();
                    }
                    File.WriteAllText(Path.Combine(Program.Root, "smoke-ok.txt"), Program.TraySmoke ? "Native tray close/restore, state retention and explicit exit passed; no VPN started." : "Native WebView2 ready; local assets and bridge working; no VPN started.");
                    ExitApplication(); return; }
            }
            File.WriteAllText(Path.Combine(Program.Root, "smoke-error.txt"), "UI bootstrap timed out"); ExitApplication();
        }
    }

    /// <summary>
    /// Runs a page command by name; the return value becomes the reply's result, and any exception
    /// becomes an ok:false reply.
    /// </summary>
    private async Task<object> Dispatch(string method, JObject payload) {
        switch (method) {
            case "ready":
                // The page gets the current token here and sends it back with start and stop.
                state["connectionGeneration"] = intent.Token;
                string profile = null, path = Path.Combine(data, "profile.bin");
                // The profile is DPAPI-encrypted in CurrentUser scope, so only the same Windows
                // user can decrypt it.
                if (File.Exists(path)) profile = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
                return new { platform = "windows", version = Program.Version, profile, status = state };
            case "save": {
                // Must be present, at most 40000 characters and valid JSON; Parse throws
                // otherwise.
                string stored = (string)payload["stored"]; if (stored == null || stored.Length > 40000) throw new Exception("Некорректный профиль");
                JObject.Parse(stored);
                // Written to a .tmp file first, then swapped in, so an interrupted write leaves
                // the old profile intact.
                string file = Path.Combine(data, "profile.bin"), temp = file + ".tmp";
                File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(stored), null, DataProtectionScope.CurrentUser));
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                return true; }
            case "clipboard": return Clipboard.ContainsText() ? Clipboard.GetText() : "";
            case "file": {
                bool image = (bool?)payload["image"] ?? false;
                using (var dialog = new OpenFileDialog { Filter = !image ? "Профиль VLESS|*.txt;*.conf" : "QR-код|*.png;*.jpg;*.jpeg;*.webp", CheckFileExists = true }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                    // Limits are 32768 bytes for a text profile and 10,000,000 bytes for an image.
                    var info = new FileInfo(dialog.FileName); if (info.Length > (!image ? 32768 : 10000000)) throw new Exception("Файл слишком большой");
                    if (!image) return File.ReadAllText(dialog.FileName);
                    string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                    // Returned as a data URL; .jpg, .jpeg and any other extension get the jpeg
                    // type.
                    return "data:image/" + (ext == ".png" ? "png" : ext == ".webp" ? "webp" : "jpeg") + ";base64," + Convert.ToBase64String(File.ReadAllBytes(dialog.FileName));
                } }
            case "portal":
                Process.Start(Browser("https://it.corp-portal.example/vpn/")); return true;
            case "updatesPage":
                Process.Start(Browser("https://it.corp-portal.example/vpn/apps/")); return true;
            case "updateStatus": return await updates.CheckAsync(payload, formLifetime.Token);
            case "start": {
                // Without a token from the page the current one is used; a stale token returns
                // false before touching the semaphore, and it is checked again after each await
                // because stop can change it meanwhile.
                string generation = (string)payload["connectionGeneration"] ?? intent.Token; if (!intent.Matches(generation)) return false;
                await commands.WaitAsync();
                try {
                    if (exiting || IsDisposed || !intent.Matches(generation)) return false;
                    await State(JObject.FromObject(new { phase = "starting" }));
                    var prepared = await WorkTunnelRouting.PrepareAsync((string)payload["config"]);
                    if (exiting || IsDisposed || !intent.Matches(generation)) return false;
                    await broker.Ensure();
                    // If the form began exiting during Ensure, the broker is disposed so it does
                    // not outlive the form.
                    if (exiting || IsDisposed) { broker.Dispose(); return false; }
                    if (!intent.Matches(generation)) return false;
                    JObject reply = await broker.Call("start", prepared);
                    if (!intent.Matches(generation)) return false;
                    await State(reply); return true;
                }
                catch (Exception ex) { if (!intent.Matches(generation)) return false; await State(JObject.FromObject(new { phase = "error", message = Program.Error(ex) })); throw; }
                finally { commands.Release(); } }
            case "stop": {
                // Stop passes the reconfigure flag and the page's token to the intent; a refusal
                // returns false.
                if (!intent.Stop((bool?)payload["reconfigure"] ?? false, (string)payload["connectionGeneration"])) return false;
                // Invalidate first: a status poll may hold the command semaphore while
                // shutting down the broker after an app-level exception. Do not touch
                // that semaphore until this lifecycle has released or aborted it.
                await State(JObject.FromObject(new { phase = "stopping" }));
                await commands.WaitAsync();
                try {
                    if (exiting || IsDisposed) return false;
                    // The broker is asked to stop only if it is connected; either way the UI ends
                    // in "stopped".
                    if (broker.Connected) await broker.Call("stop", null);
                    await State(JObject.FromObject(new { phase = "stopped" })); return true;
                }
                finally { commands.Release(); } }
            default: throw new Exception("Неизвестная команда");
        }
    }

    // Mono's shell execute gives up on a URL once it has found xdg-open, so off Windows xdg-open is started directly.
    private static ProcessStartInfo Browser(string url) {
        return Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(url) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", url) { UseShellExecute = false };
    }

    /// <summary>
    /// With no expected generation the value always applies; otherwise it is dropped once the token
    /// has moved on. While exiting, the state is still stored but the tray and page are left alone.
    /// </summary>
    private Task State(JObject value, string expectedGeneration = null) {
        if (expectedGeneration != null && !intent.Matches(expectedGeneration)) return Task.FromResult(0);
        value["connectionGeneration"] = intent.Token;
        state = value;
        if (exiting || IsDisposed) return Task.FromResult(0);
        string phase = (string)value["phase"];
        // Any phase not listed, "stopped" included, is shown as disconnected.
        string text = phase == "connected" ? "VPN подключён" : phase == "starting" ? "Подключение..." : phase == "reconnecting" ? "Восстановление VPN" : phase == "waiting-network" ? "Ожидание интернета" : phase == "degraded" ? "Сервер не отвечает" : phase == "error" ? "Ошибка VPN" : phase == "stopping" ? "Отключение..." : "VPN отключён";
        trayStatus.Text = text; tray.Text = "LANSATRA: " + text;
        // Disconnect is offered only for active phases; stopped, stopping, error and unknown
        // phases disable it.
        trayDisconnect.Enabled = phase == "connected" || phase == "degraded" || phase == "starting" || phase == "reconnecting" || phase == "waiting-network";
        if (initialized) web.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(new { type = "state", payload = state }));
        return Task.FromResult(0);
    }
}
}
