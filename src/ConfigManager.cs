/*
 * Defines the application settings and stores them as XML under CommonApplicationData, with a
 * separate file in pilot mode. AppSettings holds every option, and its constructor supplies the
 * defaults. ConfigManager exposes one shared, lazily loaded instance, reads it with XmlSerializer,
 * and writes it through a temporary file that then replaces the real one. Each save also adds or
 * removes this program's entry in the current user's Windows Run key, according to
 * LaunchWithWindows, except in pilot mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PrintBridge.Enterprise
{
    public class WatchedFolderEntry
    {
        public string SystemName { get; set; }
        public string FolderPath { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild entries.
        /// </summary>
        public WatchedFolderEntry() { }
        public WatchedFolderEntry(string system, string path)
        {
            SystemName = system;
            FolderPath = path;
        }
    }

    /// <summary>
    /// XmlSerializer runs the constructor before reading the file, so any element missing from the
    /// file keeps its default here.
    /// </summary>
    public class AppSettings
    {
        public string TerminalName { get; set; }
        public string PhysicalPrinter { get; set; }
        public bool AutoPrintEnabled { get; set; }
        public bool CutPaperEnabled { get; set; }
        public string HistoryRootPath { get; set; }
        public string EncryptedPin { get; set; }
        public bool LaunchWithWindows { get; set; }
        public string PrintMode { get; set; }
        public List<WatchedFolderEntry> WatchedFolders { get; set; }
        public bool WidgetMiniMode { get; set; }
        public int WidgetX { get; set; }
        public int WidgetY { get; set; }

        public AppSettings()
        {
            TerminalName = Environment.MachineName;
            PhysicalPrinter = string.Empty;
            AutoPrintEnabled = false;
            CutPaperEnabled = true;
            PrintMode = "Ask";
            HistoryRootPath = @"C:\Historial_Tickets";
            // Stored in encrypted form, the same form the settings dialog writes for a new PIN.
            EncryptedPin = CryptoHelper.Encrypt("7788");
            LaunchWithWindows = true;
            WidgetMiniMode = true;
            WidgetX = -1;
            WidgetY = -1;
            
            // These defaults also matter when loading: Load trims them off after the serializer
            // appends the saved entries to this list.
            WatchedFolders = new List<WatchedFolderEntry>
            {
                new WatchedFolderEntry("GATO",      @"C:\TicketsVirtuales\GATO"),
                new WatchedFolderEntry("MAXPLAY",    @"C:\TicketsVirtuales\MAXPLAY"),
                new WatchedFolderEntry("LOTIPOS",    @"C:\TicketsVirtuales\LOTIPOS"),
                new WatchedFolderEntry("MATRIX",     @"C:\TicketsVirtuales\MATRIX"),
                new WatchedFolderEntry("PARLEY",     @"C:\TicketsVirtuales\PARLEY"),
                new WatchedFolderEntry("PARLEY-PRO", @"C:\TicketsVirtuales\PARLEY-PRO")
            };
        }
    }

    public static class ConfigManager
    {
        private static readonly object SaveLock = new object();
        private static AppSettings _current;

        // Se carga una sola vez; asignar null obliga a releerlo de disco.
        public static AppSettings Current
        {
            // Load never returns null, so after the first read every later access returns the
            // cached instance.
            get { if (_current == null) _current = Load(); return _current; }
            set { _current = value; }
        }

        private static string SettingsFile
        {
            get
            {
                // Pilot mode reads and writes its own file, separate from the normal settings.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintBridgeEnterprise",
                    Program.IsPilot ? "settings_piloto.dat" : "settings.dat");
            }
        }

        private static AppSettings Load()
        {
            try
            {
                // A missing file yields defaults without creating the file.
                if (!File.Exists(SettingsFile)) return new AppSettings();
                XDocument doc = XDocument.Load(SettingsFile);
                AppSettings settings;
                using (var reader = doc.CreateReader())
                    settings = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(reader);
                // XmlSerializer agrega las carpetas guardadas a las predeterminadas del constructor: conservar solo las guardadas.
                XElement saved = doc.Root.Element("WatchedFolders");
                // For example, the 6 defaults plus 2 saved entries make 8; RemoveRange(0, 8 - 2)
                // removes the first 6 and keeps the 2 saved ones.
                if (saved != null && settings.WatchedFolders != null)
                    settings.WatchedFolders.RemoveRange(0, settings.WatchedFolders.Count - saved.Elements().Count());
                return settings;
            }
            catch
            {
                // Se conserva el archivo ilegible: el próximo guardado lo reemplaza por los valores por defecto.
                try { File.Copy(SettingsFile, SettingsFile + ".ilegible", true); } catch { }
                return new AppSettings();
            }
        }

        /// <summary>
        /// Discards the error text from TrySave.
        /// </summary>
        public static void Save(AppSettings settings = null)
        {
            string error;
            TrySave(settings, out error);
        }

        public static bool TrySave(AppSettings settings, out string error)
        {
            error = null;
            // Passing null saves the shared instance, loading it first if needed.
            settings = settings ?? Current;
            try
            {
                lock (SaveLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                    string temp = SettingsFile + ".tmp";
                    // The XML is fully written to the .tmp file first, so a failure during
                    // serialization leaves the existing settings file untouched; FileMode.Create
                    // truncates any leftover .tmp file.
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        new XmlSerializer(typeof(AppSettings)).Serialize(stream, settings);
                    // The old file is deleted first because File.Move fails when the destination
                    // already exists.
                    if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
                    File.Move(temp, SettingsFile);
                }
                // Runs after the file is written and outside the lock; ApplyLaunchWithWindows
                // swallows its own errors, so the return value reflects only the file write.
                if (!Program.IsPilot) ApplyLaunchWithWindows(settings.LaunchWithWindows);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static void ApplyLaunchWithWindows(bool enabled)
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The path is quoted so a path with spaces stays one command; DeleteValue with
                    // false does not throw when the value is missing.
                    if (enabled) run.SetValue("PrintBridgeEnterprise", "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"");
                    else run.DeleteValue("PrintBridgeEnterprise", false);
                }
            }
            catch { }
        }
    }
}
