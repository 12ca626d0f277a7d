/*
 * Checks settings persistence, PIN verification, encryption round trips and the Windows Run entry,
 * working through ConfigManager, CryptoHelper and the registry. Tests that save settings run
 * inside WithSavedSettings, which snapshots the settings file under the common application data
 * folder and afterwards restores or deletes it, then clears ConfigManager.Current. The tests set
 * Current to null before reading it so that the next read comes from what was saved rather than
 * from the cached object. The Serial collection keeps these tests apart from other classes that
 * touch the same global settings.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PrintBridge.Enterprise;
using Xunit;

namespace PrintBridge.Tests
{
    [Collection("Serial")]
    public class CoreTests
    {
        /// <summary>
        /// WithSavedSettings protects only this one file.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintBridgeEnterprise", "settings.dat");

        static void WithSavedSettings(Action body)
        {
            // A null backup means no file existed, so the finally block deletes whatever the test
            // created.
            byte[] backup = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;
            try { body(); }
            finally
            {
                if (backup != null) File.WriteAllBytes(SettingsFile, backup); else File.Delete(SettingsFile);
                // Clearing the cache keeps the settings object built by one test from leaking into
                // the next.
                ConfigManager.Current = null;
            }
        }

        [Fact]
        public void Settings_SurviveRestart_RemovedFolderStaysRemovedAndNothingDoubles()
        {
            WithSavedSettings(() =>
            {
                AppSettings settings = new AppSettings { TerminalName = "CAJA-7", EncryptedPin = CryptoHelper.Encrypt("2468") };
                // After MATRIX is removed and SELVA added, the reload must return exactly the list
                // asserted below, with MATRIX absent and each name present once.
                settings.WatchedFolders.RemoveAll(f => f.SystemName == "MATRIX");
                settings.WatchedFolders.Add(new WatchedFolderEntry("SELVA", "/tmp/selva"));
                ConfigManager.Current = settings;
                ConfigManager.Save();

                ConfigManager.Current = null;
                AppSettings loaded = ConfigManager.Current;
                Assert.Equal("CAJA-7", loaded.TerminalName);
                Assert.Equal(new[] { "GATO", "MAXPLAY", "LOTIPOS", "PARLEY", "PARLEY-PRO", "SELVA" }, loaded.WatchedFolders.Select(f => f.SystemName));
                Assert.True(CryptoHelper.VerifyMasterPin("2468", loaded.EncryptedPin));

                loaded.WatchedFolders.Clear();
                // An emptied folder list must come back empty after a reload.
                ConfigManager.Save(null);
                ConfigManager.Current = null;
                Assert.Empty(ConfigManager.Current.WatchedFolders);
            });
        }

        [Fact]
        public void Pin_DefaultIsAcceptedAndWrongPinRefused()
        {
            // A fresh AppSettings carries a default PIN that must verify as "7788"; a one-digit
            // change or an empty string must fail.
            string stored = new AppSettings().EncryptedPin;
            Assert.True(CryptoHelper.VerifyMasterPin("7788", stored));
            Assert.False(CryptoHelper.VerifyMasterPin("7789", stored));
            Assert.False(CryptoHelper.VerifyMasterPin("", stored));
        }

        [Fact]
        public void Decrypt_OfForeignOrTamperedTextIsEmpty()
        {
            string own = CryptoHelper.Encrypt("C:\\Historial\\t.txt|GATO");
            Assert.Equal("C:\\Historial\\t.txt|GATO", CryptoHelper.Decrypt(own));
            Assert.Equal("", CryptoHelper.Decrypt("texto plano"));
            // Base64 that Encrypt did not produce must decrypt to an empty string, as must plain
            // text that is not base64 at all.
            Assert.Equal("", CryptoHelper.Decrypt(Convert.ToBase64String(new byte[80])));
            char[] tampered = own.ToCharArray();
            // Swapping A and B ensures the character really changes; the tampered text must give
            // an empty result.
            tampered[30] = tampered[30] == 'A' ? 'B' : 'A';
            Assert.Equal("", CryptoHelper.Decrypt(new string(tampered)));
        }

        [Fact]
        public void RunEntry_FollowsLaunchWithWindows()
        {
            WithSavedSettings(() =>
            {
                ConfigManager.Current = new AppSettings { LaunchWithWindows = true };
                ConfigManager.Save();
                // Each Save syncs the Run value: the quoted assembly path when LaunchWithWindows
                // is true, and no value when it is false.
                Assert.Equal("\"" + typeof(ConfigManager).Assembly.Location + "\"", RunValue());
                ConfigManager.Current.LaunchWithWindows = false;
                ConfigManager.Save();
                Assert.Null(RunValue());
            });
        }

        /// <summary>
        /// Returns null when either the Run key or the value is missing.
        /// </summary>
        static object RunValue()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return run == null ? null : run.GetValue("PrintBridgeEnterprise");
        }
    }
}
