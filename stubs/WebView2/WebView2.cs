// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: shows the headless Chromium page as screencast frames and passes clicks and typing to it.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Image frame;
        Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.White;
        }

        public Uri Source
        {
            get { return source; }
            // Setting Source before the core exists only stores it here, and nothing navigates
            // there later, whereas the WinForms WebView2 starts initialization and navigates once
            // it is ready.
            set { source = value; CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = await CoreWebView2.StartAsync(environment ?? await CoreWebView2Environment.CreateAsync());
            CoreWebView2.ScreencastFrame += Show;
            await Resized();
        }

        public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }

        async Task Resized()
        {
            if (CoreWebView2 == null || Width < 1 || Height < 1) return;
            await CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
            await CoreWebView2.Send("Page.startScreencast", new { format = "jpeg", quality = 85, maxWidth = Width, maxHeight = Height });
        }

        void Show(JObject parameters)
        {
            var old = frame;
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)parameters["data"])))) frame = new Bitmap(image);
            old?.Dispose();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Resized().ContinueWith(t => { var ignored = t.Exception; });
        }

        void Mouse(string type, MouseEventArgs e, int clicks)
        {
            if (CoreWebView2 == null) return;
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none";
            CoreWebView2.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button, clickCount = clicks }).ContinueWith(t => { var ignored = t.Exception; });
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); Mouse("mousePressed", e, 1); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Mouse("mouseReleased", e, 1); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Mouse("mouseMoved", e, 0); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            CoreWebView2?.Send("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta }).ContinueWith(t => { var ignored = t.Exception; });
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Only these keys are sent as key events, without modifiers, and printable characters
            // arrive as text through OnKeyPress; the WinForms WebView2 passes every key, shortcuts
            // included, to the page.
            string key = e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode == Keys.Delete ? "Delete" : e.KeyCode == Keys.Enter ? "Enter" : e.KeyCode == Keys.Tab ? "Tab"
                : e.KeyCode == Keys.Left ? "ArrowLeft" : e.KeyCode == Keys.Right ? "ArrowRight" : e.KeyCode == Keys.Up ? "ArrowUp" : e.KeyCode == Keys.Down ? "ArrowDown"
                : e.KeyCode == Keys.Home ? "Home" : e.KeyCode == Keys.End ? "End" : null;
            if (key == null || CoreWebView2 == null) return;
            foreach (var type in new[] { "rawKeyDown", "keyUp" })
                CoreWebView2.Send("Input.dispatchKeyEvent", new { type, key, code = key, windowsVirtualKeyCode = (int)e.KeyCode, text = key == "Enter" && type == "rawKeyDown" ? "\r" : null }).ContinueWith(t => { var ignored = t.Exception; });
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.KeyChar >= ' ' && CoreWebView2 != null) CoreWebView2.Send("Input.insertText", new { text = e.KeyChar.ToString() }).ContinueWith(t => { var ignored = t.Exception; });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { CoreWebView2?.Dispose(); frame?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
