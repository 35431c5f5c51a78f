/*
 * Launches an elevated copy of this same executable as the engine and talks to it over a fresh
 * named pipe, one JSON line out and one line back. Ensure creates the pipe, starts the engine with
 * the pipe name and a random secret, and marks the session ready only after the engine's first
 * line equals that secret. Ensure and Call both take the same semaphore, so startup and exchanges
 * never overlap, while the lock lets Dispose and Connected read or clear the session at any time.
 * Any failure closes the session, so the next Ensure starts a new engine. Every wait is bounded by
 * ControlDeadline.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVia
{
    // Client side of the engine protocol: the app holds one elevated engine, NDJSON over a pipe.
    internal sealed class Broker : IDisposable
    {
        /// <summary>
        /// Holds the pipe with its reader and writer; Ready becomes true only after the secret
        /// check passes.
        /// </summary>
        private sealed class Session : IDisposable
        {
            internal readonly NamedPipeServerStream Pipe;
            internal StreamReader Reader;
            internal StreamWriter Writer;
            internal bool Ready;
            internal Session(NamedPipeServerStream pipe) { Pipe = pipe; }
            public void Dispose()
            {
                Ready = false;
                Pipe.Dispose();
            }
        }
        private readonly object sessions = new object(); // guards current and its Ready/Pipe fields
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1); // one exchange at a time
        private Session current;

        public bool Connected
        {
            get { lock (sessions) return current != null && current.Ready && current.Pipe.IsConnected; }
        }

        // Starts the engine if needed and waits until it answers on the pipe.
        public async Task Ensure()
        {
            await gate.WaitAsync();
            Session fresh = null;
            try
            {
                // A live session is reused; otherwise Dispose drops any stale one before building
                // another.
                if (Connected) return;
                Dispose();
                // Name and secret are new for each launch; the engine gets both on its command
                // line and must echo the secret back.
                string pipeName = "dordevia-" + Guid.NewGuid().ToString("N");
                string secret = Guid.NewGuid().ToString("N");
                // Access rules apply only on Windows NT platforms; elsewhere the pipe is created
                // with null security.
                var security = Environment.OSVersion.Platform == PlatformID.Win32NT ? new PipeSecurity() : null;
                security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
                security?.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                // One server instance, byte mode and asynchronous I/O with 64 KiB buffers in each
                // direction.
                fresh = new Session(new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, security));
                lock (sessions) current = fresh; // exposed before the wait, so a timed-out attempt can still be Dispose()d
                // The connection wait starts before the engine is launched, so an engine that
                // connects quickly is not missed.
                var connecting = Task.Factory.FromAsync(fresh.Pipe.BeginWaitForConnection, fresh.Pipe.EndWaitForConnection, null);
                // The runas verb asks for elevation and needs UseShellExecute; the process handle
                // is released at once and the engine is not tracked.
                var info = new ProcessStartInfo(Application.ExecutablePath, "--engine " + pipeName + " " + secret) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (Process.Start(info)) { }
                await ControlDeadline.Wait(connecting, 30000, "Не удалось запустить службу VPN");
                fresh.Reader = new StreamReader(fresh.Pipe, Encoding.UTF8);
                // No byte order mark is written, and AutoFlush sends each line as soon as it is
                // written.
                fresh.Writer = new StreamWriter(fresh.Pipe, new UTF8Encoding(false)) { AutoFlush = true };
                var greeting = fresh.Reader.ReadLineAsync();
                await ControlDeadline.Wait(greeting, 5000, "Служба VPN не прошла проверку запуска");
                // A closed pipe yields a null greeting, which also fails this comparison.
                if (await greeting != secret) throw new Exception("Ошибка проверки службы VPN");
                lock (sessions)
                {
                    // If Dispose or Close cleared current during the waits, this attempt is
                    // discarded instead of marked ready.
                    if (current != fresh) throw new IOException("Запуск службы VPN отменён");
                    fresh.Ready = true;
                }
            }
            catch { Close(fresh); throw; }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Sends {"method":…, "config":…} and returns the parsed reply; a reply with an "error"
        /// field throws, and every exception here, that one included, closes the session.
        /// </summary>
        public async Task<JObject> Call(string method, string config)
        {
            await gate.WaitAsync();
            Session session = null;
            try
            {
                lock (sessions) session = current;
                if (session == null || !session.Ready || !session.Pipe.IsConnected) throw new Exception("Служба VPN не запущена");
                await session.Writer.WriteLineAsync(JsonConvert.SerializeObject(new { method, config }));
                var reply = session.Reader.ReadLineAsync();
                        await ControlDeadline.Wait(reply, 30000, "Служба VPN не отвечает");
                        string line = await reply;
                        // A null line means the engine closed its end of the pipe.
                        if (line == null) throw new Exception("Служба VPN остановлена");
                        var answer = JObject.Parse(line);
                        if (answer["error"] != null) throw new Exception((string)answer["error"]);
                        return answer;
            }
            catch { Close(session); throw; }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Clears current only when it is still this session, so a newer session started by Ensure
        /// is kept.
        /// </summary>
        private void Close(Session session)
        {
            if (session == null) return;
            lock (sessions) { if (current == session) current = null; }
            session.Dispose();
        }

        public void Dispose()
        {
            Session closing;
            // The session is detached under the lock and disposed outside it.
            lock (sessions) { closing = current; current = null; }
            if (closing != null) closing.Dispose();
        }
    }
    internal static class ControlDeadline
    {

        // No abandoned IPC wait may surface later as an unobserved task exception
        private static void Observe(Task task)
        {
            // Reading Exception marks a faulted task as observed; the continuation does not run
            // for completed or cancelled tasks.
            task.ContinueWith(delegate(Task failed) { var ignored = failed.Exception; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }
        /// <summary>
        /// Example: with 30000 ms, if the delay finishes first, an IOException with the given
        /// message is thrown and the task keeps running, observed. Otherwise the timer is cancelled
        /// to end the delay, and awaiting the task rethrows any fault it had.
        /// </summary>
        internal static async Task Wait(Task task, int milliseconds, string message)
        {
            using (var timer = new CancellationTokenSource())
            {
                if (await Task.WhenAny(task, Task.Delay(milliseconds, timer.Token)) != task)
                {
                    Observe(task);
                    throw new IOException(message);
                }
                timer.Cancel();
                await task;
            }
        }
    }
}
