// Stand-in for the sing-box core: no tunnel; serves the clash API that OwnedCore uses, measuring delays over real TCP to each outbound's server.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class SingBoxStandIn {
  static JArray outbounds;
  static long upload, download;
  static readonly object gate = new object();

  static int Main(string[] args) {
    if (args.Length != 3 || args[0] != "run" || args[1] != "-c") { Console.Error.WriteLine("usage: sing-box run -c FILE"); return 2; }
    JObject config;
    try { config = JObject.Parse(File.ReadAllText(args[2])); } catch (Exception ex) { Console.Error.WriteLine("FATAL decode config: " + ex.Message); return 1; }
    var inbounds = config["inbounds"] as JArray; outbounds = config["outbounds"] as JArray;
    // Exactly one tun inbound is required here; sing-box itself runs configs with other numbers
    // and kinds of inbounds.
    if (inbounds == null || inbounds.Count != 1 || (string)inbounds[0]["type"] != "tun" || outbounds == null || outbounds.Count == 0) { Console.Error.WriteLine("FATAL config: one tun inbound and its outbounds required"); return 1; }
    string server = Environment.GetEnvironmentVariable("SING_BOX_STANDIN_SERVER");
    if (!string.IsNullOrEmpty(server)) foreach (var o in outbounds) if (o["server"] != null) o["server"] = server;
    string controller = (string)config.SelectToken("experimental.clash_api.external_controller"), secret = (string)config.SelectToken("experimental.clash_api.secret") ?? "";
    if (controller == null) { Console.Error.WriteLine("FATAL config: experimental.clash_api.external_controller required"); return 1; }
    var listener = new HttpListener();
    listener.Prefixes.Add("http://" + controller + "/");
    try { listener.Start(); } catch (Exception ex) { Console.Error.WriteLine("FATAL start controller: " + ex.Message); return 1; }
    while (true) {
      var context = listener.GetContext();
      ThreadPool.QueueUserWorkItem(_ => { try { Serve(context, secret); } catch { } finally { context.Response.Close(); } });
    }
  }

  static void Reply(HttpListenerContext context, int status, object body = null) {
    context.Response.StatusCode = status;
    if (body == null) return;
    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
  }

  static JObject Outbound(string tag) { return outbounds.OfType<JObject>().FirstOrDefault(o => (string)o["tag"] == tag); }

  static void Serve(HttpListenerContext context, string secret) {
    var request = context.Request;
    if (request.Headers["Authorization"] != "Bearer " + secret) { Reply(context, 401, new { message = "Unauthorized" }); return; }
    string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
    string method = request.HttpMethod;
    // The version is fixed, the connection list is always empty and DELETE closes nothing, whereas
    // sing-box reports its build and lists and closes live connections; only the byte totals
    // change, and only from delay probes.
    if (method == "GET" && path.Length == 1 && path[0] == "version") Reply(context, 200, new { version = "stand-in", premium = false });
    else if (path.Length == 1 && path[0] == "connections" && method == "GET") { lock (gate) Reply(context, 200, new { uploadTotal = upload, downloadTotal = download, connections = new object[0] }); }
    else if (path.Length == 1 && path[0] == "connections" && method == "DELETE") Reply(context, 204);
    else if (method == "GET" && path.Length == 3 && path[0] == "proxies" && path[2] == "delay") {
      var outbound = Outbound(path[1]);
      if (outbound == null) { Reply(context, 404, new { message = "Resource not found" }); return; }
      int timeout; if (!int.TryParse(request.QueryString["timeout"], out timeout) || timeout <= 0) timeout = 5000;
      try { Reply(context, 200, new { delay = Delay(outbound, request.QueryString["url"], timeout) }); }
      catch (Exception ex) { Reply(context, 504, new { message = ex.Message }); }
    }
    else if (method == "PUT" && path.Length == 2 && path[0] == "proxies") {
      var selector = Outbound(path[1]);
      string name = (string)JObject.Parse(new StreamReader(request.InputStream).ReadToEnd())["name"];
      if (selector == null || (string)selector["type"] != "selector" || !((selector["outbounds"] as JArray) ?? new JArray()).Values<string>().Contains(name)) { Reply(context, 404, new { message = "Resource not found" }); return; }
      lock (gate) selector["default"] = name;
      Reply(context, 204);
    }
    else if (method == "GET" && path.Length == 2 && path[0] == "dns" && path[1] == "query") {
      string name = request.QueryString["name"];
      // Names go to the system resolver and only IPv4 answers are returned, rather than going
      // through the configured DNS servers as in sing-box.
      try { Reply(context, 200, new { Status = 0, Answer = Dns.GetHostAddresses(name).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => new { name = name + ".", type = 1, TTL = 60, data = a.ToString() }).ToArray() }); }
      catch (SocketException ex) when (ex.SocketErrorCode == SocketError.HostNotFound) { Reply(context, 200, new { Status = 3 }); }
      catch (Exception ex) { Reply(context, 502, new { message = ex.Message }); }
    }
    else Reply(context, 404, new { message = "Resource not found" });
  }

  // Time to an HTTP reply for url, sent over TCP to the outbound's server (selector: its selected member; urltest: its first member that answers).
  static long Delay(JObject outbound, string url, int timeout) {
    string type = (string)outbound["type"];
    if (type == "selector") { string selected; lock (gate) selected = (string)outbound["default"] ?? (string)outbound["outbounds"][0]; return Delay(Outbound(selected), url, timeout); }
    if (type == "urltest") {
      Exception last = new IOException("no members");
      foreach (string member in outbound["outbounds"].Values<string>()) try { return Delay(Outbound(member), url, timeout); } catch (Exception ex) { last = ex; }
      throw last;
    }
    if (outbound["server"] == null) throw new IOException("outbound " + outbound["tag"] + " has no server");
    var target = new Uri(url);
    var clock = Stopwatch.StartNew();
    using (var client = new TcpClient()) {
      if (!client.ConnectAsync((string)outbound["server"], (int)outbound["server_port"]).Wait(timeout)) throw new TimeoutException("dial timeout");
      var stream = client.GetStream(); stream.ReadTimeout = stream.WriteTimeout = Math.Max(1, timeout - (int)clock.ElapsedMilliseconds);
      var send = Encoding.ASCII.GetBytes("GET " + target.PathAndQuery + " HTTP/1.1\r\nHost: " + target.Host + "\r\nConnection: close\r\n\r\n");
      stream.Write(send, 0, send.Length);
      var buffer = new byte[4096]; int read, total = 0; bool reply = false;
      while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { if (total == 0) reply = Encoding.ASCII.GetString(buffer, 0, read).StartsWith("HTTP/"); total += read; }
      lock (gate) { upload += send.Length; download += total; }
      if (!reply) throw new IOException("no HTTP reply");
      return Math.Max(1, clock.ElapsedMilliseconds);
    }
  }
}
