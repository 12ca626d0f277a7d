/*
 * Checks a configured JSON feed for a newer release, downloads the installer, verifies its SHA-256
 * and launches it. FindNewRelease returns the manifest only when its version is higher than this
 * assembly's. DownloadVerified stores the file in the temp folder and deletes it if the hash does
 * not match. StartInstaller starts the path that DownloadVerified returned, so the calls go in
 * that order.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PrintBridge.Enterprise
{
    public class UpdateManifest
    {
        public string Version { get; set; }
        public string Notes { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
    }

    public static class UpdateService
    {
        public static UpdateManifest FindNewRelease()
        {
            string feed = ConfigurationManager.AppSettings["UpdateFeedUrl"];
            if (string.IsNullOrEmpty(feed)) throw new InvalidOperationException("Falta UpdateFeedUrl en la configuracion.");
            string json;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                json = wc.DownloadString(feed);
            }
            UpdateManifest m;
            Version remote;
            try { m = new JavaScriptSerializer().Deserialize<UpdateManifest>(json); }
            catch (Exception) { m = null; }
            // A manifest that fails to parse, has an unparsable version, or lacks Url or Sha256
            // throws. Network errors from DownloadString also propagate to the caller.
            if (m == null || !System.Version.TryParse(m.Version, out remote) || string.IsNullOrEmpty(m.Url) || string.IsNullOrEmpty(m.Sha256))
                throw new InvalidDataException("El manifiesto de actualizacion no es valido.");
            // System.Version compares component by component, so 1.10.0 is newer than 1.9.0. An
            // equal or older version returns null.
            return remote > typeof(UpdateService).Assembly.GetName().Version ? m : null;
        }

        public static string DownloadVerified(UpdateManifest m)
        {
            // The file name embeds the manifest version, so each release downloads to its own temp
            // path.
            string path = Path.Combine(Path.GetTempPath(), "PrintBridgeSetup_" + m.Version + ".exe");
            using (WebClient wc = new WebClient()) wc.DownloadFile(m.Url, path);
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            // The hash is hex without dashes and is compared case-insensitively with the trimmed
            // manifest value.
            if (!hash.Equals((m.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("El SHA-256 del instalador descargado no coincide con el manifiesto.");
            }
            return path;
        }

        public static void StartInstaller(UpdateManifest m, string stagedPath)
        {
            Process.Start(stagedPath);
        }
    }
}
