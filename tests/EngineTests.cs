using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVia.Tests
{
    public class EngineTests
    {
        // A VPN server as the stand-in core reaches it: any HTTP reply on the outbound's port.
        static int Server(CancellationToken stop)
        {
            // Port 0 lets the system pick a free port, which is returned at the end and written
            // into the config.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Stopping the listener on cancel makes the pending AcceptTcpClientAsync fail, which
            // ends the loop; that exception stays inside the task, which nothing awaits.
            stop.Register(listener.Stop);
            Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                    using (var client = await listener.AcceptTcpClientAsync())
                    {
                        var stream = client.GetStream();
                        // Reads once, up to 4096 bytes, without parsing the request, then answers
                        // 204 and closes the connection.
                        await stream.ReadAsync(new byte[4096], 0, 4096);
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(reply, 0, reply.Length);
                    }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void EngineAnswersTheBrokerAndConnectsThroughTheCore()
        {
            using (var stop = new CancellationTokenSource())
            {
                int port = Server(stop.Token);
                Environment.SetEnvironmentVariable("SING_BOX_STANDIN_SERVER", "127.0.0.1");
                // A fresh pipe name and nonce for each run keep runs from colliding; the nonce
                // must be the engine's first line.
                string name = "dordevia-" + Guid.NewGuid().ToString("N"), nonce = Guid.NewGuid().ToString("N");
                Task engine;
                // One server instance, so only the engine's single client can connect.
                using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    // Run executes on a pool thread while this thread waits for the connection.
                    // Its task is awaited, with a 30 s limit, after the pipe closes.
                    engine = Task.Run(() => Engine.Run(name, nonce));
                    pipe.WaitForConnection();
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    // Writes {method, config} as one line, with config serialized as null when
                    // absent, then blocks for one reply line. AutoFlush sends each line at once.
                    Func<string, string, JObject> call = (method, config) =>
                    {
                        writer.WriteLine(JsonConvert.SerializeObject(new { method, config }));
                        return JObject.Parse(reader.ReadLine());
                    };
                    Assert.Equal(nonce, reader.ReadLine());
                    Assert.Equal("stopped", (string)call("status", null)["phase"]);
                    // An unknown method and a config without a usable outbound both come back as
                    // normal replies whose error text is checked by its Russian wording.
                    Assert.Contains("Неизвестная команда", (string)call("restart", null)["error"]);
                    Assert.Contains("Неподдерживаемая схема VPN", (string)call("start", "{\"inbounds\":[],\"outbounds\":[]}")["error"]);
                    Assert.Equal("starting", (string)call("start", Configs.Basic(port))["phase"]);
                    JObject state = null;
                    // Polls up to 60 times at 500 ms, about 30 s, stopping once the session is
                    // connected and upload is above zero. If the time runs out, the asserts below
                    // fail.
                    for (int i = 0; i < 60; i++)
                    {
                        Thread.Sleep(500);
                        state = call("status", null);
                        if ((string)state["phase"] == "connected" && (long)state["upload"] > 0) break;
                    }
                    Assert.Equal("connected", (string)state["phase"]);
                    Assert.Null(state["error"]); // the Broker takes any "error" for a failed call
                    Assert.True((long)state["delay"] > 0);
                    Assert.True((long)state["download"] > 0);
                    Assert.Equal("stopped", (string)call("stop", null)["phase"]);
                }
                Assert.True(engine.Wait(30000));
            }
        }
    }
}
