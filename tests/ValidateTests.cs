/*
 * Checks which configs Engine.Validate accepts or refuses, and what ProtocolCandidates and
 * RouteRecovery derive from an accepted one. Auto rewrites the selector layout into a layout whose
 * selector defaults to a urltest over two entries. Refused applies one edit to a valid config and
 * expects Validate to throw.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVia.Tests
{
    public class ValidateTests
    {
        // The urltest layout: "proxy" selects auto, primary or entry-1, with auto a urltest over primary and entry-1.
        static string Auto()
        {
            var config = JObject.Parse(Configs.Selector());
            var outbounds = (JArray)config["outbounds"];
            outbounds[1]["server"] = "203.0.113.20";
            outbounds[2]["server"] = "203.0.113.30";
            outbounds[2]["server_port"] = 9444;
            // Removing entry-2 moves direct to index 3. The urltest is then inserted at 3, so
            // direct ends at 4, the order asserted below.
            outbounds.RemoveAt(3);
            outbounds[0]["default"] = "auto";
            outbounds[0]["outbounds"] = new JArray("auto", "primary", "entry-1");
            outbounds.Insert(3, JObject.Parse("{\"type\":\"urltest\",\"tag\":\"auto\",\"url\":\"https://www.gstatic.com/generate_204\",\"interval\":\"30s\",\"tolerance\":150,\"idle_timeout\":\"5m\",\"interrupt_exist_connections\":false,\"outbounds\":[\"primary\",\"entry-1\"]}"));
            return config.ToString();
        }

        [Fact]
        public void AcceptedLayoutsGetTheEnginesLogAndRouteSettings()
        {
            // Validate's result must have log.disabled and route.auto_detect_interface set. The
            // basic layout has no selector, so it has no candidates.
            var basic = Engine.Validate(Configs.Basic());
            Assert.True((bool)basic["log"]["disabled"]);
            Assert.True((bool)basic["route"]["auto_detect_interface"]);
            Assert.Empty(Engine.ProtocolCandidates(basic));

            var selector = Engine.Validate(Configs.Selector());
            Assert.Equal(new[] { "primary", "entry-1", "entry-2" }, Engine.ProtocolCandidates(selector));

            // The urltest layout keeps its outbound order and has no candidates. RouteRecovery
            // takes auto, the selector's default, as the protocol.
            var auto = Engine.Validate(Auto());
            Assert.Equal(new[] { "proxy", "primary", "entry-1", "auto", "direct" }, auto["outbounds"].Select(o => (string)o["tag"]));
            Assert.Empty(Engine.ProtocolCandidates(auto));
            var recovery = new RouteRecovery();
            recovery.ConfigureDns(auto);
            Assert.Equal("auto", recovery.Protocol);
        }

        static void Refused(string text, Action<JObject> change)
        {
            // ThrowsAny accepts any exception type, so these cases do not show which check refused
            // them.
            var config = JObject.Parse(text);
            change(config);
            Assert.ThrowsAny<Exception>(() => Engine.Validate(config.ToString()));
        }

        [Fact]
        public void RefusesWhatTheEngineMustNotRun()
        {
            // Refused on the basic layout: a clash_api controller, a certificate path, reality
            // disabled, a second inbound, a final route other than proxy, a remote rule set, a
            // preset exclude list on the tun inbound, and a DNS section ending at direct-dns.
            Refused(Configs.Basic(), c => c["experimental"] = JObject.Parse("{\"clash_api\":{\"external_controller\":\"0.0.0.0:9090\"}}"));
            Refused(Configs.Basic(), c => c["outbounds"][0]["tls"]["certificate_path"] = "/etc/key.pem");
            Refused(Configs.Basic(), c => c["outbounds"][0]["tls"]["reality"]["enabled"] = false);
            Refused(Configs.Basic(), c => ((JArray)c["inbounds"]).Add(c["inbounds"][0].DeepClone()));
            Refused(Configs.Basic(), c => c["route"]["final"] = "block");
            Refused(Configs.Basic(), c => c["route"]["rule_set"] = JArray.Parse("[{\"type\":\"remote\",\"tag\":\"ads\"}]"));
            Refused(Configs.Basic(), c => c["inbounds"][0]["route_exclude_address"] = new JArray("127.0.0.1/32"));
            Refused(Configs.Basic(), c => c["dns"] = JObject.Parse("{\"final\":\"direct-dns\"}"));
            // Refused on the selector layout: an unknown default, entry-2 moved to another
            // address, and proxy-dns pointed at another server. On the urltest layout, a tolerance
            // of 50 instead of 150 is refused.
            Refused(Configs.Selector(), c => c["outbounds"][0]["default"] = "other");
            Refused(Configs.Selector(), c => c["outbounds"][3]["server"] = "198.51.100.1");
            Refused(Configs.Selector(), c => c["dns"]["servers"][1]["server"] = "192.0.2.53");
            Refused(Auto(), c => c["outbounds"][3]["tolerance"] = 50);
        }
    }
}
