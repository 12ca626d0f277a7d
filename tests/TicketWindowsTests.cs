/*
 * Tests the history search and the saved-ticket verdict against a temporary history root placed in
 * ConfigManager.Current. The settings object in place before the test is captured when the fields
 * are initialized, and Dispose restores it before deleting the folder. Archived tickets use the
 * layout date folder (yyyy-MM-dd), then system folder, then file named time_serial.txt.
 */
using System;
using System.IO;
using PrintBridge.Enterprise;
using Xunit;

namespace PrintBridge.Tests
{
    [Collection("Serial")]
    public class TicketWindowsTests : IDisposable
    {
        const string Ticket = "LOTERIA GATO\nTICKET: 123456\nLEON 12        10,00\nTOTAL: 10,00\nGRACIAS POR SU COMPRA\n";
        readonly string dir = Path.Combine(Path.GetTempPath(), "pb_tw_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the settings that were
        /// in place before the constructor replaced them.
        /// </summary>
        readonly AppSettings saved = ConfigManager.Current;

        public TicketWindowsTests()
        {
            Directory.CreateDirectory(dir);
            ConfigManager.Current = new AppSettings { HistoryRootPath = dir };
        }

        public void Dispose()
        {
            ConfigManager.Current = saved;
            Directory.Delete(dir, true);
        }

        string Write(string sub, string name, string text)
        {
            string folder = Path.Combine(dir, sub);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void Search_FindsTicketArchivedOnAnotherDate()
        {
            DateTime past = DateTime.Today.AddDays(-9);
            // Filed nine days back: a null date searches every date folder, lowercase "leon 12"
            // must still match the ticket text on that date, and a search limited to today finds
            // nothing.
            Write(Path.Combine(past.ToString("yyyy-MM-dd"), "GATO"), "08-15-00_123456.txt", Ticket);

            var all = TicketSearchForm.Search("123456", null);
            Assert.Single(all);
            Assert.Equal("123456", all[0].Serial);
            Assert.Equal("GATO", all[0].Sistema);
            Assert.Single(TicketSearchForm.Search("leon 12", past));
            Assert.Empty(TicketSearchForm.Search("123456", DateTime.Today));
        }

        [Fact]
        public void Search_RefusesEmptyQuery()
        {
            // A query of only whitespace gives null, not an empty list.
            Assert.Null(TicketSearchForm.Search("  ", null));
        }

        [Fact]
        public void Verdict_ValidTicketCountsAndCopyDoesNot()
        {
            TicketInfo t;
            // A plain ticket counts with a total of 10.0; the same text under a COPIA header gets
            // a verdict that begins with the copy message.
            Assert.Equal("Válido (se contabiliza)", SavedTicketsReviewForm.Verdict(Write("pos", "a.txt", Ticket), "GATO", out t));
            Assert.Equal(10.0, t.MontoTotal);

            string copy = SavedTicketsReviewForm.Verdict(Write("pos", "b.txt", "COPIA (NO VALIDO)\n" + Ticket), "GATO", out t);
            Assert.StartsWith("La impresión está identificada como COPIA", copy);
        }
    }
}
