/*
 * Builds the list of addresses that the first inbound of a JSON config must route around, so that
 * traffic to a Windows VPN and to local networks bypasses the tunnel. PrepareAsync drives the
 * whole path: Discover gathers VPN endpoints from Windows phonebooks, remote peers of active RAS
 * connections and the IPv4 routes on up PPP interfaces. ResolveAsync then turns that Snapshot into
 * sorted CIDR strings, resolving endpoint host names with a deadline. Apply merges those strings
 * into the config's route_exclude_address array. Every route passes through CanonicalRoute, so
 * invalid input throws IOException rather than being written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVia {
internal static class WorkTunnelRouting {
 /// <summary>
 /// MaxEndpoints caps phonebook hosts at 64 and bounds the RAS connection buffer to 64 entries;
 /// Snapshot arrays default to empty so an unfilled field is never null.
 /// </summary>
 const int MaxEndpoints=64; internal sealed class Snapshot { internal string[] Endpoints=new string[0], ConnectedPeers=new string[0], Routes=new string[0]; }
 /// <summary>
 /// Private and link-local IPv4 and IPv6 ranges, always excluded; fe80::/10 passes CanonicalRoute
 /// only through its link-local exception.
 /// </summary>
 internal static readonly string[] LocalNetworks={"10.0.0.0/8","172.16.0.0/12","192.168.0.0/16","169.254.0.0/16","fc00::/7","fe80::/10"};
 /// <summary>
 /// Discover runs on the thread pool because it blocks on file reads and native calls; host names
 /// get 1800 ms to resolve, and the result is compact JSON.
 /// </summary>
 internal static async Task<string> PrepareAsync(string text) { JObject config=Engine.Validate(text); var snapshot=await Task.Run(()=>Discover()).ConfigureAwait(false); return Apply(config,await ResolveAsync(snapshot,Dns.GetHostAddressesAsync,1800).ConfigureAwait(false)).ToString(Formatting.None); }
 internal static Snapshot Discover() { var hosts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Per-user and all-users phonebooks are merged into one case-insensitive set, so the same host
  // in both counts once.
  foreach(string root in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}) { string file=Path.Combine(root,"Microsoft","Network","Connections","Pbk","rasphone.pbk"); foreach(string host in ReadPhonebook(file)) hosts.Add(host); }
  if(hosts.Count>MaxEndpoints) throw new IOException("Too many Windows VPN endpoints");
  HashSet<uint> indexes=new HashSet<uint>();
  // Only the IPv4 interface indexes of up PPP adapters are kept; ReadPppRoutes matches route rows
  // against them.
  foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) if(nic.NetworkInterfaceType==NetworkInterfaceType.Ppp && nic.OperationalStatus==OperationalStatus.Up && nic.Supports(NetworkInterfaceComponent.IPv4)) { var p=nic.GetIPProperties().GetIPv4Properties(); if(p!=null) indexes.Add((uint)p.Index); }
  return new Snapshot{ Endpoints=hosts.OrderBy(x=>x,StringComparer.Ordinal).ToArray(), ConnectedPeers=ReadConnectedPeers(), Routes=ReadPppRoutes(indexes) };
 }
 /// <summary>
 /// The layout is read straight from native memory; the Size field must hold this struct's size
 /// before RasEnumConnectionsW is called.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Pack=4,CharSet=CharSet.Unicode)] struct RasConnection { internal uint Size; internal IntPtr Handle;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=257)] internal string Entry;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=17)] internal string DeviceType;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=129)] internal string Device;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] internal string Phonebook;
  internal uint SubEntry; internal Guid EntryId; internal uint Flags; internal long Luid; internal Guid CorrelationId; }
 /// <summary>
 /// Type 1 means IPv4 in the first 4 bytes and type 2 means IPv6 in all 16, as PeerAddress reads
 /// it.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Pack=4)] struct RasEndpoint { internal uint Type; [MarshalAs(UnmanagedType.ByValArray,SizeConst=16)] internal byte[] Address; }
 [StructLayout(LayoutKind.Sequential,Pack=4,CharSet=CharSet.Unicode)] struct RasStatus { internal uint Size; internal uint State; internal uint Error;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=17)] internal string DeviceType;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=129)] internal string Device;
  [MarshalAs(UnmanagedType.ByValTStr,SizeConst=129)] internal string Phone;
  internal RasEndpoint Local; internal RasEndpoint Remote; internal uint SubState; }
 [DllImport("kernel32.dll",ExactSpelling=true,CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileSectionNamesW([Out] char[] buffer,uint size,string file);
 [DllImport("kernel32.dll",ExactSpelling=true,CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileStringW(string section,string key,string fallback,System.Text.StringBuilder buffer,uint size,string file);
 [DllImport("rasapi32.dll",CharSet=CharSet.Unicode)] static extern uint RasEnumConnectionsW(IntPtr connections,ref uint size,out uint count);
 [DllImport("rasapi32.dll",CharSet=CharSet.Unicode)] static extern uint RasGetConnectStatusW(IntPtr connection,ref RasStatus status);
 internal static string[] ReadConnectedPeers() { int connectionSize=Marshal.SizeOf(typeof(RasConnection)); uint size=(uint)connectionSize;
  // The first pass offers room for one entry; a 603 result retries with the size the call wrote
  // back, bounded to 64 entries, at most three times.
  for(int attempt=0;attempt<3;attempt++) { if(size<connectionSize||size>(long)connectionSize*MaxEndpoints) throw new IOException("Too many active Windows VPN connections");
   int bytes=(int)size; IntPtr table=Marshal.AllocHGlobal(bytes);
   // Writing the struct size into the first entry is what the native call checks; continue still
   // runs the finally block, so each attempt's buffer is freed.
   try { Marshal.WriteInt32(table,connectionSize); uint count; uint r=RasEnumConnectionsW(table,ref size,out count); if(r==603) continue;
    // A count larger than the buffer holds would read past the allocation, so it is treated as
    // failure.
    if(r!=0||count>(uint)(bytes/connectionSize)) throw new IOException("Cannot inspect active Windows VPN connections: "+r);
    HashSet<string> peers=new HashSet<string>(StringComparer.Ordinal);
    for(int i=0;i<count;i++) { RasConnection c=(RasConnection)Marshal.PtrToStructure(IntPtr.Add(table,i*connectionSize),typeof(RasConnection));
     RasStatus st=new RasStatus{Size=(uint)Marshal.SizeOf(typeof(RasStatus)),Local=new RasEndpoint{Address=new byte[16]},Remote=new RasEndpoint{Address=new byte[16]}};
     // Results 6 and 601 skip just that connection instead of failing the whole scan.
     r=RasGetConnectStatusW(c.Handle,ref st); if(r==6) continue; if(r==601) continue; if(r!=0) throw new IOException("Cannot inspect active Windows VPN endpoint: "+r);
     // Only connections in state 0x2000 whose device type is vpn contribute a peer.
     if(st.State!=0x2000||!string.Equals(st.DeviceType,"vpn",StringComparison.OrdinalIgnoreCase)) continue;
     string peer=PeerAddress(st.Remote.Type,st.Remote.Address); if(peer!=null) peers.Add(peer); } return peers.ToArray(); }
   finally { Marshal.FreeHGlobal(table); } } throw new IOException("Windows VPN connections changed during discovery; reconnect LANSATRA"); }
 internal static string PeerAddress(uint type,byte[] bytes) { if(bytes==null||bytes.Length!=16||(type!=1&&type!=2)) return null;
  IPAddress address=new IPAddress(type==1?bytes.Take(4).ToArray():bytes); return HostRoute(address)==null?null:address.ToString(); }
 /// <summary>
 /// A missing file yields an empty array; files over 4 MiB are rejected before the native reader
 /// sees them.
 /// </summary>
 internal static string[] ReadPhonebook(string file) {
  if(!File.Exists(file)) return new string[0]; if(new FileInfo(file).Length>4*1024*1024) throw new IOException("Windows VPN phonebook is too large");
  char[] buffer=new char[65536]; uint n=GetPrivateProfileSectionNamesW(buffer,(uint)buffer.Length,file);
  // A count within two characters of the 65536-character buffer is treated as cut off and throws.
  if(n>=buffer.Length-2) throw new IOException("Windows VPN phonebook section list was truncated");
  HashSet<string> hosts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Section names come back null-separated; only entries whose Type value is "2" are read for a
  // PhoneNumber.
  foreach(string section in new string(buffer,0,(int)n).Split(new[]{'\0'},StringSplitOptions.RemoveEmptyEntries)) { if(ReadValue(file,section,"Type")!="2") continue;
   string host=NormalizeEndpoint(ReadValue(file,section,"PhoneNumber")); if(host!=null) hosts.Add(host); }
  if(hosts.Count>MaxEndpoints) throw new IOException("Too many Windows VPN endpoints"); return hosts.ToArray();
 }
 /// <summary>
 /// The fallback is an empty string, so a missing key returns ""; a length reaching capacity minus
 /// one counts as truncated.
 /// </summary>
 static string ReadValue(string file,string section,string key) { var b=new System.Text.StringBuilder(1024); uint n=GetPrivateProfileStringW(section,key,"",b,(uint)b.Capacity,file); if(n>=b.Capacity-1) throw new IOException("Windows VPN endpoint was truncated"); return b.ToString(); }
 /// <summary>
 /// Values that are blank, over 253 characters, carry a zone "%" or are not a recognizable host
 /// name return null.
 /// </summary>
 internal static string NormalizeEndpoint(string value) { if(string.IsNullOrWhiteSpace(value)) return null; value=value.Trim(); if(value.Length>253||value.Contains("%")||Uri.CheckHostName(value)==UriHostNameType.Unknown) return null;
  // IP literals come back in canonical form only if HostRoute accepts them, and names are
  // lowercased; for example " VPN.Example.COM " becomes "vpn.example.com".
  IPAddress ip; return IPAddress.TryParse(value,out ip) ? HostRoute(ip)==null?null:ip.ToString() : value.ToLowerInvariant(); }
 internal static string HostRoute(IPAddress address) { if(address==null) return null; if(address.IsIPv4MappedToIPv6) address=address.MapToIPv4();
  if(IPAddress.IsLoopback(address)||address.Equals(IPAddress.Any)||address.Equals(IPAddress.IPv6Any)) return null;
  byte[] b=address.GetAddressBytes(); if(address.AddressFamily==AddressFamily.InterNetwork) { if(b[0]==0||b[0]>=224) return null; return address+"/32"; }
  // Scoped, link-local and multicast IPv6 addresses give null; other IPv6 addresses get /128.
  if(address.AddressFamily==AddressFamily.InterNetworkV6 && !address.IsIPv6Multicast && !address.IsIPv6LinkLocal && address.ScopeId==0) return address+"/128"; return null; }

 internal static async Task<string[]> ResolveAsync(Snapshot snapshot,Func<string,Task<IPAddress[]>> resolver,int timeoutMs) {
  if(snapshot.Endpoints.Length>MaxEndpoints) throw new IOException("Too many Windows VPN endpoints");
  HashSet<string> destinations=new HashSet<string>(LocalNetworks,StringComparer.Ordinal);
  // Peers that fail to parse or are refused by HostRoute are skipped; PPP routes, in contrast,
  // throw through CanonicalRoute if invalid.
  foreach(string value in snapshot.ConnectedPeers) { IPAddress address; if(IPAddress.TryParse(value,out address)) { string route=HostRoute(address); if(route!=null) destinations.Add(route); } }
  foreach(string route in snapshot.Routes) destinations.Add(CanonicalRoute(route));
  List<Task<IPAddress[]>> pending=new List<Task<IPAddress[]>>();
  foreach(string raw in snapshot.Endpoints.Distinct(StringComparer.OrdinalIgnoreCase)) { string host=NormalizeEndpoint(raw); if(host==null) continue; IPAddress address;
   // A literal already passed HostRoute inside NormalizeEndpoint, so the route added here is
   // non-null.
   if(IPAddress.TryParse(host,out address)) destinations.Add(HostRoute(address)); else pending.Add(ResolveOne(host,resolver)); }
  // Lookups run concurrently; after the deadline only finished tasks count, each capped at 32
  // addresses, and slow lookups are left running, not cancelled.
  if(pending.Count>0) { await Task.WhenAny(Task.WhenAll(pending),Task.Delay(timeoutMs)).ConfigureAwait(false); foreach(Task<IPAddress[]> task in pending.Where(task=>task.Status==TaskStatus.RanToCompletion))
    foreach(IPAddress address in task.Result.Take(32)) { string route=HostRoute(address); if(route!=null) destinations.Add(route); } }
  // Ordinal sorting makes the output stable between runs for the same inputs.
  return destinations.OrderBy(x=>x,StringComparer.Ordinal).ToArray();
 }
 /// <summary>
 /// Exceptions and null results become an empty array, so a failed lookup never faults WhenAll and
 /// just adds nothing.
 /// </summary>
 static async Task<IPAddress[]> ResolveOne(string host,Func<string,Task<IPAddress[]>> resolver) { try { return (await resolver(host).ConfigureAwait(false))??new IPAddress[0]; } catch { return new IPAddress[0]; } }
 internal static JObject Apply(JObject config,IEnumerable<string> exclusions) {
  // The config is cloned so the caller's object is left unchanged; it must have an inbounds array
  // with at least one entry.
  config=(JObject)config.DeepClone(); JToken inbound=config["inbounds"][0];
  HashSet<string> routes=new HashSet<string>(StringComparer.Ordinal);
  // Existing and new exclusions are canonicalized and deduplicated together; an invalid entry in
  // either throws, and more than 512 distinct routes throws.
  foreach(string route in ((inbound["route_exclude_address"] as JArray)??new JArray()).Select(x=>(string)x).Concat(exclusions)) routes.Add(CanonicalRoute(route)); if(routes.Count>512) throw new IOException("Too many work VPN routes");
  inbound["route_exclude_address"]=new JArray(routes.OrderBy(x=>x,StringComparer.Ordinal)); return config;
 }
 internal static string CanonicalRoute(string value) { string[] p=(value??"").Split('/');
  // Addresses refused by HostRoute fail, except unscoped IPv6 link-local with a prefix under 128,
  // which lets "fe80::1/64" become "fe80::/64".
  IPAddress a; int bits; if(p.Length!=2||!IPAddress.TryParse(p[0],out a)||!int.TryParse(p[1],out bits)||bits<2||bits>a.GetAddressBytes().Length*8||a.IsIPv4MappedToIPv6||(HostRoute(a)==null&&(!a.IsIPv6LinkLocal||a.ScopeId!=0||bits>=128))) throw new IOException("Invalid work VPN route");
  byte[] b=a.GetAddressBytes(); for(int i=bits;i<b.Length*8;i++) b[i/8]&=(byte)~(1<<(7-(i%8))); return new IPAddress(b)+"/"+bits; }
 [DllImport("iphlpapi.dll")] static extern uint GetIpForwardTable(IntPtr table,ref uint size,[MarshalAs(UnmanagedType.Bool)] bool ordered);
 [StructLayout(LayoutKind.Sequential)] struct RouteRow { internal uint Destination,Mask,Policy,NextHop,InterfaceIndex,Type,Protocol,Age,NextHopAs,Metric1,Metric2,Metric3,Metric4,Metric5; }
 /// <summary>
 /// With no PPP interfaces the native call is skipped; otherwise the sizing call with no buffer
 /// must return 122 and report the needed size.
 /// </summary>
 static string[] ReadPppRoutes(HashSet<uint> indexes) { if(indexes.Count==0) return new string[0]; uint size=0; if(GetIpForwardTable(IntPtr.Zero,ref size,false)!=122) throw new IOException("Cannot inspect work VPN routes");
  for(int attempt=0;attempt<3;attempt++) {
   // The size is bounded to between 4 bytes and 2 MiB before allocation; a 122 result retries with
   // the updated size, at most three times.
   if(size<4||size>2*1024*1024) throw new IOException("Invalid Windows route table size");
   int bytes=unchecked((int)size);
   var table=Marshal.AllocHGlobal(bytes); try { uint r=GetIpForwardTable(table,ref size,false);
    if(r==122) continue; if(r!=0) throw new IOException("Cannot inspect work VPN routes: "+r);
    // The table starts with a 4-byte row count, which is checked against the space left in the
    // buffer.
    int n=Marshal.ReadInt32(table); int z=Marshal.SizeOf(typeof(RouteRow)); if(n<0||n>(bytes-4)/z) throw new IOException("Invalid Windows route table");
    HashSet<string> routes=new HashSet<string>(StringComparer.Ordinal); for(int i=0;i<n;i++) { RouteRow x=(RouteRow)Marshal.PtrToStructure(IntPtr.Add(table,4+i*z),typeof(RouteRow));
     // Rows on other interfaces or with Type 2 are skipped; BitConverter reproduces each field's
     // bytes in their stored order.
     if(!indexes.Contains(x.InterfaceIndex)||x.Type==2)continue; string route=RouteFromMask(BitConverter.GetBytes(x.Destination),BitConverter.GetBytes(x.Mask)); if(route!=null) routes.Add(route); }
    return routes.ToArray(); } finally { Marshal.FreeHGlobal(table); } } throw new IOException("Windows work VPN routes changed during discovery; reconnect LANSATRA"); }
 internal static string RouteFromMask(byte[] destination,byte[] mask) {
  if(destination.Length!=4||mask.Length!=4) return null; int bits=0; bool gap=false;
  foreach(byte value in mask) for(int bit=7;bit>=0;bit--) { if((value&(1<<bit))==0) gap=true; else if(gap) return null; else bits++; }
  // Prefixes under 2, such as default routes, are dropped, as are destinations HostRoute refuses.
  if(bits<2) return null; return HostRoute(new IPAddress(destination))!=null?CanonicalRoute(new IPAddress(destination)+"/"+bits):null;
 }
}
}
