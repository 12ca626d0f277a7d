/*
 * Sends raw jobs through RawPrinterHelper to a stub spooler which, as the assertions show, stores
 * each job as a file in a folder named after the printer under the directory in
 * PRINTBRIDGE_SPOOL_DIR. Each test gets a fresh GUID-named spool containing only the POS-TEST
 * printer folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using PrintBridge.Enterprise;
using Xunit;

namespace PrintBridge.Tests
{
    // Usa el sustituto stubs/winspool (libwinspool.Drv.so en LD_LIBRARY_PATH).
    [Collection("Serial")]
    public class RawPrinterHelperTests : IDisposable
    {
        readonly string spool = Path.Combine(Path.GetTempPath(), "pb_spool_" + Guid.NewGuid().ToString("N"));
        readonly string printerDir;

        public RawPrinterHelperTests()
        {
            printerDir = Path.Combine(spool, "POS-TEST");
            Directory.CreateDirectory(printerDir);
            // Process-wide, so each new instance points the stub at its own directory; the Serial
            // collection keeps parallel tests from swapping it.
            Environment.SetEnvironmentVariable("PRINTBRIDGE_SPOOL_DIR", spool);
        }

        public void Dispose()
        {
            Directory.Delete(spool, true);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Send_WritesOneRawJobWithInitTextAndOptionalCut(bool cut)
        {
            Assert.True(RawPrinterHelper.SendStringToPrinter("POS-TEST", "PIÑA 5,00\n", cut, "Ticket 123"));

            // The expected job is ESC @ followed by the text, with Ñ sent as the single byte 0xA5
            // of the DOS code pages; with cut on, four line feeds and GS V 66 0 (the feed-and-cut
            // form) follow.
            byte[] expected = new byte[] { 0x1B, 0x40, (byte)'P', (byte)'I', 0xA5 }
                .Concat(System.Text.Encoding.ASCII.GetBytes("A 5,00\n"))
                .Concat(cut ? new byte[] { 0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00 } : new byte[0])
                .ToArray();
            string job = Assert.Single(Directory.GetFiles(printerDir));
            Assert.Equal(expected, File.ReadAllBytes(job));
        }

        [Fact]
        public void Send_UnknownPrinter_ReturnsFalse()
        {
            // An unknown printer returns false and leaves no file anywhere in the spool.
            Assert.False(RawPrinterHelper.SendStringToPrinter("NO-EXISTE", "X", true, "Ticket 1"));
            Assert.Empty(Directory.GetFiles(spool, "*", SearchOption.AllDirectories));
        }
    }
}
