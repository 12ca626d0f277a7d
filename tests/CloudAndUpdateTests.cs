/*
 * Runs a small HTTP server on a background thread that answers each request from an in-memory map
 * of URL path to bytes, so UpdateService can be tested against a controlled update feed and
 * installer. Each test first fills the map, through Feed for the manifest or directly for the
 * installer body, and then calls UpdateService, whose requests the server answers. Paths not in
 * the map get a 404 with an empty body. The Serial collection keeps these tests from running in
 * parallel with the other classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PrintBridge.Enterprise;
using Xunit;

namespace PrintBridge.Tests
{
    [Collection("Serial")]
    public class CloudAndUpdateTests : IDisposable
    {
        // Misma direccion que UpdateFeedUrl en tests/App.config.
        private const string Base = "http://127.0.0.1:18766/";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts and then closes its own
        /// listener on the same fixed port.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Written by the test thread and read by the server thread; keys are absolute URL paths
        /// such as "/update.json".
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public CloudAndUpdateTests()
        {
            listener.Prefixes.Add(Base);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The loop only ends when GetContext throws, which happens once Dispose closes the
        /// listener, and the catch lets the thread finish quietly.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    byte[] body;
                    // On a miss TryGetValue leaves body null, so the next line substitutes an
                    // empty array and the reply is a 404 with Content-Length 0.
                    ctx.Response.StatusCode = files.TryGetValue(ctx.Request.Url.AbsolutePath, out body) ? 200 : 404;
                    body = body ?? new byte[0];
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch { }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// The JSON is built by concatenation, so version and sha must not contain quotes; the Url
        /// always points back to this server's installer path.
        /// </summary>
        private void Feed(string version, string sha)
        {
            files["/update.json"] = Encoding.UTF8.GetBytes("{\"Version\":\"" + version + "\",\"Notes\":\"Mejoras\",\"Url\":\"" + Base +
                "PrintBridgeSetup.exe\",\"Sha256\":\"" + sha + "\"}");
        }

        [Fact]
        public void ShippedConfigNamesServerTokenAndFeed()
        {
            // Reads appSettings from the config file beside the assembly that defines
            // UpdateService; each key must be present and non-empty, and its name is the failure
            // message.
            var settings = System.Configuration.ConfigurationManager.OpenExeConfiguration(typeof(UpdateService).Assembly.Location).AppSettings.Settings;
            foreach (string key in new[] { "ServerUrl", "ApiToken", "UpdateFeedUrl" })
                Assert.False(string.IsNullOrEmpty(settings[key]?.Value), key);
        }

        [Fact]
        public void FindNewReleaseReturnsOnlyNewerVersion()
        {
            // The two feeds differ only in Version: 2.7.4 must return a manifest with Url and
            // Sha256 passed through unchanged, while 2.7.3 must return null.
            Feed("2.7.4", "ab12");
            UpdateManifest m = UpdateService.FindNewRelease();
            Assert.Equal("2.7.4", m.Version);
            Assert.Equal(Base + "PrintBridgeSetup.exe", m.Url);
            Assert.Equal("ab12", m.Sha256);

            Feed("2.7.3", "ab12");
            Assert.Null(UpdateService.FindNewRelease());
        }

        [Fact]
        public void FindNewReleaseRejectsBadManifest()
        {
            // A body that is not JSON must surface as InvalidDataException rather than as a null
            // result.
            files["/update.json"] = Encoding.UTF8.GetBytes("<html>no</html>");
            Assert.Throws<InvalidDataException>(() => UpdateService.FindNewRelease());
        }

        [Fact]
        public void DownloadVerifiedKeepsOnlyMatchingInstaller()
        {
            byte[] exe = Encoding.ASCII.GetBytes("MZ instalador de prueba");
            files["/PrintBridgeSetup.exe"] = exe;
            string sha;
            // Lowercase hex with the dashes removed, the same form the manifest carries in Sha256.
            using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
            UpdateManifest m = new UpdateManifest { Version = "9.9.9", Url = Base + "PrintBridgeSetup.exe", Sha256 = sha };

            // The returned path must hold exactly the served bytes; the test deletes it before
            // trying the mismatched digest.
            string path = UpdateService.DownloadVerified(m);
            Assert.Equal(exe, File.ReadAllBytes(path));
            File.Delete(path);

            // A 64-character digest that differs from the real one must throw, and no file may be
            // left at the earlier path.
            m.Sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => UpdateService.DownloadVerified(m));
            Assert.False(File.Exists(path));
        }
    }
}
