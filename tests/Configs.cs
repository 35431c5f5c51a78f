/*
 * Builds the JSON texts of the configs that the tests pass to Engine.Validate, RouteRecovery and
 * WorkTunnelRouting. Basic gives one vless outbound tagged proxy. Selector gives a proxy selector
 * over three vless entries, plus a DNS section. Both layouts share one tun inbound and one TLS
 * block, end with a direct outbound, and set route.final to proxy.
 */
using Newtonsoft.Json.Linq;

namespace DordeVia.Tests
{
    static class Configs
    {
        const string Reality = "\"tls\":{\"enabled\":true,\"server_name\":\"example.com\",\"utls\":{\"enabled\":true,\"fingerprint\":\"chrome\"},\"reality\":{\"enabled\":true,\"public_key\":\"AbCdEfGhIjKlMnOpQrStUvWxYz0123456789_-abcde\",\"short_id\":\"abcd\"}}";
        const string Tun = "\"inbounds\":[{\"type\":\"tun\",\"tag\":\"tun-in\",\"interface_name\":\"dordevia\",\"address\":[\"172.19.0.1/30\"]}]";

        /// <summary>
        /// port is written unquoted into server_port, so it stays a JSON number. EngineTests passes
        /// its local listener's port here.
        /// </summary>
        internal static string Basic(int port = 8443)
        {
            return "{" + Tun + ",\"outbounds\":[{\"type\":\"vless\",\"tag\":\"proxy\",\"server\":\"203.0.113.10\",\"server_port\":" + port +
                ",\"uuid\":\"2b1c0c55-8f4e-4a8e-9a52-6b1f7c3c2d10\",\"flow\":\"xtls-rprx-vision\"," + Reality + "},{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"proxy\"}}";
        }

        /// <summary>
        /// One vless outbound with the shared uuid, flow and TLS block; only tag, server and port
        /// vary between entries.
        /// </summary>
        static string Entry(string tag, string server, int port)
        {
            return "{\"type\":\"vless\",\"tag\":\"" + tag + "\",\"server\":\"" + server + "\",\"server_port\":" + port +
                ",\"uuid\":\"2b1c0c55-8f4e-4a8e-9a52-6b1f7c3c2d10\",\"flow\":\"xtls-rprx-vision\"," + Reality + "}";
        }

        // The ingress layout: a "proxy" selector over primary and two entries, with recovery DNS.
        internal static string Selector()
        {
            // The selector defaults to primary, with interrupt_exist_connections false. DNS rules
            // send local suffixes and dotless names (the regex ^[^.]+$) to direct-dns. Everything
            // else goes to proxy-dns, followed by two more https servers, all routed through the
            // proxy outbound.
            return "{" + Tun + ",\"outbounds\":[{\"type\":\"selector\",\"tag\":\"proxy\",\"outbounds\":[\"primary\",\"entry-1\",\"entry-2\"],\"default\":\"primary\",\"interrupt_exist_connections\":false}," +
                Entry("primary", "203.0.113.10", 8443) + "," + Entry("entry-1", "203.0.113.20", 9443) + "," + Entry("entry-2", "203.0.113.30", 9443) + ",{\"type\":\"direct\",\"tag\":\"direct\"}]," +
                "\"dns\":{\"servers\":[{\"type\":\"local\",\"tag\":\"direct-dns\"},{\"type\":\"https\",\"tag\":\"proxy-dns\",\"server\":\"1.1.1.1\",\"detour\":\"proxy\"},{\"type\":\"https\",\"tag\":\"dns-quad9\",\"server\":\"9.9.9.9\",\"detour\":\"proxy\"},{\"type\":\"https\",\"tag\":\"dns-google\",\"server\":\"8.8.8.8\",\"detour\":\"proxy\"}]," +
                "\"rules\":[{\"domain_suffix\":[\"local\",\"lan\",\"internal\",\"home.arpa\",\"in-addr.arpa\",\"ip6.arpa\"],\"domain_regex\":[\"^[^.]+$\"],\"server\":\"direct-dns\"}]," +
                "\"final\":\"proxy-dns\",\"strategy\":\"ipv4_only\",\"reverse_mapping\":true,\"independent_cache\":true},\"route\":{\"final\":\"proxy\"}}";
        }

        internal static JObject Json(string text) { return JObject.Parse(text); }
    }
}
