/*
 * Tests WorkTunnelRouting in three areas. First, reading a VPN endpoint from a phonebook file into
 * the tun inbound's route_exclude_address. Second, resolving endpoints, peers and routes into host
 * routes within a deadline. Third, the helpers that canonicalise, filter and merge routes. Each
 * expected list is LocalNetworks plus the extra routes, sorted by ordinal comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVia.Tests
{
    public class WorkTunnelRoutingTests
    {
        [Fact]
        public async Task PhonebookVpnEndpointIsExcludedFromTheTunnel()
        {
            // XDG_CONFIG_HOME is pointed at a temporary folder holding rasphone.pbk. The finally
            // block restores the variable and deletes the folder.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string folder = Path.Combine(home, "Microsoft", "Network", "Connections", "Pbk");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "rasphone.pbk"), "[Work VPN]\r\nMEDIA=rastapi\r\nType=2\r\nPhoneNumber= 198.51.100.7 \r\n\r\n[Dial-up]\r\nType=1\r\nPhoneNumber=198.51.100.99\r\n");
            try
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                var config = JObject.Parse(await WorkTunnelRouting.PrepareAsync(Configs.Basic()));
                Assert.Equal(WorkTunnelRouting.LocalNetworks.Concat(new[] { "198.51.100.7/32" }).OrderBy(x => x, StringComparer.Ordinal),
                    config["inbounds"][0]["route_exclude_address"].Values<string>());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public async Task ResolvesEndpointsIntoHostRoutesWithinTheDeadline()
        {
            var snapshot = new WorkTunnelRouting.Snapshot
            {
                Endpoints = new[] { "VPN.example.com", "198.51.100.7", "slow.example.com", "fe80::1%3" },
                ConnectedPeers = new[] { "203.0.113.9", "127.0.0.1" },
                Routes = new[] { "10.20.0.0/16" }
            };
            // Only vpn.example.com gets an answer, so VPN.example.com must be lower-cased before
            // lookup. Every other host stays pending, so slow.example.com must be dropped when the
            // 200 ms deadline passes.
            var routes = await WorkTunnelRouting.ResolveAsync(snapshot, host => host == "vpn.example.com"
                ? Task.FromResult(new[] { IPAddress.Parse("192.0.2.5"), IPAddress.Loopback, IPAddress.Parse("2001:db8::5") })
                : new TaskCompletionSource<IPAddress[]>().Task, 200);
            Assert.Equal(WorkTunnelRouting.LocalNetworks.Concat(new[] { "192.0.2.5/32", "198.51.100.7/32", "203.0.113.9/32", "10.20.0.0/16", "2001:db8::5/128" })
                .OrderBy(x => x, StringComparer.Ordinal), routes);
        }

        [Fact]
        public void RoutesAreCanonicalAndMerged()
        {
            Assert.Equal("10.0.0.0/8", WorkTunnelRouting.CanonicalRoute("10.1.2.3/8"));
            Assert.Equal("fe80::/10", WorkTunnelRouting.CanonicalRoute("fe80::1/10"));
            foreach (var bad in new[] { "10.0.0.0/1", "127.0.0.1/32", "10.0.0.0/33", "::ffff:10.0.0.1/128", "10.0.0.0", "host/24" })
                Assert.Throws<IOException>(() => WorkTunnelRouting.CanonicalRoute(bad));
            Assert.Equal("10.1.0.0/16", WorkTunnelRouting.RouteFromMask(new byte[] { 10, 1, 2, 3 }, new byte[] { 255, 255, 0, 0 }));
            Assert.Null(WorkTunnelRouting.RouteFromMask(new byte[] { 10, 1, 0, 0 }, new byte[] { 255, 0, 255, 0 }));
            Assert.Null(WorkTunnelRouting.RouteFromMask(new byte[] { 127, 0, 0, 1 }, new byte[] { 255, 255, 255, 255 }));
            // Endpoints are trimmed and lower-cased; a multicast address and a name containing a
            // space give null.
            Assert.Equal("vpn.example.com", WorkTunnelRouting.NormalizeEndpoint("  VPN.Example.COM "));
            Assert.Null(WorkTunnelRouting.NormalizeEndpoint("224.0.0.1"));
            Assert.Null(WorkTunnelRouting.NormalizeEndpoint("bad host"));

            var config = JObject.Parse(Configs.Basic());
            config["inbounds"][0]["route_exclude_address"] = new JArray("192.168.1.7/16");
            var applied = WorkTunnelRouting.Apply(config, new[] { "198.51.100.7/32", "192.168.0.0/16" });
            Assert.Equal(new[] { "192.168.0.0/16", "198.51.100.7/32" }, applied["inbounds"][0]["route_exclude_address"].Values<string>());
            Assert.Null(config["inbounds"][0]["route_exclude_address"].Values<string>().FirstOrDefault(x => x == "198.51.100.7/32"));
            // 600 distinct /32 routes (i/250 is 0 to 2, i%250+1 is 1 to 250) must be refused with
            // IOException.
            Assert.Throws<IOException>(() => WorkTunnelRouting.Apply(config, Enumerable.Range(0, 600).Select(i => "198.51." + (i / 250) + "." + (i % 250 + 1) + "/32")));
        }
    }
}
