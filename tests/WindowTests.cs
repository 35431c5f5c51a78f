/*
 * Runs external programs from the test output folder. node loads ui/app.js to turn a vless key
 * into config text, which Engine.Validate must accept. xvfb-run starts DordeVia.exe under mono
 * with --smoke-ui, and the test checks the files that run leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DordeVia.Tests
{
    public class WindowTests
    {
        static string Run(string file, string arguments, int milliseconds)
        {
            // Output is read to the end before waiting, so a full pipe cannot stall the child. The
            // time limit then covers only the wait after output closes.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(milliseconds));
                return output;
            }
        }

        [Fact]
        public void PagesVlessKeyBecomesAConfigTheEngineAccepts()
        {
            // Backslashes become slashes so the path survives inside the JavaScript string
            // literal.
            string page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "app.js").Replace("\\", "/");
            string key = "vless://2b1c0c55-8f4e-4a8e-9a52-6b1f7c3c2d10@vpn.example.com:8443?security=reality&pbk=AbCdEfGhIjKlMnOpQrStUvWxYz0123456789_-abcde&sid=abcd&sni=example.com&fp=firefox&flow=xtls-rprx-vision#work";
            // The asserts check that the key's host, fp and sid reach the first outbound.
            var config = Engine.Validate(Run("node", "-e \"process.stdout.write(require('" + page + "').configText('" + key + "'))\"", 30000));
            Assert.Equal("vpn.example.com", (string)config["outbounds"][0]["server"]);
            Assert.Equal("firefox", (string)config["outbounds"][0]["tls"]["utls"]["fingerprint"]);
            Assert.Equal("abcd", (string)config["outbounds"][0]["tls"]["reality"]["short_id"]);
        }

        [Fact]
        public void WindowShowsThePageAndItsBridgeAnswers()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory, ok = Path.Combine(root, "smoke-ok.txt"), error = Path.Combine(root, "smoke-error.txt");
            // Result files from earlier runs are deleted first so only this run's files count. The
            // error file's text becomes the failure message.
            File.Delete(ok);
            File.Delete(error);
            Run("xvfb-run", "-a mono DordeVia.exe --smoke-ui", 120000);
            Assert.False(File.Exists(error), File.Exists(error) ? File.ReadAllText(error) : null);
            Assert.True(File.Exists(ok));
            Assert.True(new FileInfo(Path.Combine(root, "native-ui.png")).Length > 0);
        }
    }
}
