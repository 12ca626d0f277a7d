/*
 * Sends raw bytes to a Windows printer through the spooler API in winspool.Drv.
 * SendStringToPrinter prefixes the ESC/POS initialize command, encodes the text in code page 850
 * and can append a feed-and-cut sequence. It then opens the printer, starts a RAW document and
 * page, writes the bytes and ends each level in reverse order. It returns true only when every
 * step succeeded and all bytes were written.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PrintBridge.Enterprise
{
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Mirrors DOC_INFO_1, marshalled with ANSI strings for StartDocPrinterA. The fields must
        /// keep this order because the layout is sequential.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        // Página de códigos de las impresoras térmicas ESC/POS (Latin-1 multilingüe).
        private static readonly Encoding PrinterEncoding = Encoding.GetEncoding(850);

        public static bool SendStringToPrinter(string printerName, string text, bool cutPaper, string documentName)
        {
            // ESC @ (0x1B 0x40) initializes the printer before the text, so settings left by an
            // earlier job do not apply to this one.
            var data = new System.Collections.Generic.List<byte> { 0x1B, 0x40 };
            data.AddRange(PrinterEncoding.GetBytes(text ?? string.Empty));
            if (cutPaper)
            {
                // Avance de papel y corte parcial (GS V 66 n)
                data.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00 });
            }
            byte[] bytes = data.ToArray();

            IntPtr hPrinter;
            // If the printer cannot be opened there is nothing to release, so it returns false
            // before the try blocks.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero)) return false;
            bool ok = false;
            try
            {
                // pOutputFile stays null and the datatype is RAW, so the bytes pass to the printer
                // unchanged. Returning here still runs the outer finally, which closes the handle.
                if (StartDocPrinter(hPrinter, 1, new DOC_INFO_1 { pDocName = documentName, pDataType = "RAW" }) == 0) return false;
                try
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        int written;
                        // A partial write counts as failure even when WritePrinter itself reports
                        // success.
                        ok = WritePrinter(hPrinter, bytes, bytes.Length, out written) && written == bytes.Length;
                        ok &= EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    // EndDocPrinter runs whether or not the page started, and its failure turns
                    // the result false through &=.
                    ok &= EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
            return ok;
        }
    }
}
