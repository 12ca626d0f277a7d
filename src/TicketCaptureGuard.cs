/*
 * Reads a captured print job from disk, turns it into plain ticket text, and judges whether a
 * parsed ticket should count. TryReadStable waits until the file has stopped changing, reading it
 * twice and comparing hashes, and only then hands the bytes to DecodePrinterText.
 * DecodePrinterText rejects graphic formats and binary or raster printer streams, picks UTF-16,
 * UTF-8 or code page 1252, and strips ESC/GS command sequences. Each read is capped at MaxBytes,
 * checked against both the reported length and the bytes actually read. InvalidReason returns null
 * for an acceptable ticket and otherwise a message for the first check that failed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace PrintBridge.Enterprise {
    public static class TicketCaptureGuard {
        /// <summary>
        /// Upper bound of 2 MiB (2,097,152 bytes), shared by the size checks in TryReadStable,
        /// ReadLimited and DecodePrinterText.
        /// </summary>
        const int MaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Minimum time since the last write before a capture is read; a younger file is reported
        /// as retry.
        /// </summary>
        static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(850);

        /// <summary>
        /// Returns true only with non-empty text. On false, a set retry means the file is missing,
        /// empty, still changing or locked, and the caller can try again. A clear retry means the
        /// job is rejected and reason explains why. Some retry cases leave reason empty.
        /// </summary>
        public static bool TryReadStable(string filePath, out string text, out string reason, out bool retry) {
            text = string.Empty; reason = string.Empty; retry = false;
            try {
                var first = new FileInfo(filePath);
                if (!first.Exists || first.Length == 0) { reason = "El archivo todavia no contiene datos."; retry = true; return false; }
                if (first.Length > MaxBytes) { reason = "Archivo de impresion superior a 2 MiB; captura rechazada."; return false; }
                // Still inside the quiet period, so this is a retry with no reason.
                if (DateTime.UtcNow - first.LastWriteTimeUtc < QuietPeriod) { retry = true; return false; }
                // The pause gives a writer that is still appending time to change the length or
                // timestamp, which the second FileInfo then detects.
                byte[] a = ReadLimited(filePath); Thread.Sleep(200);
                var second = new FileInfo(filePath);
                if (!second.Exists || second.Length != first.Length || second.LastWriteTimeUtc != first.LastWriteTimeUtc) { retry = true; return false; }
                byte[] b = ReadLimited(filePath);
                // Matching size and timestamp are not enough; the contents must match too.
                if (!SameBytes(a, b)) { retry = true; return false; }
                text = DecodePrinterText(b);
                if (string.IsNullOrWhiteSpace(text)) { reason = "El trabajo no contiene texto legible."; return false; }
                return true;
            } catch (InvalidDataException ex) { reason = ex.Message; return false; }
            catch (IOException) { retry = true; return false; }
            catch (UnauthorizedAccessException) { reason = "No hay permisos para leer el archivo de impresion."; return false; }
            catch (Exception ex) { reason = "Error de lectura: " + ex.GetType().Name; return false; }
        }
        public static string ReadTicketText(string filePath) { return DecodePrinterText(ReadLimited(filePath)); }
        /// <summary>
        /// Opens with ReadWrite and Delete sharing so the other process can keep the file open.
        /// Throws InvalidDataException if the stream reports a size past MaxBytes or grows past it
        /// while being copied.
        /// </summary>
        static byte[] ReadLimited(string filePath) {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (fs.Length > MaxBytes) throw new InvalidDataException("Trabajo de impresion demasiado grande.");
                using (var ms = new MemoryStream()) {
                    var buf = new byte[8192]; int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                        // Guards against a file that grows after the length check above.
                        if (ms.Length + n > MaxBytes) throw new InvalidDataException("Trabajo de impresion demasiado grande.");
                        ms.Write(buf, 0, n);
                    }
                    return ms.ToArray();
                }
            }
        }
        static bool SameBytes(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            // SHA-256 digests are compared only after unequal sizes have already been rejected.
            using (var sha = SHA256.Create()) return FixedEquals(sha.ComputeHash(a), sha.ComputeHash(b));
        }
        /// <summary>
        /// Folds every byte difference and the length difference into one value instead of
        /// returning at the first mismatch.
        /// </summary>
        static bool FixedEquals(byte[] a, byte[] b) { int diff = a.Length ^ b.Length; for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i]; return diff == 0; }
        /// <summary>
        /// Returns an empty string for null or empty data. Throws InvalidDataException for graphic
        /// formats, binary or raster data, and oversized input.
        /// </summary>
        public static string DecodePrinterText(byte[] data) {
            if (data == null || data.Length == 0) return string.Empty;
            if (data.Length > MaxBytes) throw new InvalidDataException("Trabajo de impresion demasiado grande.");
            // PDF/PostScript/PNG se rechazan siempre. Nunca se convierten a texto.
            if ((data.Length>4 && data[0]==0x25 && data[1]==0x50 && data[2]==0x44 && data[3]==0x46) ||
                (data.Length>3 && data[0]==0x25 && data[1]==0x21 && data[2]==0x50) ||
                (data.Length>4 && data[0]==0x89 && data[1]==0x50 && data[2]==0x4E && data[3]==0x47))
                throw new InvalidDataException("El programa original envio un formato grafico, no texto. Revisa el controlador Generic / Text Only de la impresora virtual.");

            bool utf16Le=data.Length>1 && data[0]==0xFF && data[1]==0xFE;
            bool utf16Be=data.Length>1 && data[0]==0xFE && data[1]==0xFF;
            // Detecta UTF-16 sin BOM por presencia intercalada de NUL.
            if(!utf16Le && !utf16Be && data.Length>=32 && data.Length%2==0) {
                int evenNul=0, oddNul=0, evenText=0, oddText=0;
                for(int i=0;i+1<Math.Min(data.Length,4096);i+=2) {
                    if(data[i]==0) evenNul++; else if(data[i]>=32 && data[i]<=126) evenText++;
                    if(data[i+1]==0) oddNul++; else if(data[i+1]>=32 && data[i+1]<=126) oddText++;
                }
                int pairs=Math.Min(data.Length,4096)/2;
                // Example: a 64-byte buffer gives 32 pairs. Little-endian then needs more than 24
                // NUL odd bytes and more than 16 printable even bytes.
                if(oddNul>pairs*3/4 && evenText>pairs/2) utf16Le=true; else if(evenNul>pairs*3/4 && oddText>pairs/2) utf16Be=true;
            }

            // Detecta binario RAW/ESC/POS: si aparece un NUL, graficos raster o demasiados bytes no imprimibles.
            // El byte de parametro de los comandos que se omiten abajo (ESC a/!/E/3/d, GS !/V) no cuenta.
            if(!utf16Le && !utf16Be) {
                int nul=0, control=0, escStar=0;
                // A byte counts as a parameter when it follows ESC plus one of a ! E 3 d, or GS
                // plus ! or V, so a sequence like ESC ! with a zero parameter does not count as a
                // NUL. ESC * and GS v 0 count as raster.
                for(int i=0;i<data.Length;i++){ byte b=data[i]; bool param=i>=2 && ((data[i-2]==27 && "a!E3d".IndexOf((char)data[i-1])>=0) || (data[i-2]==29 && "!V".IndexOf((char)data[i-1])>=0)); if(b==0 && !param) nul++; if(b<32 && !param && b!=9 && b!=10 && b!=13 && b!=27 && b!=29) control++; if(i+1<data.Length && b==27 && data[i+1]==42) escStar++; if(i+2<data.Length && b==29 && data[i+1]==118 && data[i+2]==48) escStar++; }
                // For a 1000-byte job the control limit is max(10, 40) = 40; small jobs tolerate
                // up to 10.
                if(nul>0 || control>Math.Max(10,data.Length/25) || escStar>0) throw new InvalidDataException("Captura binaria o raster detectada. No se puede reconstruir el ticket sin texto original.");
            }
            // UTF-16 skips its BOM when present. Otherwise strict UTF-8 throws on invalid
            // sequences, which switches decoding to code page 1252.
            string text;
            if(utf16Le){ int o=data.Length>1 && data[0]==0xFF && data[1]==0xFE?2:0; text=Encoding.Unicode.GetString(data,o,data.Length-o); }
            else if(utf16Be){ int o=data.Length>1 && data[0]==0xFE && data[1]==0xFF?2:0; text=Encoding.BigEndianUnicode.GetString(data,o,data.Length-o); }
            else { try { text=new UTF8Encoding(false,true).GetString(data); } catch(DecoderFallbackException){ text=Encoding.GetEncoding(1252).GetString(data); } }
            // A UTF-8 BOM decodes to U+FEFF and is removed here.
            if(text.Length>0 && text[0]==0xFEFF) text=text.Substring(1);
            var sb=new StringBuilder(text.Length);
            for(int i=0;i<text.Length;i++){
                char ch=text[i];
                // Drops ESC or GS together with the next character. For the commands listed above,
                // the parameter character is dropped as well, so ESC a 1 disappears entirely. A
                // trailing lone ESC is also dropped.
                if(ch==27 || ch==29){ if(i+1<text.Length){ char c2=text[++i]; if(((ch==27 && (c2=='a'||c2=='!'||c2=='E'||c2=='3'||c2=='d'))||(ch==29 && (c2=='!'||c2=='V'))) && i+1<text.Length) i++; } continue; }
                // Any other control character is discarded.
                if(ch=='\t' || ch=='\n' || ch=='\r' || ch>=32) sb.Append(ch);
            }
            // CRLF and lone CR both become LF before trimming.
            return sb.ToString().Replace("\r\n","\n").Replace('\r','\n').Trim();
        }
        /// <summary>
        /// Checks run in order and the first failure wins; reports skip them all.
        /// </summary>
        public static string InvalidReason(TicketInfo ticket) {
            if (ticket == null) return "No se pudo obtener el ticket.";
            if (ticket.EsReporte) return null;
            // Matches a COPIA (NO VALIDO) line case-insensitively on any line, optionally preceded
            // by up to 12 asterisks. This runs before the length check.
            if (!string.IsNullOrEmpty(ticket.Contenido) && Regex.IsMatch(ticket.Contenido, @"(?im)^\s*\*{0,12}\s*COPIA\s*\(?\s*NO\s+V[AÁ]LID[OA]\s*\)?")) return "La impresión está identificada como COPIA (NO VALIDO); no se contabiliza como venta nueva.";
            if (string.IsNullOrWhiteSpace(ticket.Contenido) || ticket.Contenido.Trim().Length < 20) return "El texto del ticket esta vacio o incompleto.";
            // NaN is false for every comparison, including <= 0, hence the explicit NaN and
            // infinity checks.
            if (ticket.MontoTotal <= 0 || double.IsNaN(ticket.MontoTotal) || double.IsInfinity(ticket.MontoTotal)) return "No se pudo verificar un importe positivo en el ticket original.";
            // Serials with TKT_ or AUTO_ prefixes are treated as provisional IDs.
            if (string.IsNullOrWhiteSpace(ticket.Serial) || ticket.Serial.StartsWith("TKT_", StringComparison.OrdinalIgnoreCase) || ticket.Serial.StartsWith("AUTO_", StringComparison.OrdinalIgnoreCase)) return "No se pudo identificar el numero oficial de ticket (solo hay un ID provisional).";
            return null;
        }
    }
}
