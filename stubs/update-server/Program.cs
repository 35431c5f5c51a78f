// Stand-in for the update server https://it.updates.example/vpn/client/status/: answers ClientUpdates over HTTPS (TLS 1.2) from a data file.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class UpdateServerStandIn {
  static int Main(string[] args) {
    if (args.Length != 3) { Console.Error.WriteLine("usage: update-server CERTIFICATE.pfx DATA.json ADDRESS:PORT"); return 2; }
    var certificate = new X509Certificate2(args[0], "");
    string data = args[1];
    var endpoint = args[2].Split(':');
    var listener = new TcpListener(IPAddress.Parse(endpoint[0]), int.Parse(endpoint[1]));
    listener.Start();
    Console.WriteLine("update server on https://" + args[2] + "/vpn/client/status/");
    while (true) {
      var client = listener.AcceptTcpClient();
      Task.Run(() => { try { using (client) Serve(client, certificate, data); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); } });
    }
  }

  static void Serve(TcpClient client, X509Certificate2 certificate, string data) {
    using (var tls = new SslStream(client.GetStream())) {
      tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
      var head = new StringBuilder();
      while (!head.ToString().EndsWith("\r\n\r\n")) { int b = tls.ReadByte(); if (b < 0) return; head.Append((char)b); }
      var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      int length = 0;
      foreach (var line in lines) if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
      var body = new byte[length];
      for (int read = 0; read < length;) { int n = tls.Read(body, read, length - read); if (n <= 0) return; read += n; }
      int status = 200; string reply;
      if (lines[0] != "POST /vpn/client/status/ HTTP/1.1") { status = 404; reply = "{\"message\":\"not found\"}"; }
      else try { reply = Answer(JObject.Parse(File.ReadAllText(data)), JObject.Parse(Encoding.UTF8.GetString(body))).ToString(Formatting.None); }
      catch (JsonException) { status = 400; reply = "{\"message\":\"bad request\"}"; }
      var bytes = Encoding.UTF8.GetBytes(reply);
      var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
      tls.Write(response, 0, response.Length);
      tls.Write(bytes, 0, bytes.Length);
      Console.WriteLine(lines[0] + " -> " + reply);
    }
  }

  // The data file: latest_version, minimum_version and profiles by the SHA-256 of their key, each with its config hash, disabled or replaced_by.
  static JObject Answer(JObject data, JObject request) {
    string key = (string)request["profile_key"], status, reason;
    var profile = key == null ? null : data["profiles"]?[key];
    if (key == null) { status = "none"; reason = "none"; }
    else if (profile == null) { status = "unknown"; reason = "unrecognized"; }
    else if ((bool?)profile["disabled"] == true) { status = reason = "access_disabled"; }
    else if (profile["replaced_by"] != null) { status = "update_required"; reason = "key_rotated"; }
    else if ((string)profile["config"] != (string)request["profile_config"]) { status = "update_required"; reason = "configuration_changed"; }
    else { status = "current"; reason = "none"; }
    return new JObject { ["schema"] = 1, ["latest_version"] = data["latest_version"], ["minimum_version"] = data["minimum_version"], ["profile_status"] = status, ["profile_reason"] = reason };
  }
}
