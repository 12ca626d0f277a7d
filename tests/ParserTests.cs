/*
 * Checks TicketParser's text heuristics for amounts, serials, reports, currency and plays, and
 * TicketCaptureGuard's decoding and refusal of raw printer output, using small inline ticket
 * texts. No test shares state, so the class stays outside the Serial collection. Only the
 * stability test touches the disk, using a temp file that it deletes at the end.
 */
using System;
using System.IO;
using System.Text;
using PrintBridge.Enterprise;
using Xunit;

namespace PrintBridge.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// On its own the Matrix tripleta body is classed as a report; followed by the SN/TN and
        /// "VALIDO POR" footer it must be treated as a ticket.
        /// </summary>
        const string MatrixTripleta = "LOTERIAS MATRIX\nTRIPLETA ZODIACAL\nDESDE 10/12/26 SORTEO 1:00\nHASTA 12/12/26 SORTEO 7:00\nMONTO JUGANDO: 5,00\n";
        const string MatrixFooter = "SN: 1234567890 TN: 55\nVALIDO POR 3 SORTEOS DESCRITOS ARRIBA\n";

        [Fact]
        public void Amounts_ReadBothDecimalStyles()
        {
            // "1.250,50" and "1,250.50" both give 1250.50; a comma followed by one digit ("2,5")
            // is a decimal point, but a dot followed by three digits ("1.000") is a thousands
            // separator; text with no digits gives 0.
            Assert.Equal(1250.50, TicketParser.ParseAmount("Bs 1.250,50"));
            Assert.Equal(1250.50, TicketParser.ParseAmount("$1,250.50"));
            Assert.Equal(2.5, TicketParser.ParseAmount("2,5"));
            Assert.Equal(1000, TicketParser.ParseAmount("1.000"));
            Assert.Equal(0, TicketParser.ParseAmount("gratis"));
        }

        [Fact]
        public void Serial_FollowsOrderOfPreference()
        {
            Assert.Equal("4455", TicketParser.ExtractSerial("SN: 998877\nTICKET: 4455", "ticket.txt"));
            Assert.Equal("998877", TicketParser.ExtractSerial("TICKET COPIA\nSN: 998877", "ticket.txt"));
            Assert.Equal("TN_42", TicketParser.ExtractSerial("TN: 42", "ticket.txt"));
            Assert.Equal("I123456789", TicketParser.ExtractSerial("VENTA I123456789", "ticket.txt"));
            Assert.Equal("TKT_1705_2233", TicketParser.ExtractSerial("17/05/26 22:33", "ticket.txt"));
            Assert.StartsWith("AUTO_", TicketParser.ExtractSerial("", "venta_77.txt"));
        }

        [Fact]
        public void Reports_AreDetectedExceptVerifiedMatrixTripleta()
        {
            Assert.True(TicketParser.IsReport("REPORTE DE VENTAS\nTOTAL: 10"));
            Assert.True(TicketParser.IsReport("VENTAS: 100\nPREMIOS: 20\nCOMISION: 5"));
            Assert.True(TicketParser.IsReport("VENTA: 100\nSALDO: 80"));
            Assert.False(TicketParser.IsReport(MatrixTripleta + MatrixFooter));
            Assert.True(TicketParser.IsReport(MatrixTripleta));
            // The verified tripleta yields its MONTO JUGANDO 5,00 as 5.0 in BS, while a report
            // yields an amount of 0.
            Tuple<double, string> stake = TicketParser.ExtractAmountAndCurrency(MatrixTripleta + MatrixFooter);
            Assert.Equal(5.0, stake.Item1);
            Assert.Equal("BS", stake.Item2);
            Assert.Equal(0.0, TicketParser.ExtractAmountAndCurrency("REPORTE DE VENTAS\nTOTAL: 10").Item1);
        }

        [Fact]
        public void Amounts_TakeCurrencyFromTheTotalLine()
        {
            // "$" gives USD; "BS:" with the amount on the next line gives 7.5 from "07,50"; a
            // trailing USD word counts; a TOTAL A PAGAR of 0,00 gives way to IMPORTE 5,00.
            Assert.Equal(Tuple.Create(3.0, "USD"), TicketParser.ExtractAmountAndCurrency("TICKET: 1\nTOTAL: $ 3.00"));
            Assert.Equal(Tuple.Create(7.5, "BS"), TicketParser.ExtractAmountAndCurrency("TICKET: 1\nTOTAL TICKET BS:\n07,50"));
            Assert.Equal(Tuple.Create(12.0, "USD"), TicketParser.ExtractAmountAndCurrency("APUESTA: 12 USD"));
            Assert.Equal(Tuple.Create(5.0, "BS"), TicketParser.ExtractAmountAndCurrency("TICKET: 1\nIMPORTE: 5,00\nTOTAL A PAGAR: 0,00"));
        }

        [Fact]
        public void Plays_AreReadPerLottery()
        {
            // Lines wrapped in "--" or "**" set the current lottery; "12 - 34 X 2,50" gives one
            // play per number, each at 2.50, and the count of 3 shows that "99 X 9" after the
            // TOTAL line is not read as a play.
            var plays = TicketParser.ExtractPlays("-- GRANJITA 11:00 AM --\n12 - 34 X 2,50\n** LOTTO ACTIVO **\n07 X 1,00\nTOTAL: 6,00\n99 X 9");
            Assert.Equal(3, plays.Count);
            Assert.Equal("GRANJITA 11:00 AM", plays[0].Loteria);
            Assert.Equal("34", plays[1].Numero);
            Assert.Equal(2.5, plays[1].Monto);
            Assert.Equal("LOTTO ACTIVO", plays[2].Loteria);
            Assert.Equal(1.0, plays[2].Monto);
        }

        [Fact]
        public void Guard_RefusesGraphicAndRasterPrints()
        {
            // A PDF header, a PNG signature, and ESC * (bit-image data) inside text must all be
            // refused.
            Assert.Throws<InvalidDataException>(() => TicketCaptureGuard.DecodePrinterText(Encoding.ASCII.GetBytes("%PDF-1.4 ticket")));
            Assert.Throws<InvalidDataException>(() => TicketCaptureGuard.DecodePrinterText(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D }));
            Assert.Throws<InvalidDataException>(() => TicketCaptureGuard.DecodePrinterText(Encoding.ASCII.GetBytes("TOTAL 5\x1b*!abc")));
        }

        [Fact]
        public void Guard_ReadsUtf16WithoutBomAndStripsEscPos()
        {
            // UTF-16LE bytes without a BOM decode to the same text; ESC/POS commands and their
            // argument bytes (ESC @, ESC a n, ESC E n, GS ! n, GS V) are stripped, NUL arguments
            // included, and CRLF becomes LF.
            Assert.Equal("TICKET: 123456 TOTAL: 10,00 BS", TicketCaptureGuard.DecodePrinterText(Encoding.Unicode.GetBytes("TICKET: 123456 TOTAL: 10,00 BS")));
            Assert.Equal("HOLA\nMUNDO", TicketCaptureGuard.DecodePrinterText(Encoding.ASCII.GetBytes("\x1b@\x1b" + "a1HOLA\r\n\x1d!0MUNDO\x1dVA")));
            Assert.Equal("HOLA\nMUNDO", TicketCaptureGuard.DecodePrinterText(Encoding.ASCII.GetBytes("\x1b" + "E\0\x1b" + "a\0HOLA\n\x1b" + "E\0MUNDO")));
        }

        [Fact]
        public void Guard_RetriesFileStillBeingWritten()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "TICKET: 1 TOTAL: 5");
            string text, reason;
            bool retry;
            // A file written just now is refused with retry set; once its write time is set two
            // seconds back, the same file reads as stable.
            Assert.False(TicketCaptureGuard.TryReadStable(file, out text, out reason, out retry));
            Assert.True(retry);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(-2));
            Assert.True(TicketCaptureGuard.TryReadStable(file, out text, out reason, out retry));
            Assert.Equal("TICKET: 1 TOTAL: 5", text);
            File.Delete(file);
        }
    }
}
