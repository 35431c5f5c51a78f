/*
 * Runs, only for an administrator identity, a command loop over a named pipe that starts, stops
 * and reports one supervised network-core session. Run reads one JSON request per line and calls
 * Start, Stop or Status on a single Engine, replying with status or an error object. Validate and
 * its helpers either throw or return a normalized config that matches one of a few fixed outbound
 * layouts; automatic-route configs are reduced to the selector layout, validated recursively, then
 * rebuilt. Each Start replaces the Session under the engine's gate and chains its task after the
 * previous session's task, so a new core launches only after the old task ends. A Session's Run
 * loop launches the core, polls it about once a second and defers relaunches to CoreRecovery,
 * while WatchNetwork turns address changes into probes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Net.Http;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVia {
/// <summary>
/// Owns at most one Session at a time; every access to current, completion and the watching flags
/// happens under gate.
/// </summary>
internal sealed class Engine : IDisposable {
  /// <summary>
  /// Builds a running core from a config copy, a cancellation token and the session's
  /// RouteRecovery; the constructor supplies OwnedCore when none is injected.
  /// </summary>
  readonly Func<JObject,CancellationToken,RouteRecovery,ICoreRuntime> launch;
  readonly object gate=new object();
  readonly Func<long> clock;
  readonly Func<int,CancellationToken,Task> wait;
  readonly Func<JObject,string> network;
  readonly bool watchNetwork;
  /// <summary>
  /// Tail of the chain of session tasks; each new session awaits it before launching, and Dispose
  /// blocks on it.
  /// </summary>
  Task completion=Task.FromResult(0);
  Session current;
  /// <summary>
  /// watchingNetwork records whether NetworkChanged is subscribed to NetworkAddressChanged, so
  /// Start subscribes once and Stop unsubscribes once.
  /// </summary>
  bool watchingNetwork,disposed;
  /// <summary>
  /// Entry point for the pipe protocol; returns silently when the arguments are malformed or the
  /// process is not in the Administrators role, and swallows connect or I/O failures.
  /// </summary>
  public static void Run(string pipeName,string nonce) {
    // Pipe name must be the fixed prefix plus 32 lowercase hex characters, and the nonce exactly
    // 32 lowercase hex characters.
    if(!Regex.IsMatch(pipeName,"^dordevia-[a-f0-9]{32}$")||!Regex.IsMatch(nonce,"^[a-f0-9]{32}$"))return;
    if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))return;
    using(var engine=new Engine())
    try {
      using(var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.None)) {
        // Waits up to 20 seconds for the server end; a timeout throws and ends Run through the
        // outer catch, and disposing the engine stops any session.
        pipe.Connect(20000);
        using(var reader=new StreamReader(pipe,Encoding.UTF8)) {
          using(var writer=new StreamWriter(pipe,new UTF8Encoding(false)){AutoFlush=true}) {
          // The nonce is written as the first line, before any response.
          writer.WriteLine(nonce);string text;
          // One request per line until the other end closes the pipe and ReadLine returns null; a
          // failing request produces an error reply and the loop continues.
          while((text=reader.ReadLine())!=null)
          try {
            // Lines longer than 300000 characters are rejected before JSON parsing.
            if(text.Length>300000)throw new Exception("Запрос слишком большой");
            var request=JObject.Parse(text);
            switch((string)request["method"]) {
              case "status":break;
              case "start":engine.Start((string)request["config"]);break;
              case "stop":engine.Stop();break;
              default:throw new Exception("Неизвестная команда");
            }
            // Every successful command, including start and stop, is answered with the full
            // current status.
            writer.WriteLine(engine.Status().ToString(Formatting.None));
          }catch(Exception error){writer.WriteLine(JsonConvert.SerializeObject(new{error=Program.Error(error)}));}
          }
        }
      }
    }catch{}
  }
  /// <summary>
  /// Returns a normalized config or throws; the input must be at most 250000 characters, may only
  /// use the five root sections listed, and duplicate property names fail parsing.
  /// </summary>
  public static JObject Validate(string text) {
    if(text==null||text.Length>250000)throw new Exception("Некорректная конфигурация");
    var config=JObject.Parse(text,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
    string [] allowedRoot={"log","dns","inbounds","outbounds","route"};
    if(config.Properties().Any(p=>!allowedRoot.Contains(p.Name)))throw new Exception("Запрещённый раздел конфигурации");
    var inbounds=config["inbounds"] as JArray;
    var outbounds=config["outbounds"] as JArray;
    // Any urltest outbound or outbound tagged auto routes the whole config through
    // ValidateAutoRoute, which strips that layer and calls back into Validate.
    if(outbounds!=null&&outbounds.OfType<JObject>().Any(o=>(string)o["type"]=="urltest"||(string)o["tag"]=="auto")) {
      return ValidateAutoRoute(config);
    }
    // Four or five outbounds means the selector layout (selector, primary, one or two alternates,
    // direct) with recovery DNS; otherwise exactly two outbounds are required below.
    bool recoveryDns=outbounds!=null&&(outbounds.Count==4||outbounds.Count==5);
    var forbidden=new string[]{"path","url","download_detour","external_controller","external_ui","command","script","insecure","certificate","certificate_path","private_key","private_key_path","key","key_path","client_certificate","client_certificate_path","client_key","client_key_path","bind_interface","routing_mark","set_system_proxy"};
    // Scans every property at any depth, so a forbidden name is rejected wherever it appears.
    foreach(var property in config.Descendants().OfType<JProperty>()) {
      // certificate is allowed only as a direct child of the tls object of outbound index 2, or
      // index 3 when there are five outbounds; ValidateSelector then checks its content.
      bool allowedCertificate=recoveryDns&&property.Name=="certificate"&&
        (ReferenceEquals(property.Parent,outbounds[2]["tls"])||(outbounds.Count==5&&ReferenceEquals(property.Parent,outbounds[3]["tls"])));
      if(forbidden.Contains(property.Name)&&!allowedCertificate)throw new Exception("Запрещённый параметр конфигурации");
    }
    // Exactly one tun inbound is required; the two-outbound layout must be a vless outbound tagged
    // proxy followed by a direct outbound tagged direct.
    if(inbounds==null||inbounds.Count!=1||(string)inbounds[0]["type"]!="tun"||outbounds==null||
       (!recoveryDns&&(outbounds.Count!=2||(string)outbounds[0]["type"]!="vless"||(string)outbounds[0]["tag"]!="proxy"||
        (string)outbounds[1]["type"]!="direct"||(string)outbounds[1]["tag"]!="direct")))
      throw new Exception("Неподдерживаемая схема VPN");
    if(recoveryDns)ValidateSelector(outbounds);
    // Recovery DNS is checked for the selector layout and also whenever the DNS section shows any
    // of its markers, so a two-outbound config cannot carry a partial recovery DNS setup.
    if(recoveryDns||(string)config.SelectToken("dns.final")=="direct-dns"||
       ((config.SelectToken("dns.rules") as JArray)??new JArray()).Count>1||
       ((config.SelectToken("dns.servers") as JArray)??new JArray()).Any(x=>(string)x["tag"]=="dns-quad9"||(string)x["tag"]=="dns-google")) {
      ValidateRecoveryDns(config);
    }
      // Route exclusions are optional; when present they must be an array of at most 512 strings,
      // each passed to WorkTunnelRouting.CanonicalRoute.
      if(inbounds[0]["route_exclude_address"]!=null) {
        var routes=inbounds[0]["route_exclude_address"] as JArray;
        if(routes==null||routes.Count>512)throw new Exception("Некорректные исключения маршрутов");
        foreach(var route in routes) {
          if(route.Type!=JTokenType.String)throw new Exception("Некорректное исключение маршрута");
          WorkTunnelRouting.CanonicalRoute((string)route);
        }
      }
    // The outbound that must use Reality is the primary at index 1 in the selector layout and the
    // vless outbound at index 0 otherwise.
    var proxy=outbounds[recoveryDns?1:0];
    if((bool?)proxy.SelectToken("tls.enabled")!=true||(bool?)proxy.SelectToken("tls.reality.enabled")!=true)
      throw new Exception("Требуется Reality");
    if((string)config.SelectToken("route.final")!="direct"&&(string)config.SelectToken("route.final")!="proxy")
      throw new Exception("Неверный маршрут");
    // A missing rule_set is treated as an empty array; every listed set must be inline.
    foreach(var rule in (config.SelectToken("route.rule_set") as JArray)??new JArray())
      if((string)rule["type"]!="inline") throw new Exception("Правила должны находиться в приложении");
    // Logging is always replaced by a disabled log section and interface auto-detection forced on,
    // whatever the input contained.
    config["log"]=JObject.FromObject(new{disabled=true});
    config["route"]["auto_detect_interface"]=true;
    return config;
  }

  /// <summary>
  /// Accepts only one exact automatic-route shape: a proxy selector at index 0 that includes auto,
  /// the urltest outbound second from last, and direct last.
  /// </summary>
  static JObject ValidateAutoRoute(JObject source) {
    var output=source["outbounds"] as JArray;
    if(output==null||(output.Count!=5&&output.Count!=6))
      throw new IOException("Invalid automatic route layout");
    // The primary server picks the layout: one known host needs six outbounds (two entries), the
    // other two known hosts need five (one entry).
    var primaryHost=Text(output[1]["server"],253); bool southern=primaryHost=="203.0.113.10";
    if(!southern&&primaryHost!="203.0.113.20"&&primaryHost!="203.0.113.30"||output.Count!=(southern?6:5))
      throw new IOException("Invalid automatic route origin");
    // Canonical selector and urltest objects are built here and the input must deep-equal them, so
    // no urltest setting can differ from these values.
    var members=southern?new JArray("auto","primary","entry-1","entry-2"):new JArray("auto","primary","entry-1");
    var selector=JObject.FromObject(new{type="selector",tag="proxy",@default="auto",interrupt_exist_connections=false});
    selector["outbounds"]=members;
    var auto=JObject.FromObject(new{type="urltest",tag="auto",url="https://www.gstatic.com/generate_204",interval="30s",tolerance=150,idle_timeout="5m",interrupt_exist_connections=false});
    auto["outbounds"]=southern?new JArray("entry-2","entry-1","primary"):new JArray("primary","entry-1");
    if(!JToken.DeepEquals(output[0],selector)||!JToken.DeepEquals(output[output.Count-2],auto))
      throw new IOException("Invalid automatic route policy");
    // Works on a deep clone so the input is untouched; removing the urltest at Count-2 turns a
    // six-outbound list into five, or five into four, which is the selector layout.
    var selectorSource=(JObject)source.DeepClone();
    var sourceOutbounds=(JArray)selectorSource["outbounds"];sourceOutbounds.RemoveAt(sourceOutbounds.Count-2);
    // The stripped selector lists its members without auto and defaults to primary so
    // ValidateSelector accepts it.
    sourceOutbounds[0]["outbounds"]=new JArray(members.Skip(1).Select(x=>x.DeepClone()));
    sourceOutbounds[0]["default"]="primary";
    var config=Validate(selectorSource.ToString(Formatting.None));
    // After validation the canonical selector replaces index 0 and the urltest is reinserted just
    // before direct, restoring the input's order.
    var outbounds=(JArray)config["outbounds"];outbounds[0]=selector;outbounds.Insert(outbounds.Count-1,auto);
    return config;
  }

  /// <summary>
  /// Rejects a value that is not an object or has a property outside the allowed names; it does not
  /// require any of them to be present.
  /// </summary>
  static void Fields(JToken value,params string [] allowed) {
    var obj=value as JObject;
    if(obj==null||obj.Properties().Any(p=>!allowed.Contains(p.Name)))
      throw new IOException("Unsupported outbound fields");
  }

  /// <summary>
  /// Accepts only a JSON string that is not blank and at most limit characters long; anything else,
  /// including null, throws.
  /// </summary>
  static string Text(JToken value,int limit) {
    if(value==null||value.Type!=JTokenType.String||String.IsNullOrWhiteSpace((string)value)||((string)value).Length>limit)
      throw new IOException("Invalid outbound value");
    return (string)value;
  }

  /// <summary>
  /// True only for a JSON boolean true; a missing value or the string "true" counts as false.
  /// </summary>
  static bool Enabled(JToken value) { return value!=null&&value.Type==JTokenType.Boolean&&(bool)value; }

  /// <summary>
  /// Accepts a hostname or IP literal of at most 253 characters that Uri.CheckHostName recognizes
  /// and that contains no control characters.
  /// </summary>
  static string Host(JToken value) {
    var host=Text(value,253);
    if(Uri.CheckHostName(host)==UriHostNameType.Unknown||host.Any(Char.IsControl))
      throw new IOException("Invalid server name");
    return host;
  }

  /// <summary>
  /// Accepts a PEM string or an array of 1 to 256 PEM strings joined with newlines, at most 16384
  /// characters in total, and returns it normalized for comparison.
  /// </summary>
  static string Certificate(JToken value) {
    string text;
    if(value is JArray chain) {
      if(chain.Count==0||chain.Count>256) throw new IOException("Invalid public certificate");
      text=String.Join("\n",chain.Select(x=>Text(x,16384)));
    } else text=Text(value,16384);
    if(text.Length>16384) throw new IOException("Public certificate too large");
    var matches=Regex.Matches(text,"-----BEGIN CERTIFICATE-----\\s*([A-Za-z0-9+/=\\s]+?)\\s*-----END CERTIFICATE-----",RegexOptions.None,TimeSpan.FromMilliseconds(250));
    // Text outside the BEGIN/END blocks must be only whitespace; the regex calls have a 250 ms
    // timeout.
    if(matches.Count==0||Regex.Replace(text,"-----BEGIN CERTIFICATE-----\\s*[A-Za-z0-9+/=\\s]+?\\s*-----END CERTIFICATE-----","",RegexOptions.None,TimeSpan.FromMilliseconds(250)).Trim().Length!=0)
      throw new IOException("Invalid public certificate");
    // Each block must decode to a single certificate with no private key whose DER bytes equal the
    // decoded bytes; every failure inside, including the specific IOExceptions, is reported as
    // invalid public certificate.
    try {
      foreach(Match match in matches){
        byte[]raw=Convert.FromBase64String(match.Groups[1].Value);
        if(X509Certificate2.GetCertContentType(raw)!=X509ContentType.Cert) throw new IOException("Public certificate required");
        using(var certificate=new X509Certificate2(raw)) if(certificate.HasPrivateKey||!certificate.RawData.SequenceEqual(raw))
          throw new IOException("Public DER certificate required");
      }
    } catch { throw new IOException("Invalid public certificate"); }
    // Removing carriage returns and trimming lets two copies that differ only in line endings
    // compare equal.
    return text.Replace("\r","").Trim();
  }

  /// <summary>
  /// Checks the selector layout exactly: selector, primary, one or two alternates, direct; five
  /// outbounds means two alternates.
  /// </summary>
  static void ValidateSelector(JArray output) {
    bool backup=output.Count==5;
    // A vless outbound at index 2 selects the ingress variant (clones of the primary on peer
    // hosts); otherwise the alternates are trojan and hysteria2 backups.
    bool ingress=(string)output[2]["type"]=="vless";
    var expectedMembers=ingress
      ?(backup?new JArray("primary","entry-1","entry-2"):new JArray("primary","entry-1"))
      :(backup?new JArray("primary","tls-backup","quic-backup"):new JArray("primary","tls-backup"));
    Fields(output[0],"type","tag","outbounds","default","interrupt_exist_connections");
    // The default must be one of the expected members, interrupt_exist_connections must be an
    // explicit false, and the member list must match in content and order.
    if((string)output[0]["type"]!="selector"||(string)output[0]["tag"]!="proxy"||
       !expectedMembers.Values<string>().Contains(Text(output[0]["default"],64))||
       output[0]["interrupt_exist_connections"]==null||output[0]["interrupt_exist_connections"].Type!=JTokenType.Boolean||
       (bool)output[0]["interrupt_exist_connections"]||
       !JToken.DeepEquals(output[0]["outbounds"],expectedMembers))
      throw new IOException("Invalid protocol selector");

    var primary=output[1];
    Fields(primary,"type","tag","server","server_port","uuid","flow","tls");
    var host=Host(primary["server"]);
    var account=Text(primary["uuid"],36);
    // The uuid must be a hyphenated GUID, not all zeros; port 8443 is required, and flow may be
    // absent or xtls-rprx-vision.
    if(!Guid.TryParseExact(account,"D",out var uuid)||uuid==Guid.Empty||
       (string)primary["type"]!="vless"||(string)primary["tag"]!="primary"||
       primary["server_port"]==null||primary["server_port"].Type!=JTokenType.Integer||(int)primary["server_port"]!=8443||
       (primary["flow"]!=null&&(string)primary["flow"]!="xtls-rprx-vision"))
      throw new IOException("Invalid primary protocol");
    Fields(primary["tls"],"enabled","server_name","utls","reality");
    Host(primary["tls"]["server_name"]);

    Fields(primary["tls"]["reality"],"enabled","public_key","short_id");
    // public_key must be 43 base64url characters; short_id must be present and be 0 to 16 hex
    // characters in pairs, so the empty string is allowed.
    if(!Enabled(primary["tls"]["enabled"])||
       !Enabled(primary["tls"]["reality"]["enabled"])||
       !Regex.IsMatch(Text(primary["tls"]["reality"]["public_key"],43),"^[A-Za-z0-9_-]{43}$")||
       primary["tls"]["reality"]["short_id"]==null||primary["tls"]["reality"]["short_id"].Type!=JTokenType.String||
       !Regex.IsMatch((string)primary["tls"]["reality"]["short_id"],"^([a-fA-F0-9]{2}){0,8}$"))
      throw new IOException("Invalid Reality parameters");
    // uTLS is optional, but when present it needs a fingerprint string and enabled set to true.
    if(primary["tls"]["utls"]!=null) {
      Fields(primary["tls"]["utls"],"enabled","fingerprint");
      Text(primary["tls"]["utls"]["fingerprint"],64);
      if(!Enabled(primary["tls"]["utls"]["enabled"])) throw new IOException("Invalid uTLS");
    }

    // Each known primary host maps to its peer hosts and a shared entry port; an unlisted host is
    // rejected.
    if(ingress) {
      string [] expectedPeers;
      int expectedPort;
      switch(host){
        case "203.0.113.10":expectedPeers=new[]{"203.0.113.20","203.0.113.30"};expectedPort=9443;break;
        case "203.0.113.20":expectedPeers=new[]{"203.0.113.30"};expectedPort=9444;break;
        case "203.0.113.30":expectedPeers=new[]{"203.0.113.20"};expectedPort=9445;break;
        default:throw new IOException("Unknown ingress primary");
      }
      // Count-3 is the number of entries between primary and direct; with five outbounds it is 2,
      // so a host with only one peer is rejected.
      if(output.Count-3>expectedPeers.Length)throw new IOException("Unexpected ingress entry");
      // Entry at index 2 must equal the primary with tag entry-1, the first peer and the expected
      // port; index 3 becomes entry-2 with the second peer.
      for(int index=2;index<output.Count-1;index++) {
        var entry=(JObject)primary.DeepClone();
        entry["tag"]="entry-"+(index-1);entry["server"]=expectedPeers[index-2];entry["server_port"]=expectedPort;
        if(!JToken.DeepEquals(output[index],entry))throw new IOException("Invalid ingress entry clone");
      }
    } else {
      // The first backup's certificate and server name are kept so the second backup can be
      // required to match them.
      string certificateIdentity=null,backupHost=null;
      for(int index=2;index<output.Count-1;index++) {
        var backupProxy=output[index];
        Fields(backupProxy,index==2?new[]{"type","tag","server","server_port","password","tls"}
          :new[]{"type","tag","server","server_port","password","tls","obfs"});
        // Index 2 must be trojan tagged tls-backup and index 3 hysteria2 tagged quic-backup; both
        // reuse the primary host and uuid text as password on port 24443.
        if((string)backupProxy["type"]!=(index==2?"trojan":"hysteria2")||
           (string)backupProxy["tag"]!=(index==2?"tls-backup":"quic-backup")||
           Text(backupProxy["server"],253)!=host||Text(backupProxy["password"],36)!=account||
           backupProxy["server_port"]==null||backupProxy["server_port"].Type!=JTokenType.Integer||(int)backupProxy["server_port"]!=24443)
          throw new IOException("Inconsistent backup protocol");
        Fields(backupProxy["tls"],"enabled","server_name","certificate","alpn");
        if(backupProxy["tls"]["enabled"]==null||backupProxy["tls"]["enabled"].Type!=JTokenType.Boolean||!(bool)backupProxy["tls"]["enabled"])
          throw new IOException("Backup TLS required");
        var serverName=Host(backupProxy["tls"]["server_name"]);
        var certificate=Certificate(backupProxy["tls"]["certificate"]);
        // Comparison uses the normalized certificate text from Certificate.
        if(index==2){certificateIdentity=certificate;backupHost=serverName;}else if(certificate!=certificateIdentity||serverName!=backupHost)throw new IOException("Inconsistent backup TLS");
        // ALPN is optional; when present it holds 1 to 4 non-blank strings of at most 32
        // characters without control characters.
        if(backupProxy["tls"]["alpn"]!=null) {
          var alpn=backupProxy["tls"]["alpn"] as JArray;
          if(alpn==null||alpn.Count==0||alpn.Count>4||alpn.Any(x=>x.Type!=JTokenType.String||String.IsNullOrWhiteSpace((string)x)||((string)x).Length>32||((string)x).Any(Char.IsControl)))
            throw new IOException("Invalid ALPN");
        }
      }
      // With two backups, the hysteria2 outbound must carry salamander obfs with a password
      // string; a missing obfs fails in Fields.
      if(backup) {
        var obfs=output[3]["obfs"];
        Fields(obfs,"type","password");
        if((string)obfs["type"]!="salamander")throw new IOException("Invalid QUIC obfuscation");
        Text(obfs["password"],256);
      }
    }

    // The last outbound must be exactly a direct outbound tagged direct, with no other fields.
    var direct=output[output.Count-1];
    Fields(direct,"type","tag");
    if((string)direct["type"]!="direct"||(string)direct["tag"]!="direct")
      throw new IOException("Invalid direct outbound");
  }

  /// <summary>
  /// Requires the fixed recovery DNS block: four servers, one or three rules, ipv4_only, and
  /// reverse mapping and independent cache enabled.
  /// </summary>
  internal static void ValidateRecoveryDns(JObject config) {
    var dns=config["dns"];
    Fields(dns,"servers","rules","final","strategy","reverse_mapping","independent_cache");
    var servers=dns["servers"] as JArray;
    var rules=dns["rules"] as JArray;
    // Three rules means selective mode, where DNS falls back to direct-dns; one rule means
    // everything else resolves through proxy-dns.
    bool selective=rules!=null&&rules.Count==3;
    if(servers==null||servers.Count!=4||rules==null||(!selective&&rules.Count!=1)||
       (string)dns["final"]!=(selective?"direct-dns":"proxy-dns")||(string)dns["strategy"]!="ipv4_only"||
        !Enabled(dns["reverse_mapping"])||!Enabled(dns["independent_cache"]))
      throw new IOException("Invalid recovery DNS");

    // The expected servers are one local resolver plus three DoH servers detoured through proxy.
    var expected=new JArray(JObject.FromObject(new{type="local",tag="direct-dns"}));
    string [] tags={"proxy-dns","dns-quad9","dns-google"},addresses={"1.1.1.1","9.9.9.9","8.8.8.8"};
    for(int index=0;index<tags.Length;index++) expected.Add(JObject.FromObject(new{type="https",tag=tags[index],server=addresses[index],detour="proxy"}));
    // Server order is free, but each expected server must appear exactly once and nothing else may
    // appear.
    if(servers.Any(s=>!expected.Any(e=>JToken.DeepEquals(s,e)))||
       expected.Any(e=>servers.Count(s=>JToken.DeepEquals(s,e))!=1))
      throw new IOException("Invalid recovery DNS servers");

    var localDomains=new[]{"local","lan","internal","home.arpa","in-addr.arpa","ip6.arpa"};
    var expectedLocal=JObject.FromObject(new{domain_suffix=localDomains,domain_regex=new[]{"^[^.]+$"},server="direct-dns"});
    // The first rule must send single-label names and the listed local suffixes to the local
    // resolver.
    if(!JToken.DeepEquals(rules[0],expectedLocal))throw new IOException("Invalid local DNS rule");

    // Selective mode also needs route.final direct and 1 to 5 inline rule sets whose tags come
    // from the known service list.
    if(selective){
      var sets=config.SelectToken("route.rule_set") as JArray;
      string [] known={"telegram","whatsapp","openai","youtube","instagram"};
      if((string)config.SelectToken("route.final")!="direct"||sets==null||
         sets.Count==0||sets.Count>known.Length||sets.Any(s=>!(s is JObject)||(string)s["type"]!="inline"||
         s["tag"]==null||s["tag"].Type!=JTokenType.String||!known.Contains((string)s["tag"])))
        throw new IOException("Invalid selective DNS services");
      var serviceTags=sets.Select(s=>(string)s["tag"]).ToArray();
      // Service tags must be distinct, and the third rule must list them in the same order as
      // route.rule_set.
      if(serviceTags.Distinct(StringComparer.Ordinal).Count()!=serviceTags.Length||
         !JToken.DeepEquals(rules[1],JObject.FromObject(new{domain_regex=new[]{"^lansatra[a-f0-9]{32}\\.example\\.com$"},server="proxy-dns"}))||
         !JToken.DeepEquals(rules[2],JObject.FromObject(new{rule_set=serviceTags,server="proxy-dns"})))
        throw new IOException("Invalid protected DNS rules");
    }
  }

  /// <summary>
  /// Returns the selector's member tags for a config it validates; the result is empty for the
  /// two-outbound layout and for automatic routes, whose validated default is auto.
  /// </summary>
  internal static string [] ProtocolCandidates(JObject config){
    var validated=Validate(config.ToString(Formatting.None));
    if((string)validated["outbounds"][0]["type"]!="selector"||(string)validated["outbounds"][0]["default"]=="auto") return new string[0];
    return ((JArray)validated["outbounds"][0]["outbounds"]).Values<string>().ToArray();
  }

  /// <summary>
  /// Validation runs before the lock, so a config that fails validation throws and leaves the
  /// running session untouched.
  /// </summary>
  internal void Start(string text) {
    var config=Validate(text);
    lock(gate) {
      if(disposed)throw new ObjectDisposedException("Engine");
      // Cancels the old session first; the new one waits on completion, so its core is launched
      // only after the old session's task has ended.
      Stop();
      current=new Session(config,launch,clock,wait,network);
      completion=current.Begin(completion);
      // Stop unsubscribes each time, so Start subscribes again; this only happens with the default
      // launcher.
      if(watchNetwork&&!watchingNetwork){
        NetworkChange.NetworkAddressChanged+=NetworkChanged;
        watchingNetwork=true;
      }
    }
  }

  /// <summary>
  /// Any dependency can be injected; watchNetwork is true only when no launcher is given, and
  /// without it the default fingerprint is not used.
  /// </summary>
  internal Engine(Func<JObject,CancellationToken,RouteRecovery,ICoreRuntime> launch=null,Func<long> clock=null,Func<int,CancellationToken,Task> wait=null,Func<JObject,string> network=null) {
    this.clock=clock??Stopwatch.GetTimestamp;
    this.wait=wait??Task.Delay;watchNetwork=launch==null;
    this.network=network??(watchNetwork?(Func<JObject,string>)NetworkFingerprint:null);
    this.launch=launch??(((config,cancel,recovery)=>new OwnedCore(config,cancel,recovery)));
  }

  /// <summary>
  /// Builds a text snapshot of interfaces, addresses and gateways, ignoring loopback and the
  /// tunnel's own interface and addresses, so changes made by the tunnel itself do not count.
  /// </summary>
  static string NetworkFingerprint(JObject config) {
    var ownedName=(string)config["inbounds"][0]["interface_name"];
    // Tunnel addresses are given in CIDR form; the part before the slash is compared with the
    // interface address text.
    var ownedAddresses=((config["inbounds"][0]["address"] as JArray)??new JArray()).Select(x=>((string)x).Split('/')[0]).ToArray();
    // Sorting interfaces by Id and addresses ordinally keeps the string stable; an interface with
    // one address and one gateway yields id=address~gateway, and entries are joined with |.
    return String.Join("|",NetworkInterface.GetAllNetworkInterfaces()
      .Where(x=>x.NetworkInterfaceType!=NetworkInterfaceType.Loopback&&
                !String.Equals(x.Name,ownedName,StringComparison.OrdinalIgnoreCase))
      .OrderBy(x=>x.Id,StringComparer.Ordinal)
      .Select(x=>{
        var addresses=x.GetIPProperties().UnicastAddresses.Where(a=>!ownedAddresses.Contains(a.Address.ToString())).Select(a=>a.Address.ToString());
        var gateways=x.GetIPProperties().GatewayAddresses.Select(a=>a.Address.ToString());
        return x.Id+"="+String.Join(",",addresses.OrderBy(y=>y,StringComparer.Ordinal))+"~"+String.Join(",",gateways.OrderBy(y=>y,StringComparer.Ordinal));
      })
      .Where(x=>x.Length>0));
  }
  /// <summary>
  /// Runs on the system event thread and only raises a flag; the session's watcher does the actual
  /// comparison.
  /// </summary>
  void NetworkChanged(object sender,EventArgs args) { lock(gate) current?.QueueNetworkChange(); }

  /// <summary>
  /// With no session the reply is a stopped phase with zero attempts and zero retry delay.
  /// </summary>
  internal JObject Status() {
    lock(gate) return current==null?JObject.FromObject(new{phase="stopped",recoveryAttempt=0,retryAfterMs=0}):current.Read();
  }

  /// <summary>
  /// Does not wait for the session's task; Dispose and the next Begin wait on completion.
  /// </summary>
  internal void Stop() {
    lock(gate){
      if(current!=null){current.Cancel();current=null;}
      if(watchingNetwork){
        NetworkChange.NetworkAddressChanged-=NetworkChanged;
        watchingNetwork=false;
      }
    }
  }

  internal Task Completion { get { lock(gate) return completion; } }

  /// <summary>
  /// One configuration's lifetime: a launch-and-poll loop in Run, a network watcher, and a status
  /// snapshot that Read copies under the session's own gate.
  /// </summary>
  sealed class Session {
    readonly JObject config;
    readonly Func<JObject,CancellationToken,RouteRecovery,ICoreRuntime> launch;
    readonly Func<long> clock;
    readonly Func<int,CancellationToken,Task> wait;
    readonly Func<JObject,string> network;
    readonly object gate=new object();
    readonly CancellationTokenSource cancel=new CancellationTokenSource();
    /// <summary>
    /// recovery paces relaunches of the core; pathRecovery is passed to each launch and reports
    /// protocol, DNS provider and its own retry delay.
    /// </summary>
    readonly CoreRecovery recovery=new CoreRecovery();readonly RouteRecovery pathRecovery=new RouteRecovery();
    JObject state=JObject.FromObject(new{phase="starting"});
    ICoreRuntime runtime;CancellationTokenSource starting;
    /// <summary>
    /// revision is raised on each network change so a launch already in progress is discarded;
    /// networkRequested is a 0/1 flag set and cleared with Interlocked.
    /// </summary>
    int revision,networkRequested;
    /// <summary>
    /// Set once any retry has happened; after that an unhealthy core reports reconnecting instead
    /// of starting or degraded.
    /// </summary>
    bool automatic;
    /// <summary>
    /// Unix milliseconds of the first successful launch; zero until then and not reset by later
    /// relaunches.
    /// </summary>
    long startedAt;
    /// <summary>
    /// Last clock reading, used when the clock throws.
    /// </summary>
    long lastNow;
    internal Session(JObject config,Func<JObject,CancellationToken,RouteRecovery,ICoreRuntime> launch,Func<long> clock,Func<int,CancellationToken,Task> wait,Func<JObject,string> network){
      this.config=config;this.launch=launch;this.clock=clock;this.wait=wait;this.network=network;
      pathRecovery.ConfigureDns(config);
    }

    /// <summary>
    /// Runs on the thread pool; waits for the previous session's task, ignoring its outcome, and
    /// stops early if cancelled meanwhile.
    /// </summary>
    internal Task Begin(Task previous) {
      return Task.Run(async()=>{
        try{await previous.ConfigureAwait(false);}catch{}
        if(cancel.IsCancellationRequested)return;
        string fingerprint=null;
        // The baseline fingerprint is taken off-thread and can be cancelled; a failure leaves it
        // null, so the next successful reading counts as a change.
        if(network!=null)try{fingerprint=await CancellableIo.Result(Task.Run(()=>network(config)),cancel.Token).ConfigureAwait(false);}
        catch{}
        if(cancel.IsCancellationRequested)return;
        using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)){
          // The linked token lets the watcher be stopped when Run ends without cancelling the
          // session itself.
          Task watcher=network==null?Task.FromResult(0):WatchNetwork(fingerprint,linked.Token);
          Exception fatal=null;try{await Run().ConfigureAwait(false);}catch(Exception error){fatal=error;}
          linked.Cancel();try{await watcher.ConfigureAwait(false);}catch{}
          // An error escaping Run is shown as a reconnecting state unless the session was
          // cancelled.
          if(fatal!=null&&!cancel.IsCancellationRequested){
            lock(gate)Retrying("Ошибка службы VPN.","session_"+ConnectionProbe.ErrorCode(fatal));
          }
        }
      });
    }

    /// <summary>
    /// Only marks a pending change; WatchNetwork consumes it.
    /// </summary>
    internal void QueueNetworkChange() { Interlocked.Exchange(ref networkRequested,1); }

    /// <summary>
    /// Once a second, if a change is pending, recomputes the fingerprint and calls NetworkChanged
    /// only when it differs; events that leave it unchanged are ignored.
    /// </summary>
    async Task WatchNetwork(string fingerprint,CancellationToken token){
      try{while(!token.IsCancellationRequested){
        bool failed=false;
        // A wait that fails for a reason other than this token's cancellation falls back to a
        // plain one-second delay, so the loop does not spin.
        try{await CancellableIo.Wait(wait(1000,token),token).ConfigureAwait(false);}
        catch(OperationCanceledException){token.ThrowIfCancellationRequested();failed=true;}
        catch(Exception){failed=true;}
        if(failed)await Task.Delay(1000,token).ConfigureAwait(false);
        if(Interlocked.Exchange(ref networkRequested,0)==0)continue;
        // A failed fingerprint sets the flag again so the comparison is retried on the next tick.
        try{
          var next=await CancellableIo.Result(Task.Run(()=>network(config)),token).ConfigureAwait(false);
          if(!String.Equals(next,fingerprint,StringComparison.Ordinal))NetworkChanged();
          fingerprint=next;
        }catch{Interlocked.Exchange(ref networkRequested,1);}
      }}catch(OperationCanceledException){}
    }

    /// <summary>
    /// Every successful clock read updates lastNow, the fallback used by Read and the failure path.
    /// </summary>
    long Now() { long value=clock();lastNow=value;return value; }

    internal JObject Read() {
      lock(gate){
        var result=(JObject)state.DeepClone();long now;try{now=Now();}catch{now=lastNow;}
        // While a relaunch is pending the attempt about to happen is counted; with 2 attempts and
        // a wait pending, 3 is reported unless the state holds a larger value.
        result["recoveryAttempt"]=Math.Max(recovery.Waiting?recovery.Attempts+1:recovery.Attempts,(int?)state["recoveryAttempt"]??0);
        // The retry delay comes from core recovery while it is waiting, otherwise from path
        // recovery.
        result["retryAfterMs"]=recovery.Waiting?recovery.RetryAfterMilliseconds(now):pathRecovery.RetryAfterMilliseconds(now);
        return result;
      }
    }

    /// <summary>
    /// Disposing the monitor wakes anything waiting on it; Run disposes the runtime itself when it
    /// exits.
    /// </summary>
    internal void Cancel() { lock(gate){ cancel.Cancel();if(runtime!=null)runtime.Monitor.Dispose();} }

    /// <summary>
    /// Ignored once cancelled; cancels an in-flight launch, and a running core gets an immediate
    /// probe instead of waiting out any pending backoff.
    /// </summary>
    internal void NetworkChanged() {
      lock(gate){
        if(cancel.IsCancellationRequested)return;
        revision++;if(starting!=null)starting.Cancel();
        if(runtime!=null){recovery.CancelPending();runtime.Monitor.RequestProbe();}
        else pathRecovery.NetworkChanged();
      }
    }

    /// <summary>
    /// Every retry state keeps startedAt and the current protocol and DNS provider, so the client
    /// still sees which path is in use.
    /// </summary>
    void Retrying(string message,string errorCode) {
      automatic=true;
      state=JObject.FromObject(new{phase="reconnecting",startedAt=startedAt,message=message,errorCode=errorCode,protocol=pathRecovery.Protocol,dnsProvider=pathRecovery.DnsProvider});
    }

    /// <summary>
    /// Stops the monitor and waits for it before disposing the core; failures are swallowed, and
    /// null is a no-op.
    /// </summary>
    async Task Release(ICoreRuntime owned) {
      if(owned==null)return;
      try{
        try{owned.Monitor.Dispose();await owned.Monitor.Completion.ConfigureAwait(false);}catch{}
      }finally{try{owned.Dispose();}catch{}}
    }

    /// <summary>
    /// The launch-and-poll loop; any step failure detaches and releases the core, records a failure
    /// and pauses before the next pass.
    /// </summary>
    async Task Run() {
      // The first launch skips backoff; later launches need recovery.TryBegin to allow them.
      bool immediate=true;
      ICoreRuntime active=null,released=null;
      // faultStage names the step in progress and prefixes the error code, for example monitor_
      // plus the error's code.
      Exception fault=null;string faultStage="clock";
      try {
        while(!cancel.IsCancellationRequested){
          Exception failure=null;
          try{
            faultStage="clock";
            // No launch is due while a runtime exists.
            bool launchDue;lock(gate)launchDue=runtime==null&&(immediate||recovery.TryBegin(Now()));
            if(launchDue){
              immediate=false;ICoreRuntime opened=null;Exception startException=null;
              using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)){
                int observedRevision;
                // Publishing the linked source lets NetworkChanged cancel this launch; the
                // revision read here detects a change that arrived while launching.
                lock(gate){starting=linked;observedRevision=revision;}
                try{
                  faultStage="start";linked.Token.ThrowIfCancellationRequested();
                  opened=launch((JObject)config.DeepClone(),linked.Token,pathRecovery);
                  lock(gate){
                    linked.Token.ThrowIfCancellationRequested();
                    // A change during the launch throws here, leaving opened set, so the new core
                    // is released and the attempt is recorded as a failed start.
                    if(observedRevision!=revision)throw new OperationCanceledException();
                    runtime=opened;opened=null;if(startedAt==0)startedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                  }
                }catch(Exception error){startException=error;}
                finally{lock(gate)starting=null;}
                await Release(opened).ConfigureAwait(false);
                // opened is still set only when a launched core was discarded, so path recovery is
                // told the core restarted.
                if(opened!=null)pathRecovery.RuntimeRestarted();
                // A failed start is recorded in recovery, so the next launch waits for TryBegin.
                if(startException!=null&&!cancel.IsCancellationRequested)
                  lock(gate){Retrying("Повторное подключение службы VPN.","start_"+ConnectionProbe.ErrorCode(startException));faultStage="clock";recovery.Failed(Now());}
              }
            }

            ICoreRuntime running;lock(gate)running=runtime;
            if(running!=null){
              faultStage="process";
              bool exited=running.HasExited;int exitCode=exited?running.ExitCode:-1;
              faultStage="monitor";
              // A faulted monitor, or one that finished while the process still runs, throws into
              // the common failure path.
              if(running.Monitor.Completion.IsFaulted)throw running.Monitor.Completion.Exception.GetBaseException();
              if(running.Monitor.Completion.IsCompleted&&!exited)throw new IOException("Connection monitor stopped");
              lock(gate){
                if(!cancel.IsCancellationRequested){
                  faultStage="clock";long now=Now();
                  // An exited core is detached here but released outside the lock, since Release
                  // awaits.
                  if(exited){runtime=null;released=running;recovery.Failed(now);
                    Retrying("Сетевое ядро остановилось (код "+exitCode+"). Повторное подключение VPN."
                      ,"process_exit_"+exitCode);}
                  else{
                    faultStage="monitor";var snapshot=running.Monitor.Read();
                    if(snapshot.RecoveryMessage!=null)automatic=true;
                    // A reachable probe clears any pending backoff and reports how long the
                    // connection has been healthy.
                    if(snapshot.Checked&&snapshot.Reachable){recovery.CancelPending();recovery.Stable(snapshot.HealthyFor);}
                    else if(snapshot.Checked&&snapshot.RestartRequested){
                      recovery.Failed(now);
                      Retrying("Повторное подключение VPN после длительной ошибки проверки соединения.",snapshot.ErrorCode);
                      // When recovery allows an attempt now, the core is dropped and immediate
                      // set, because that TryBegin already counted the attempt.
                      if(recovery.TryBegin(now)){runtime=null;released=running;immediate=true;}
                    }
                    // The state is rebuilt only when no core is being released and no backoff is
                    // pending, so a retry message stays visible meanwhile.
                    if(released==null&&!recovery.Waiting) {
                      // Reachable gives connected; otherwise reconnecting after any retry,
                      // starting before the first check, else degraded.
                      string phase=snapshot.Checked&&snapshot.Reachable?"connected":automatic?"reconnecting":!snapshot.Checked?"starting":"degraded";
                      state=JObject.FromObject(new{phase,startedAt=startedAt,upload=snapshot.Upload,download=snapshot.Download
                        ,delay=snapshot.Delay,recoveryAttempt=snapshot.RecoveryAttempt
                        ,errorCode=snapshot.Reachable?null:snapshot.ErrorCode,protocol=snapshot.Protocol
                        ,dnsProvider=pathRecovery.DnsProvider,dnsFailure=snapshot.DnsFailure,recoveryState=snapshot.RecoveryState
                        ,message=snapshot.Reachable?null:(snapshot.RecoveryMessage??(snapshot.Checked?"VPN запущен, но проверка соединения не прошла.":null))});
                    }
                  }
                }
              }
            }
            // The released core is disposed before the one-second wait.
            await Release(released).ConfigureAwait(false);if(released!=null){pathRecovery.RuntimeRestarted();released=null;}
            faultStage="wait";
            await CancellableIo.Wait(wait(1000,cancel.Token),cancel.Token).ConfigureAwait(false);
          }catch(Exception error){if(!cancel.IsCancellationRequested)failure=error;}
          if(failure==null)continue;
          lock(gate){
            active=runtime;runtime=null;
            // Uses the last clock reading if the clock itself is failing.
            long failedAt=lastNow;try{failedAt=Now();}catch{}
            recovery.Failed(failedAt);immediate=false;
            Retrying("Повторное подключение VPN после ошибки службы.",faultStage+"_"+ConnectionProbe.ErrorCode(failure));
          }
          // Both a core awaiting release and the detached active core are released before pausing.
          await Release(released).ConfigureAwait(false);released=null;
          await Release(active).ConfigureAwait(false);active=null;
          pathRecovery.RuntimeRestarted();
          bool paused=false;
          // A failed wait falls back to Task.Delay; cancellation there ends the loop through the
          // outer catch.
          try{await CancellableIo.Wait(wait(1000,cancel.Token),cancel.Token).ConfigureAwait(false);}
          catch(Exception){paused=true;}
          if(paused)await Task.Delay(1000,cancel.Token).ConfigureAwait(false);
        }
      }
      catch(Exception error){fault=error;}
      finally{lock(gate){active=runtime??released??active;runtime=null;released=null;}}
      // Whatever core is still held when the loop ends is released outside the lock.
      await Release(active).ConfigureAwait(false);
      if(fault!=null&&!cancel.IsCancellationRequested)lock(gate)Retrying("Ошибка службы VPN.",faultStage+"_"+ConnectionProbe.ErrorCode(fault));
    }
  }
  /// <summary>
  /// Starts a probe directly, without the fingerprint comparison that address events go through.
  /// </summary>
  internal void RequestNetworkProbe() {
    lock(gate) current?.NetworkChanged();
  }
  /// <summary>
  /// Goes through the same path as a system address event, so the watcher still checks the
  /// fingerprint.
  /// </summary>
  internal void NotifyAddressChanged() { NetworkChanged(null,EventArgs.Empty); }
  /// <summary>
  /// Blocks until the session chain finishes; the wait happens outside the lock so Status and
  /// NetworkChanged are not held up.
  /// </summary>
  public void Dispose() { Task task; lock(gate){disposed=true;Stop();task=completion;} task.GetAwaiter().GetResult(); }
}
}
