using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace PrintBridge.Enterprise
{
    public class WatchedFolderEntry
    {
        public string SystemName { get; set; }
        public string FolderPath { get; set; }

        public WatchedFolderEntry() { }
        public WatchedFolderEntry(string system, string path)
        {
            SystemName = system;
            FolderPath = path;
        }
    }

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
            EncryptedPin = CryptoHelper.Encrypt("7788");
            LaunchWithWindows = true;
            WidgetMiniMode = true;
            WidgetX = -1;
            WidgetY = -1;
            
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
}
