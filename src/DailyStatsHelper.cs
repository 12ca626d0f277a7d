/*
 * Reads the archived tickets of one day from the history folders and condenses today's into totals
 * per currency. ReadHistoryDay walks one subfolder per system and parses each .txt and .anulado
 * file through TicketParser. GetTodaySummary filters that list, drops originals that have a voided
 * copy, sorts newest first and sums the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrintBridge.Enterprise
{
    public class DailySummary
    {
        public double TotalBs { get; set; }
        public double TotalUsd { get; set; }
        public List<TicketInfo> LastTickets { get; set; }

        public DailySummary()
        {
            LastTickets = new List<TicketInfo>();
        }
    }

    public static class DailyStatsHelper
    {
        // Tickets archivados en un día del histórico (HistoryRoot\yyyy-MM-dd\SISTEMA\): .txt y anulados .anulado.
        public static List<TicketInfo> ReadHistoryDay(string dayDir)
        {
            List<TicketInfo> tickets = new List<TicketInfo>();
            if (!Directory.Exists(dayDir)) return tickets;
            foreach (string dir in Directory.GetDirectories(dayDir))
            {
                string systemName = Path.GetFileName(dir);
                // The Reportes subfolder is skipped because it does not hold a system's tickets.
                if (systemName.Equals("Reportes", StringComparison.OrdinalIgnoreCase)) continue;
                List<string> files = new List<string>(Directory.GetFiles(dir, "*.txt"));
                files.AddRange(Directory.GetFiles(dir, "*.anulado"));
                foreach (string file in files)
                {
                    // A parse exception drops only that file, so one bad file does not abort the
                    // whole day.
                    try { tickets.Add(TicketParser.ParseFile(file, systemName)); }
                    catch { } // imágenes anuladas (.jpg.anulado) y archivos ilegibles no son tickets
                }
            }
            return tickets;
        }

        public static DailySummary GetTodaySummary()
        {
            DailySummary summary = new DailySummary();
            List<TicketInfo> tickets = new List<TicketInfo>();
            HashSet<string> voided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TicketInfo t in ReadHistoryDay(Path.Combine(ConfigManager.Current.HistoryRootPath, DateTime.Now.ToString("yyyy-MM-dd"))))
            {
                // Reports and tickets for which TicketCaptureGuard gives a reason are left out of
                // both the list and the totals.
                if (t.EsReporte || TicketCaptureGuard.InvalidReason(t) != null) continue;
                tickets.Add(t);
                // The key is system plus serial, compared case-insensitively. The voided copy
                // itself stays in the list so it can be counted apart.
                if (t.Anulado) voided.Add(t.Sistema + "|" + t.Serial);
            }

            // Una copia anulada del mismo ticket (anulación desde el POS) saca al original del cuadre.
            tickets.RemoveAll(t => !t.Anulado && voided.Contains(t.Sistema + "|" + t.Serial));
            // Ordinal comparison of the concatenated date and time text, with b and a swapped,
            // puts the later strings first.
            tickets.Sort((a, b) => string.CompareOrdinal(b.Fecha + " " + b.Hora, a.Fecha + " " + a.Hora));
            foreach (TicketInfo t in tickets)
            {
                // Voided tickets stay in LastTickets but add nothing to the totals, and non-USD
                // amounts go to Bs.
                if (t.Anulado) continue;
                if (t.Moneda == "USD") summary.TotalUsd += t.MontoTotal;
                else summary.TotalBs += t.MontoTotal;
            }
            summary.LastTickets = tickets;
            return summary;
        }
    }
}
