/*
 * Tests ClientUpdates without a network: a fake HttpMessageHandler stands between the client and
 * the server. One test checks the request body that CheckAsync builds and which replies it turns
 * into IOException. The other feeds ParseResponse hand-built bodies and checks which ones it
 * accepts. The fake handler records the last request body and answers with whatever Body and Type
 * hold at that moment, so one ClientUpdates instance can be driven through several replies in
 * turn.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVia.Tests
{
    public class ClientUpdatesTests
    {
        /// <summary>
        /// Every request gets status 200 with the current Body and Type. The request URI must equal
        /// ClientUpdates.StatusEndpoint. Request keeps only the most recent body sent.
        /// </summary>
        sealed class Server : HttpMessageHandler
        {
            internal string Body, Request;
            internal string Type = "application/json";
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                Assert.Equal(ClientUpdates.StatusEndpoint, request.RequestUri.ToString());
                Request = await request.Content.ReadAsStringAsync();
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Body, Encoding.UTF8, Type) };
            }
        }

        /// <summary>
        /// Fixed 64-character values, the length of a SHA-256 written in hex, sent as profile_key
        /// and profile_config.
        /// </summary>
        static readonly string Key = new string('a', 64), Config = new string('b', 64);

        [Fact]
        public async Task CheckSendsTheProfileHashesAndReturnsTheServersAnswer()
        {
            var server = new Server { Body = "{\"schema\":1,\"latest_version\":\"0.2.0\",\"minimum_version\":\"0.1.0\",\"profile_status\":\"update_required\",\"profile_reason\":\"key_rotated\"}" };
            // The version given here must come back as "version" in the request body checked
            // below.
            using (var updates = new ClientUpdates("0.1.20", server, 5000))
            {
                var answer = await updates.CheckAsync(new JObject { ["profile_key"] = Key, ["profile_config"] = Config }, CancellationToken.None);
                // The request must hold exactly these five fields: the fixed schema and platform,
                // the constructor's version, and the two profile fields copied from the argument.
                // The parsed trees are compared, not the text, so spacing does not matter.
                Assert.Equal(JObject.Parse("{\"schema\":1,\"platform\":\"windows\",\"version\":\"0.1.20\",\"profile_key\":\"" + Key + "\",\"profile_config\":\"" + Config + "\"}"), JObject.Parse(server.Request), JToken.EqualityComparer);
                Assert.Equal("0.2.0", (string)answer["latest_version"]);
                Assert.Equal("key_rotated", (string)answer["profile_reason"]);

                // With the same valid reply, a request carrying profile_key but no profile_config
                // must end in IOException, and its message must be exactly
                // ClientUpdates.Unavailable.
                var error = await Assert.ThrowsAsync<IOException>(() => updates.CheckAsync(new JObject { ["profile_key"] = Key }, CancellationToken.None));
                Assert.Equal(ClientUpdates.Unavailable, error.Message);
                // The reply is now labelled text/html, and an empty profile is sent; this call
                // must also end in IOException.
                server.Type = "text/html";
                await Assert.ThrowsAsync<IOException>(() => updates.CheckAsync(new JObject(), CancellationToken.None));
            }
        }

        [Fact]
        public void ParseResponseAcceptsOnlyTheSchemasRules()
        {
            // Builds a schema-1 body from four fields, so each case below is a small edit of a
            // well-formed body.
            Func<string, string, string, string, string> body = (latest, minimum, status, reason) =>
                "{\"schema\":1,\"latest_version\":\"" + latest + "\",\"minimum_version\":\"" + minimum + "\",\"profile_status\":\"" + status + "\",\"profile_reason\":\"" + reason + "\"}";
            // The flag decides which statuses pass. With false, "none" is accepted. With true,
            // "current" and "access_disabled" are accepted, including equal latest and minimum
            // versions.
            Assert.Equal("none", (string)ClientUpdates.ParseResponse(body("0.1.20", "0.1.0", "none", "none"), false)["profile_status"]);
            Assert.Equal("current", (string)ClientUpdates.ParseResponse(body("1.0.0", "1.0.0", "current", "none"), true)["profile_status"]);
            Assert.Equal("access_disabled", (string)ClientUpdates.ParseResponse(body("1.0.0", "0.9.9", "access_disabled", "access_disabled"), true)["profile_reason"]);
            // Each body must be refused: schema 2; minimum_version above latest_version; a version
            // part with a leading zero; status current with a reason other than none; an unknown
            // extra field; latest_version given twice; schema written as 1.0 rather than 1.
            foreach (var bad in new[]
            {
                body("0.1.20", "0.1.0", "none", "none").Replace("\"schema\":1", "\"schema\":2"),
                body("0.1.0", "0.2.0", "current", "none"),
                body("01.1.0", "0.1.0", "current", "none"),
                body("0.1.0", "0.1.0", "current", "key_rotated"),
                body("0.1.0", "0.1.0", "unknown", "unrecognized").Replace("}", ",\"extra\":\"x\"}"),
                body("0.1.0", "0.1.0", "unknown", "unrecognized").Replace("\"latest_version\":\"0.1.0\"", "\"latest_version\":\"0.1.0\",\"latest_version\":\"0.1.0\""),
                body("0.1.0", "0.1.0", "update_required", "configuration_changed").Replace("1,", "1.0,"),
            })
                Assert.Throws<IOException>(() => ClientUpdates.ParseResponse(bad, true));
            // "current" with false and "none" with true are both refused, so the flag and the
            // status must agree.
            Assert.Throws<IOException>(() => ClientUpdates.ParseResponse(body("0.1.0", "0.1.0", "current", "none"), false));
            Assert.Throws<IOException>(() => ClientUpdates.ParseResponse(body("0.1.0", "0.1.0", "none", "none"), true));
        }
    }
}
