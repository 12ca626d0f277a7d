/*
 * Turns the raw text of a printed lottery ticket into a TicketInfo record. ParseFile reads the
 * text and hands it to ParseContent, which first asks IsReport whether the text is an
 * administrative report. Reports get a fixed serial, a zero amount and a system name from
 * DetectSystem. Tickets go through ExtractSerial, ExtractAmountAndCurrency and ExtractPlays, and
 * then ExtractDateTime fills in the date and time. Each extractor is an ordered cascade of regular
 * expressions where the first pattern that yields a usable value wins, so the order of checks
 * decides the result. The class keeps no state, and amounts are read through ParseAmount, which
 * accepts both comma and dot decimal separators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace PrintBridge.Enterprise
{
    // ==========================================
    // TicketParser — Lógica de captura y extracción de datos
    // ==========================================

    public static class TicketParser
    {
        /// <summary>
        /// Converts a printed amount to a number whatever its separator style. A dot or comma
        /// followed by one or two final digits is taken as the decimal point, and every other
        /// separator is treated as a thousands mark. It returns 0 when nothing numeric can be read,
        /// which callers treat as no amount because they only accept results above zero.
        /// </summary>
        public static double ParseAmount(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return 0;
            }

            // Mantener solo dígitos y separadores
            string cleaned = Regex.Replace(raw, @"[^\d.,]", "").Trim();
            // Text with no digits or separators at all, such as a bare currency tag "BS", leaves
            // nothing to parse.
            if (string.IsNullOrEmpty(cleaned))
            {
                return 0;
            }

            // Verificar si hay un separador decimal al final (ej. 2.50, 2,50, 1.250,50)
            Match decMatch = Regex.Match(cleaned, @"[,.](?=\d{1,2}$)");
            // The lookahead finds a separator followed by one or two digits and then the end. So
            // "2,50", "2.50" and "1.250,50" are read as having decimals, while "1.250" (three
            // digits after the dot) is not and falls through to the integer path below.
            if (decMatch.Success)
            {
                // The text is split on the matched separator character. "1.250,50" splits on ','
                // into "1.250" and "50", the dot in the first part is removed, and the rebuilt
                // "1250.50" parses as 1250.5. "1,250.50" gives the same value by splitting on '.'.
                string[] parts = cleaned.Split(decMatch.Value[0]);
                string integerPart = Regex.Replace(parts[0], @"[.,]", ""); // Quitar separadores de miles
                string decimalPart = (parts.Length > 1) ? parts[1] : "0";
                
                double amt;
                // Rebuilding the number with a dot and parsing it with the invariant culture makes
                // the result independent of the machine's regional settings.
                if (double.TryParse(integerPart + "." + decimalPart, NumberStyles.Any, CultureInfo.InvariantCulture, out amt))
                {
                    return amt;
                }
            }

            // Fallback: quitar todos los separadores y tratar como entero
            string intOnly = Regex.Replace(cleaned, @"[.,]", "");
            // No decimal part was recognised, so every separator is treated as a thousands mark:
            // "1.250" becomes 1250 and "12." becomes 12.
            double parsedInt;
            if (double.TryParse(intOnly, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedInt))
            {
                return parsedInt;
            }

            return 0;
        }

        /// <summary>
        /// Extrae el serial único del contenido del ticket o, en su defecto, del nombre de archivo.
        /// </summary>
        public static string ExtractSerial(string content, string fileName)
        {
            // Tries the tagged patterns in a fixed priority order and returns the first acceptable
            // value, so a ticket with both a TICKET tag and an SN tag yields the TICKET value.
            // Each tag needs at least one colon, hash or whitespace character before its value,
            // and values may contain letters, digits, hyphens and underscores.
            if (!string.IsNullOrEmpty(content))
            {
                // 1. Busqueda especifica de "TICKET" (excluyendo prefijos de modalidad como EN, DE, DEL o palabras de control/totales)
                foreach (Match tMatch in Regex.Matches(content, @"(?i)\b(?:TICKET|TCK)\s*[:#\s]\s*([a-zA-Z0-9\-_]+)"))
                {
                    // Every TICKET or TCK match is checked in turn, not only the first. In "TICKET
                    // EN MODALIDAD TRIPLETA ... TICKET: 1045" the first capture "EN" is rejected
                    // and the loop moves on to "1045". A one-character value is kept only if it is
                    // a digit, and the listed words are refused in any letter case.
                    string val = tMatch.Groups[1].Value.Trim();
                    // Se rechazan modalidades, palabras de control (COPIA, ORIGINAL) y valores de un solo carácter no numéricos.
                    if ((val.Length >= 2 || Regex.IsMatch(val, @"^[0-9]+$")) && 
                        !Regex.IsMatch(val, @"(?i)^(?:EN|DE|DEL|MODALIDAD|NUMERO|NRO|TOTAL|BS|USD)$") && 
                        !val.Equals("COPIA", StringComparison.OrdinalIgnoreCase) && 
                        !val.Equals("ORIGINAL", StringComparison.OrdinalIgnoreCase))
                    {
                        return val;
                    }
                }

                // 2. SN:
                Match snMatch = Regex.Match(content, @"(?i)\bSN\s*[:#\s]\s*([a-zA-Z0-9\-_]+)");
                // SN values shorter than three characters are ignored and the search moves on to
                // the next tag.
                if (snMatch.Success && snMatch.Groups[1].Value.Length >= 3) return snMatch.Groups[1].Value.Trim();

                // 3. TN:
                Match tnMatch = Regex.Match(content, @"(?i)\bTN\s*[:#\s]\s*([a-zA-Z0-9\-_]+)");
                // A TN value of any length is accepted, and the TN_ prefix keeps it distinct from
                // a bare number found by the other tags, so "TN: 77" gives "TN_77".
                if (tnMatch.Success && tnMatch.Groups[1].Value.Length >= 1) return "TN_" + tnMatch.Groups[1].Value.Trim();

                // 4. SERIAL / SER / NUMERO / NUM / RECIBO / COMPROBANTE
                Match serMatch = Regex.Match(content, @"(?i)\b(?:SERIAL|SER|N[ÚU]MERO|NUM|RECIBO|COMPROBANTE)\s*[:#\s]\s*([a-zA-Z0-9\-_]+)");
                // SERIAL, SER, NÚMERO or NUMERO, NUM, RECIBO and COMPROBANTE all qualify here.
                // Copy and reprint markers that sit where a serial would be are refused, and a
                // refused value does not stop the later tags from being tried.
                if (serMatch.Success && serMatch.Groups[1].Value.Length >= 3)
                {
                    string val = serMatch.Groups[1].Value.Trim();
                    if (!val.Equals("COPIA", StringComparison.OrdinalIgnoreCase) && 
                        !val.Equals("ORIGINAL", StringComparison.OrdinalIgnoreCase) &&
                        !val.Equals("REIMPRESION", StringComparison.OrdinalIgnoreCase) &&
                        !val.Equals("DUPLICADO", StringComparison.OrdinalIgnoreCase))
                    {
                        return val;
                    }
                }

                // 5. Código alfanumérico de Datavox tipo IXXXXXXXXXX
                Match datavoxMatch = Regex.Match(content, @"\b([I][0-9]{8,})");
                if (datavoxMatch.Success)
                {
                    return datavoxMatch.Groups[1].Value.Trim();
                }

                // 6. CONTROL / CODIGO / COD
                Match ctrlMatch = Regex.Match(content, @"(?i)\b(?:CONTROL|C[OÓ]DIGO|COD)\s*[:#\s]\s*([a-zA-Z0-9\-_]+)");
                if (ctrlMatch.Success && ctrlMatch.Groups[1].Value.Length >= 3) return ctrlMatch.Groups[1].Value.Trim();
                
                // 7. REGISTRO
                Match regMatch = Regex.Match(content, @"(?i)\bREGISTRO\s*[:#\s]\s*([a-zA-Z0-9\-_]+)");
                if (regMatch.Success && regMatch.Groups[1].Value.Length >= 3) return regMatch.Groups[1].Value.Trim();

                // 8. FECHA Y HORA en el formato de Datavox: 19/05/26 18:00:57 ó 03/06/26 10:50:48 AM
                Match fechaHoraMatch = Regex.Match(content, @"(\d{2})[/.-](\d{2})[/.-](\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*(AM|PM)?", RegexOptions.IgnoreCase);
                // When no tag is found, a date followed by a time builds a serial from the day,
                // month, hour, minute and AM/PM marker. The year and seconds are dropped.
                if (fechaHoraMatch.Success)
                {
                    string dia = fechaHoraMatch.Groups[1].Value;
                    string mes = fechaHoraMatch.Groups[2].Value;
                    string h = fechaHoraMatch.Groups[4].Value;
                    string m = fechaHoraMatch.Groups[5].Value;
                    // For "DD/MM/YY 10:50:48 AM" this gives "TKT_DDMM_1050AM". A 24-hour time such
                    // as 18:00:57 gives "_1800" with no marker.
                    string serialHora = "TKT_" + dia + mes + "_" + h + m;
                    if (fechaHoraMatch.Groups[7].Success)
                    {
                        serialHora += fechaHoraMatch.Groups[7].Value.ToUpper();
                    }
                    return serialHora;
                }
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                // Only the file name without its extension is used, and it is lower-cased first,
                // so "Ticket.txt" and "TICKET.prn" both count as generic names. Generic names skip
                // hashing and fall through to the timestamp, while any other name gives "AUTO_"
                // plus the non-negative hash.
                string name = Path.GetFileNameWithoutExtension(fileName).ToLower();
                if (name != "ticket" && name != "gato" && name != "lotipos" && name != "maxplay" && name != "matrix")
                    return "AUTO_" + Math.Abs(name.GetHashCode());
            }

            // Last resort when neither the content nor the file name gives a serial: the current
            // local time to the second, in the form TKT_yyMMdd_HHmmss.
            return "TKT_" + DateTime.Now.ToString("yyMMdd_HHmmss");
        }

        /// <summary>
        /// Detecta reportes financieros administrativos que no corresponden a pagos de jugadas.
        /// </summary>
        public static bool IsReport(string content)
        {
            // Returns true for administrative reports such as sales summaries, cash closings and
            // account statements, which ParseContent keeps apart from wagers. Empty or whitespace
            // text is never a report.
            if (string.IsNullOrWhiteSpace(content)) return false;

            // Upper-casing and removing the accents from the five vowels lets the patterns below
            // be written once in plain ASCII, so "RELACIÓN" and "relacion" both match RELACI\w*.
            string upper = content
                .ToUpperInvariant()
                .Replace('Á', 'A')
                .Replace('É', 'E')
                .Replace('Í', 'I')
                .Replace('Ó', 'O')
                .Replace('Ú', 'U');
            // Any other character outside printable ASCII, such as Ñ or a tab, becomes a space.
            // Line breaks are kept, so the line-anchored patterns in IsVerifiedMatrixTripleta
            // still see the original lines.
            upper = Regex.Replace(upper, @"[^\x20-\x7E\r\n]", " ");

            // TÍTULOS ESPECÍFICOS Y UNÍVOCOS DE REPORTES FINANCIEROS / CIERRES
            if (Regex.IsMatch(upper, @"\b(?:RELACI\w*|REPORTE|RESUMEN)\s+DE\s+(?:GANANCIAS?|VENTAS?|PREMIOS?|TICKETS?|JUGADAS?|CAJA|CUENTAS?|TAQUILLA|OPERACIONES)\b"))
                return true;

            // Any one unambiguous heading is enough on its own, such as "REPORTE DE VENTAS" or
            // "CIERRE DE CAJA". The DE is optional in closing titles, so "CORTE TURNO" also
            // counts.
            if (Regex.IsMatch(upper, @"\b(?:CIERRE|CUADRE|ARQUEO|CORTE)\s+(?:DE\s+)?(?:CAJA|TURNO|TAQUILLA|DIA|DIARIO)\b"))
                return true;

            if (Regex.IsMatch(upper, @"\b(?:ESTADO\s+DE\s+CUENTA|BALANCE\s+GENERAL|BALANCE\s+DE\s+BANCA|REPORTE\s+GENERAL)\b"))
                return true;

            // RANGOS DE FECHAS (DESDE ... HASTA); EXCLUSIÓN FORMAL DE TICKETS MATRIX
            if (Regex.IsMatch(upper, @"\bDESDE\s+[:\s]*\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}\b.*?\bHASTA\s+[:\s]*\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}\b", RegexOptions.Singleline) 
                && !IsVerifiedMatrixTripleta(upper))
                return true;

            // At this point no report title has matched, and any DESDE/HASTA date range belonged
            // to a verified Matrix tripleta ticket. The remaining test counts distinct
            // report-style field labels, each followed by a colon except for the percentage
            // columns.
            int reportFieldCount = 0;

            if (Regex.IsMatch(upper, @"\bVENTAS?\s*:")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bPREMIOS?\s*:")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bANULADOS?\s*:")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bPAGADOS?\s*:")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bPORCEN(?:%|\b|\s*:)")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bPARTIC(?:%|\b|\s*:)")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bSALDO\s*:")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bCAJA\s*:")) reportFieldCount++;
            if (Regex.IsMatch(upper, @"\bCOMISION(?:ES)?\s*:")) reportFieldCount++;

            // Three distinct labels make a report. "VENTAS:", "PREMIOS:" and "SALDO:" count 3,
            // while a ticket showing only "PAGADOS:" counts 1, and each label counts once however
            // often it appears.
            if (reportFieldCount >= 3)
            {
                return true;
            }

            // Two fields are enough when one is sales and the other a balance or cash figure, so
            // "VENTAS: 100" with "CAJA: 80" is a report even though the count is only 2.
            if (Regex.IsMatch(upper, @"\bVENTAS?\s*:"))
            {
                if (Regex.IsMatch(upper, @"\bSALDO\s*:") || Regex.IsMatch(upper, @"\bCAJA\s*:"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the stake line printed as MONTO JUGANDO or MONTO JUGADO, with an optional currency
        /// tag, where the amount is either on the same line or on the line after the colon. It sets
        /// both outputs even when it returns false. It returns true only for a finite amount above
        /// zero.
        /// </summary>
        private static bool TryExtractMatrixStake(string content, out double amount, out string currency)
        {
            amount = 0;
            currency = "BS";
            string text = content ?? string.Empty;
            // The line must start with the label and end right after the number. "MONTO JUGANDO
            // (USD): 5.00" captures USD in group 1, "MONTO JUGADO BS: 07,50" captures BS in group
            // 2, and group 3 holds the amount.
            Match stake = Regex.Match(
                text,
                @"(?im)^[ \t]*MONTO[ \t]+JUG(?:ANDO|ADO)[ \t]*(?:\([ \t]*(BS\.?|VES|USD|\$)[ \t]*\)|(BS\.?|VES|USD|\$))?[ \t]*:[ \t]*(?:\r?\n[ \t]*)?([0-9][0-9.,]*)[ \t]*$",
                RegexOptions.IgnoreCase
            );
            if (!stake.Success) return false;

            amount = ParseAmount(stake.Groups[3].Value);
            string rawCurrency = stake.Groups[1].Success ? stake.Groups[1].Value : stake.Groups[2].Value;
            currency = Regex.IsMatch(rawCurrency, @"(?i)USD|\$") ? "USD" : "BS";
            // An untagged stake falls back on the whole text: any USD word or dollar sign
            // elsewhere makes it USD, and otherwise it stays BS.
            if (rawCurrency.Length == 0 && Regex.IsMatch(content, @"(?i)\bUSD\b|\$")) currency = "USD";
            return amount > 0 && !double.IsInfinity(amount) && !double.IsNaN(amount);
        }

        /// <summary>
        /// Recognises a Matrix tripleta wager, whose DESDE/HASTA draw window would otherwise make
        /// IsReport treat it as a report. It expects upper-case text, which IsReport supplies. A
        /// match needs a game block line, both window lines and a stake, plus either the
        /// displayed-stake layout or the SN/TN footer.
        /// </summary>
        private static bool IsVerifiedMatrixTripleta(string content)
        {
            // The header must be a line of its own reading TICKET EN MODALIDAD TRIPLETA. The
            // optional \r before the line end lets text with CRLF line breaks match in multiline
            // mode.
            bool headerTicket = Regex.IsMatch(
                content,
                @"(?im)^[ \t]*TICKET[ \t]+EN[ \t]+MODALIDAD[ \t]+TRIPLETA[ \t]*\r?$"
            );
            // Separately requires a numbered TICKET tag, with or without a colon or hash,
            // somewhere in the text.
            bool numberedTicket = Regex.IsMatch(content, @"(?i)\bTICKET[ \t]*(?:[:#][ \t]*)?\d+\b");
            // Needs a line starting with TRIPLETA followed by a name that begins with a letter.
            bool gameBlock = Regex.IsMatch(
                content,
                @"(?im)^[ \t]*TRIPLETA[ \t]+[A-Z][A-Z0-9 .-]*[ \t]*\r?$"
            );
            // Both window lines must start with DESDE or HASTA, followed by a date and SORTEO with
            // a draw time. A bare date range as printed on reports lacks the SORTEO part and fails
            // here.
            bool validWindow = Regex.IsMatch(
                content,
                @"(?im)^[ \t]*DESDE[ \t]+\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}[ \t]+SORTEO[ \t]+\d{1,2}:\d{2}"
            ) && Regex.IsMatch(
                content,
                @"(?im)^[ \t]*HASTA[ \t]+\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}[ \t]+SORTEO[ \t]+\d{1,2}:\d{2}"
            );

            double amount;
            string currency;
            bool verifiedStake = TryExtractMatrixStake(content, out amount, out currency);

            // Counts upper-case labels followed by a one- or two-digit number in parentheses, such
            // as "LEON (12)". The header layout needs at least three of them.
            int textualMarkers = Regex.Matches(
                content,
                @"\b[A-Z][A-Z ]{0,35}[ \t]*\(\d{1,2}\)"
            ).Count;
            bool displayedStakeLayout = headerTicket && numberedTicket &&
                gameBlock && textualMarkers >= 3 && verifiedStake;

            // The footer alternative needs an SN of 10 to 24 digits and a TN on one line. It also
            // needs a line reading VALIDO POR n SORTEOS DESCRITOS ARRIBA, with n from 1 to 99.
            bool footerTicket = Regex.IsMatch(
                content,
                @"(?im)^[ \t]*SN[ \t]*:[ \t]*\d{10,24}[ \t]+TN[ \t]*:[ \t]*\d{1,24}[ \t]*\r?$"
            ) && Regex.IsMatch(
                content,
                @"(?im)^[ \t]*VALIDO[ \t]+POR[ \t]+[1-9]\d?[ \t]+SORTEOS[ \t]+DESCRITOS[ \t]+ARRIBA[ \t]*\r?$"
            );

            // The stake, the game block and the window are required in both layouts. The header
            // layout and the footer layout are the two accepted proofs of the rest of the
            // structure.
            return gameBlock && validWindow && verifiedStake && (displayedStakeLayout || footerTicket);
        }

        /// <summary>
        /// Extrae el monto total y la moneda del ticket.
        /// Soporta interpretaciones numéricas europeas y americanas.
        /// </summary>
        public static Tuple<double, string> ExtractAmountAndCurrency(string content)
        {
            // Returns the ticket total and its currency code, "USD" or "BS", and reports and empty
            // text give 0 in BS. Patterns are tried from most to least specific, and the first one
            // that yields an amount above zero wins. A match whose amount parses to 0 does not
            // stop the search.
            if (string.IsNullOrEmpty(content) || IsReport(content))
            {
                return Tuple.Create(0.0, "BS");
            }

            double textTotal;
            string textCurrency;
            // A Matrix stake line, when present and positive, overrides every other total on the
            // ticket.
            if (TryExtractMatrixStake(content, out textTotal, out textCurrency))
            {
                return Tuple.Create(textTotal, textCurrency);
            }

            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            double extractedTotal = 0.0;
            string currency = "BS"; // Default currency

            // 1. Global default currency detection
            if (Regex.IsMatch(content, @"(?i)\bUSD\b|\$"))
            {
                // The later steps keep this default when their own match carries no currency tag:
                // a dollar sign or USD word anywhere makes the ticket USD.
                currency = "USD";
            }
            // A BS or BOLIVARES tag restores the BS default only when no dollar sign appears, so
            // text that mentions both BS and USD but has no "$" ends up BS.
            if (Regex.IsMatch(content, @"(?i)\b(?:BS|BS\.|BOLIVARES|\(BS\))\b") && !content.Contains("$"))
            {
                currency = "BS";
            }

            // 2. APUESTA PATTERN
            Match apuestaMatch = Regex.Match(content, @"(?i)\b(?:APUESTA|MONTO\s*APUESTA|TOTAL\s*APUESTA)\s*[:\s]*(\$)?\s*([0-9\.,]+)\s*(\$|BS|VES|USD)?");
            // The APUESTA figure is searched for before any TOTAL, so a ticket printing both a
            // wager and other totals reports the wager. The amount may have a "$" before it (group
            // 1) and a tag after it (group 3).
            if (apuestaMatch.Success)
            {
                double amt = ParseAmount(apuestaMatch.Groups[2].Value);
                if (amt > 0)
                {
                    // Currency is decided in this order: a dollar sign before the amount or a
                    // $/USD tag after it, then a BS/VES tag after it, then any "$" or USD word in
                    // the whole text. Otherwise the currency is BS.
                    if (apuestaMatch.Groups[1].Success || (apuestaMatch.Groups[3].Success && (apuestaMatch.Groups[3].Value.Contains("$") || apuestaMatch.Groups[3].Value.ToUpper().Contains("USD"))))
                    {
                        currency = "USD";
                    }
                    else if (apuestaMatch.Groups[3].Success && (apuestaMatch.Groups[3].Value.ToUpper().Contains("BS") || apuestaMatch.Groups[3].Value.ToUpper().Contains("VES")))
                    {
                        currency = "BS";
                    }
                    else if (content.Contains("$") || Regex.IsMatch(content, @"(?i)\bUSD\b"))
                    {
                        currency = "USD";
                    }
                    else
                    {
                        currency = "BS";
                    }
                    return Tuple.Create(amt, currency);
                }
            }

            // 2b. Explicit total payment or wager ("TOTAL: 1.00" or "TOTAL TICKET BS: 1.50")
            Match explicitTotalMatch = Regex.Match(content, @"(?im)^[ \t]*TOTAL(?:[ \t]+TICKET(?:[ \t]+(?:BS\.?|VES|USD|\$))?)?[ \t]*:[ \t]*(?:BS\.?|VES|USD|\$)?[ \t]*([0-9][0-9.,]*)[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Matches a line that is exactly TOTAL or TOTAL TICKET, optionally tagged, then a
            // colon and a number. "TOTAL TICKET BS: 1.50" gives 1.5 in BS.
            if (explicitTotalMatch.Success)
            {
                double amt = ParseAmount(explicitTotalMatch.Groups[1].Value);
                if (amt > 0)
                {
                    // Only the matched line decides the currency, so an untagged "TOTAL: 3" gives
                    // BS even when a dollar sign elsewhere made the default USD.
                    bool isUsd = Regex.IsMatch(explicitTotalMatch.Value, @"(?i)USD|\$");
                    return Tuple.Create(amt, isUsd ? "USD" : "BS");
                }
            }

            // 2c. Total split across lines by some printers: "TOTAL TICKET" then
            // "BS: 07.50" / "$: 0.10" / "BS. 07,50".
            Match splitTotalMatch = Regex.Match(
                content,
                @"(?im)^\s*TOTAL[ \t]+TICKET(?:[ \t]+(?:BS\.?|VES|USD|\$))?[ \t]*:[ \t]*(?:\r?\n[ \t]*(?:(?:BS\.?|VES|USD|\$)[ \t]*)?)?([0-9][0-9.,]*)[ \t]*$",
                RegexOptions.IgnoreCase
            );
            // Covers an amount printed on the line below TOTAL TICKET: after the colon the pattern
            // may cross one line break and skip a currency tag such as "BS." or "$". "TOTAL
            // TICKET:" followed by "BS. 07,50" gives 7.5 in BS.
            if (splitTotalMatch.Success)
            {
                double amt = ParseAmount(splitTotalMatch.Groups[1].Value);
                if (amt > 0)
                {
                    bool isUsd = Regex.IsMatch(splitTotalMatch.Value, @"(?i)USD|\$");
                    return Tuple.Create(amt, isUsd ? "USD" : "BS");
                }
            }

            // Scan lines from bottom (footer) to top for totals
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                // Totals usually sit in the footer, so lines are read from the last one upward and
                // the first line that gives an amount above zero wins. Within a line the patterns
                // are tried in this order: TOTAL TICKET, MON, TOTAL GENERAL or TOTAL A PAGAR,
                // plain TOTAL, then stake labels.
                string ln = lines[i].Trim();
                if (string.IsNullOrEmpty(ln)) continue;

                // TOTAL TICKET: 9.0 $
                Match totalTicketMatch = Regex.Match(ln, @"(?i)TOTAL\s*TICKET(?:\s*(?:BS|\$|USD))?\s*[:\s]*([0-9\.,]+)");
                if (totalTicketMatch.Success)
                {
                    extractedTotal = ParseAmount(totalTicketMatch.Groups[1].Value);
                    if (extractedTotal > 0)
                    {
                        // A currency mark on the same line overrides the default. With no mark,
                        // the text-wide default set above is kept.
                        if (Regex.IsMatch(ln, @"(?i)\$|USD")) currency = "USD";
                        else if (Regex.IsMatch(ln, @"(?i)BS")) currency = "BS";
                        return Tuple.Create(extractedTotal, currency);
                    }
                }

                // MON: 0,50 ó MON. 0.25 (JUGADO) ó MON JUGADO: 0,10 ($) ó MON.TO JUGADO
                Match monMatch = Regex.Match(ln, @"(?i)MON(?:\.|\s*TO)?(?:\s*JUGADO)?\s*[:\s]*([0-9\.,]+)\s*(?:\(([A-Z\$]+)\))?");
                // The optional parts let labels such as "MON:", "MON.", "MONTO" and "MON JUGADO"
                // match. A parenthesised tag after the amount, as in "MON JUGADO: 0,10 ($)", sets
                // the currency.
                if (monMatch.Success)
                {
                    extractedTotal = ParseAmount(monMatch.Groups[1].Value);
                    if (extractedTotal > 0)
                    {
                        // Only the parenthesised tag can change the currency here; the rest of the
                        // line is not consulted.
                        if (monMatch.Groups[2].Success)
                        {
                            string moneyTag = monMatch.Groups[2].Value.ToUpper();
                            if (moneyTag.Contains("$") || moneyTag.Contains("USD")) currency = "USD";
                            else if (moneyTag.Contains("BS")) currency = "BS";
                        }
                        return Tuple.Create(extractedTotal, currency);
                    }
                }

                // TOTAL GENERAL: 5 $ (Matrix)
                Match totalGenMatch = Regex.Match(ln, @"(?i)(?:TOTAL\s*GENERAL|TOTAL\s*A\s*PAGAR)\s*(?:\+|\-)?\s*(?:BS|\$|USD)?\s*[:\s]*([0-9\.,]+)");
                // Accepts an optional sign and currency between the label and the amount, so
                // "TOTAL GENERAL $: 5" gives 5 in USD.
                if (totalGenMatch.Success)
                {
                    extractedTotal = ParseAmount(totalGenMatch.Groups[1].Value);
                    if (extractedTotal > 0)
                    {
                        if (Regex.IsMatch(ln, @"(?i)\$|USD")) currency = "USD";
                        else if (Regex.IsMatch(ln, @"(?i)BS")) currency = "BS";
                        return Tuple.Create(extractedTotal, currency);
                    }
                }

                // General total markers, including vendor variants such as
                // TOTAL: / TOTAL BS / TOTAL $ / TOTAL (USD). Word
                // boundary prevents SUBTOTAL false positives.
                Match explicitTotalLine = Regex.Match(
                    ln,
                    @"(?i)\bTOTAL(?:\s*(?:BS|VES|\$|USD|\([A-Z\$]+\)))?\s*[:\s]*(\$)?\s*([0-9\.,]+)"
                );
                // A "$" between the label and the amount is captured in group 1. So "TOTAL: $3"
                // gives USD through the group, and "TOTAL $ 3" gives USD through the line check.
                if (explicitTotalLine.Success)
                {
                    extractedTotal = ParseAmount(explicitTotalLine.Groups[2].Value);
                    if (extractedTotal > 0)
                    {
                        if (explicitTotalLine.Groups[1].Success ||
                            Regex.IsMatch(ln, @"(?i)\$|USD"))
                        {
                            currency = "USD";
                        }
                        else if (Regex.IsMatch(ln, @"(?i)BS"))
                        {
                            currency = "BS";
                        }
                        return Tuple.Create(extractedTotal, currency);
                    }
                }

                // Last pattern for a line: stake labels such as MONTO TOTAL, TOTAL JUGADO or
                // IMPORTE. The plain TOTAL pattern cannot read these because a word stands between
                // TOTAL and the amount.
                Match stakeTotalMatch = Regex.Match(
                    ln,
                    @"(?i)(?:MONTO\s*JUG\w*|MONTO\s*TOTAL|APUESTA\s*TOTAL|TOTAL\s*JUGADO|IMPORTE)\s*(?:BS|VES|\$|USD)?\s*[:\s]*([0-9\.,]+)"
                );
                if (stakeTotalMatch.Success)
                {
                    extractedTotal = ParseAmount(stakeTotalMatch.Groups[1].Value);
                    if (extractedTotal > 0)
                    {
                        if (Regex.IsMatch(ln, @"(?i)\$|USD")) currency = "USD";
                        else if (Regex.IsMatch(ln, @"(?i)BS")) currency = "BS";
                        return Tuple.Create(extractedTotal, currency);
                    }
                }
            }

            // General fallback (MON: or TOTAL:)
            Match genMatch = Regex.Match(content, @"(?i)\b(?:TOTAL|MON:)\s*[:#\s]?\s*(?:\$\s*)?([0-9\.,]+)");
            // Reached when no line gave a positive amount. It takes the first TOTAL or MON:
            // anywhere in the text. It returns 0 with the default currency when that amount parses
            // to 0 or nothing matches.
            if (genMatch.Success)
            {
                extractedTotal = ParseAmount(genMatch.Groups[1].Value);
            }

            return Tuple.Create(extractedTotal, currency);
        }

        /// <summary>
        /// Extrae las jugadas específicas del ticket.
        /// Soporta formatos Maxplay/Granjita con múltiples loterías y números (ej. 6-46-59 X 0.05).
        /// </summary>
        public static List<TicketPlay> ExtractPlays(string content)
        {
            // Lines are read from top to bottom, and play lines are buffered until a lottery
            // header or the end of the text. Each buffered group is then expanded into one play
            // per number for each lottery currently in effect.
            List<TicketPlay> plays = new List<TicketPlay>();
            if (string.IsNullOrEmpty(content)) return plays;

            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Holds the lotteries that apply to the buffered lines. Consecutive headers build up
            // here, so one play line fans out to each of them.
            List<string> currentLotteries = new List<string>();
            List<string> playBuffer = new List<string>();

            // Turns the buffered lines into plays under the current lotteries. It does not clear
            // the buffer itself; callers clear it afterwards, except for the final call at the
            // end.
            Action flushBuffer = () =>
            {
                if (playBuffer.Count == 0) return;

                // Default lottery when no header was found
                if (currentLotteries.Count == 0) currentLotteries.Add("GENERAL");

                // Joining lets a play whose number, X and amount were printed on separate lines be
                // read as one text, so "12 - 34" and "X 2.50" become "12 - 34 X 2.50".
                string joined = string.Join(" ", playBuffer).ToUpper().Replace("x", "X");

                // Standard uninterrupted multi-number same-amount group: "12 - 34 - 56 X 2.50"
                Match blockMatch = Regex.Match(joined, @"(.+?)\s+X\s*([\d\.,]+)$");
                // Block form: the joined text has a hyphen and exactly one X character, and it
                // ends in X and an amount, so every number in the body shares that amount.
                // "6-46-59 X 0.05" under two lotteries yields six plays.
                if (blockMatch.Success && joined.Contains("-") && Regex.Matches(joined, @"X").Count == 1)
                {
                    string body = blockMatch.Groups[1].Value;
                    double amount = ParseAmount(blockMatch.Groups[2].Value);
                    // Numbers are runs of one to three digits, so a longer digit run is cut into
                    // pieces of at most three digits.
                    MatchCollection numMatches = Regex.Matches(body, @"\d{1,3}");
                    foreach (Match nm in numMatches)
                    {
                        foreach (string lot in currentLotteries)
                        {
                            plays.Add(new TicketPlay
                            {
                                Loteria = lot,
                                Numero = nm.Value,
                                Monto = amount
                            });
                        }
                    }
                    // Returning here skips the single-play pass, so a block's numbers are not
                    // added a second time.
                    return;
                }

                // Individual items separated by messed layout: "12" "05 X" "0.05"
                MatchCollection singles = Regex.Matches(joined, @"(\d{1,3})\s*-?\s*[A-Z]*\s*X\s*([\d\.,]+)");
                // Otherwise, each number followed by optional letters, X and an amount becomes its
                // own play. "05 LEON X 0.10 17 X 0.20" gives 05 at 0.1 and 17 at 0.2 for each
                // current lottery. Buffered text that matches neither form adds nothing.
                if (singles.Count > 0)
                {
                    foreach (Match sm in singles)
                    {
                        string number = sm.Groups[1].Value;
                        double amount = ParseAmount(sm.Groups[2].Value);
                        foreach (string lot in currentLotteries)
                        {
                            plays.Add(new TicketPlay
                            {
                                Loteria = lot,
                                Numero = number,
                                Monto = amount
                            });
                        }
                    }
                }
            };

            // Lines before the first header are buffered too. They are flushed under GENERAL when
            // a header arrives, and only text that matches the play patterns turns into plays.
            foreach (string rawLine in lines)
            {
                string ln = rawLine.Trim();
                if (string.IsNullOrEmpty(ln)) continue;

                string upper = ln.ToUpper();

                // Header line signals a new lottery target zone (e.g., -- GRANJITA 11:00 PM --)
                if (upper.StartsWith("--") || upper.StartsWith("**"))
                {
                    // A decorated header closes the previous group before the lottery changes.
                    flushBuffer();
                    playBuffer.Clear();
                    // Parse lottery names from header decorators
                    string cleanHeader = Regex.Replace(upper, @"[\-\*]", "").Trim();
                    // The header text with every '-' and '*' removed becomes the only lottery. A
                    // line made only of dashes or asterisks still flushes the buffer but keeps the
                    // current lotteries.
                    if (!string.IsNullOrEmpty(cleanHeader))
                    {
                        currentLotteries = new List<string> { cleanHeader };
                    }
                    continue;
                }

                // Check if it is a lottery header (known lottery name followed by a draw time)
                if (upper.Contains("ACTIVO") || upper.Contains("GRANJITA") || upper.Contains("GUACHARO") ||
                    upper.Contains("ZULIA") || upper.Contains("CHANCE") || upper.Contains("DORADO") ||
                    upper.Contains("TACHIRA") || upper.Contains("CALIENTE") || upper.Contains("ZAMORANO") ||
                    upper.Contains("CARACAS") || upper.Contains("CORO") || upper.Contains("LAGO") ||
                    upper.Contains("SELVATICA") || upper.Contains("RULETA"))
                {
                    // Check if line contains time pattern (e.g. 11:00 PM or 5:00 PM)
                    if (Regex.IsMatch(upper, @"\d{1,2}:\d{2}") || upper.Contains(" 8") || upper.Contains(" 9") ||
                        upper.Contains(" 10") || upper.Contains(" 11") || upper.Contains(" 12") || upper.Contains(" 1") ||
                        upper.Contains(" 2") || upper.Contains(" 3") || upper.Contains(" 4") || upper.Contains(" 5") ||
                        upper.Contains(" 6") || upper.Contains(" 7"))
                    {
                        // A known lottery name counts as a header only when the line also has a
                        // clock time or a space followed by a digit from 1 to 9. If plays are
                        // waiting, they are flushed and this line starts a new lottery list.
                        // Otherwise the line joins the list, so stacked headers share the plays
                        // that follow.
                        if (playBuffer.Count > 0)
                        {
                            flushBuffer();
                            playBuffer.Clear();
                            currentLotteries = new List<string> { upper };
                        }
                        else
                        {
                            // The whole upper-cased line, time included, is stored as the lottery
                            // name.
                            currentLotteries.Add(upper);
                        }
                        continue;
                    }
                }

                // Footer terminators
                if (upper.StartsWith("TOTAL") || upper.StartsWith("MON:") || upper.StartsWith("CADUCA") || 
                    upper.StartsWith("PAGAR") || upper.StartsWith("SALDO") || upper == "BS")
                {
                    // The footer starts at the first total, MON:, expiry, payment or balance line,
                    // or at a line that is only BS. Nothing after it is read as a play.
                    break;
                }

                playBuffer.Add(upper);
            }

            // Flushes the last group, which has no following header to trigger the flush.
            flushBuffer();
            return plays;
        }

        /// <summary>
        /// Reads the ticket text from the file and parses it. The path is kept for the void flag,
        /// the serial fallback and the date fallback.
        /// </summary>
        public static TicketInfo ParseFile(string filePath, string systemName)
        {
            return ParseContent(filePath, systemName, TicketCaptureGuard.ReadTicketText(filePath));
        }

        /// <summary>
        /// Builds the TicketInfo from text that has already been read. filePath is still used for
        /// the void flag, the serial and the date fallback, and the caller's systemName is kept for
        /// tickets.
        /// </summary>
        public static TicketInfo ParseContent(string filePath, string systemName, string originalContent)
        {
            TicketInfo info = new TicketInfo();
            info.FilePath = filePath;
            info.Sistema = systemName;
            // A file whose name ends in .anulado, in any letter case, is marked void, and parsing
            // then continues as usual.
            info.Anulado = filePath.EndsWith(".anulado", StringComparison.OrdinalIgnoreCase);
            info.Contenido = originalContent ?? string.Empty;

            // 0. Detect Report
            info.EsReporte = IsReport(info.Contenido);

            // Reports skip the serial, amount and play extraction: they get the fixed serial
            // REPORTE, a zero total and no plays. Moneda is not set on this path.
            if (info.EsReporte)
            {
                info.MontoTotal = 0.0;
                info.Serial = "REPORTE";
                info.Jugadas = new List<TicketPlay>();

                string detectedSys = DetectSystem(info.Contenido);
                // The system name is replaced only when DetectSystem recognises one; otherwise the
                // caller's value stays.
                if (detectedSys != "GENERAL")
                {
                    info.Sistema = detectedSys;
                }

                ExtractDateTime(info, filePath);
                return info;
            }

            // 1. Serial
            info.Serial = ExtractSerial(info.Contenido, Path.GetFileName(filePath));

            // 2. Amount and Currency
            var amountCurrency = ExtractAmountAndCurrency(info.Contenido);
            // ExtractAmountAndCurrency repeats the report check, which is false here, so it goes
            // straight to the amount patterns.
            info.MontoTotal = amountCurrency.Item1;
            info.Moneda = amountCurrency.Item2;

            // 3. Plays/Decenas extraction
            info.Jugadas = ExtractPlays(info.Contenido);

            // 4. DateTime extraction
            ExtractDateTime(info, filePath);

            return info;
        }

        /// <summary>
        /// Fills Fecha as yyyy-MM-dd and Hora as HH:mm:ss. It tries a spelled-out FECHA/HORA pair
        /// first, then an inline numeric date and time, then the file name and file timestamp, and
        /// finally the current clock.
        /// </summary>
        private static void ExtractDateTime(TicketInfo info, string filePath)
        {
            bool datetimeExtracted = false;

            if (!string.IsNullOrEmpty(info.Contenido))
            {
                // Matches a spelled-out date line: an optional weekday, the day, DE, a month name,
                // DE or DEL, and a four-digit year, as in "FECHA: <weekday>, <d> DE <month> DEL
                // <yyyy>".
                Match datavoxDateLine = Regex.Match(
                    info.Contenido,
                    @"(?im)^[ \t]*FECHA:[ \t]*(?:\p{L}+,?[ \t]+)?(\d{1,2})[ \t]+DE[ \t]+(\p{L}+)[ \t]+DEL?[ \t]+(\d{4})[ \t]*$"
                );
                Match datavoxTimeLine = Regex.Match(
                    info.Contenido,
                    @"(?im)^[ \t]*HORA:[ \t]*(\d{1,2}):(\d{2})(?::(\d{2}))?[ \t]*(AM|PM)?\b"
                );
                // Both lines are needed, so a date without its HORA line falls through to the
                // inline pattern.
                if (datavoxDateLine.Success && datavoxTimeLine.Success)
                {
                    DateTime date;
                    // Month names are parsed with the Venezuelan Spanish culture, so the captured
                    // word must be a Spanish month name for TryParseExact to succeed.
                    CultureInfo spanish = CultureInfo.GetCultureInfo("es-VE");
                    string dateText =
                        datavoxDateLine.Groups[1].Value + " " +
                        datavoxDateLine.Groups[2].Value + " " +
                        datavoxDateLine.Groups[3].Value;
                    if (DateTime.TryParseExact(
                        dateText,
                        "d MMMM yyyy",
                        spanish,
                        DateTimeStyles.AllowWhiteSpaces,
                        out date))
                    {
                        int hour = int.Parse(datavoxTimeLine.Groups[1].Value);
                        int minute = int.Parse(datavoxTimeLine.Groups[2].Value);
                        int second = datavoxTimeLine.Groups[3].Success ? int.Parse(datavoxTimeLine.Groups[3].Value) : 0;
                        string marker = datavoxTimeLine.Groups[4].Value.ToUpperInvariant();
                        // With a marker the hour must be 1 to 12, and without one it must be 0 to
                        // 23. An out-of-range time leaves this step unfinished, so the inline
                        // pattern is tried next.
                        bool valid = minute < 60 && second < 60;
                        if (marker.Length == 0) valid = valid && hour < 24;
                        else valid = valid && hour >= 1 && hour <= 12;
                        if (valid)
                        {
                            // Converts a 12-hour time to 24-hour: 3 PM becomes 15, 12 PM stays 12
                            // and 12 AM becomes 0, so "HORA: 12:05 AM" gives "00:05:00".
                            if (marker == "PM" && hour < 12) hour += 12;
                            else if (marker == "AM" && hour == 12) hour = 0;

                            info.Fecha = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            info.Hora = String.Format("{0:D2}:{1:D2}:{2:D2}", hour, minute, second);
                            datetimeExtracted = true;
                        }
                    }
                }

                // Look for inline date pattern like 17/05/26 22:33 or 03/06/26 10:50:48 AM
                Match dtMatch = Regex.Match(info.Contenido, @"(?:Fecha:\s*)?(\d{2})[/.-](\d{2})[/.-](\d{2,4})(?:.*?Hora:\s*|\s+)(\d{1,2}):(\d{2})(?::(\d{2}))?\s*(AM|PM)?", RegexOptions.IgnoreCase);
                // The inline form is used only if the spelled-out step failed. It expects a
                // day/month/year date, then either whitespace or anything on the same line up to
                // "Hora:", then the time. The day is read first and the month second.
                if (!datetimeExtracted && dtMatch.Success)
                {
                    try
                    {
                        string d = dtMatch.Groups[1].Value;
                        string m = dtMatch.Groups[2].Value;
                        string y = dtMatch.Groups[3].Value;
                        // Two-digit years are placed in the 2000s, so "26" becomes "2026";
                        // four-digit years are kept as printed.
                        if (y.Length == 2) y = "20" + y;

                        // The date parts are copied as printed, so "DD/MM/YY" becomes
                        // "20YY-MM-DD".
                        info.Fecha = String.Format("{0}-{1}-{2}", y, m, d);

                        int hh = int.Parse(dtMatch.Groups[4].Value);
                        int mm = int.Parse(dtMatch.Groups[5].Value);
                        int ss = dtMatch.Groups[6].Success ? int.Parse(dtMatch.Groups[6].Value) : 0;

                        // Handle AM/PM
                        if (dtMatch.Groups[7].Success)
                        {
                            string marker = dtMatch.Groups[7].Value.ToUpper();
                            // Uses the same conversion as above: 10 PM gives 22 and 12 AM gives 0,
                            // while hours with no marker are used as printed. "10:50:48 AM"
                            // therefore gives "10:50:48".
                            if (marker.StartsWith("P") && hh < 12) hh += 12;
                            if (marker.StartsWith("A") && hh == 12) hh = 0;
                        }

                        info.Hora = String.Format("{0:D2}:{1:D2}:{2:D2}", hh, mm, ss);
                        datetimeExtracted = true;
                    }
                    catch { }
                }
            }

            // Fallback to Filename parse
            if (!datetimeExtracted)
            {
                try
                {
                    // File-name fallback: a name starting with three two-digit groups separated by
                    // '-' or ':' gives the time. "10-50-48.txt.anulado" loses only ".anulado" and
                    // still yields "10:50:48".
                    string fileName = Path.GetFileNameWithoutExtension(filePath);
                    Match timeMatch = Regex.Match(fileName, @"^(\d{2})[-:](\d{2})[-:](\d{2})");
                    if (timeMatch.Success)
                    {
                        info.Hora = String.Format("{0}:{1}:{2}", timeMatch.Groups[1].Value,
                                                               timeMatch.Groups[2].Value,
                                                               timeMatch.Groups[3].Value);
                    }
                    else
                    {
                        // Without a time in the name, the file's last write time, in local time,
                        // supplies the hour.
                        info.Hora = File.GetLastWriteTime(filePath).ToString("HH:mm:ss");
                    }
                    // The date comes from the last write time even when the name supplied the
                    // time.
                    info.Fecha = File.GetLastWriteTime(filePath).ToString("yyyy-MM-dd");
                }
                catch
                {
                    // If reading the name or the timestamp throws, the current local time is used
                    // for both fields.
                    info.Hora = DateTime.Now.ToString("HH:mm:ss");
                    info.Fecha = DateTime.Now.ToString("yyyy-MM-dd");
                }
            }
        }

        /// <summary>
        /// Names the ticket system from marker text, checking PARLEY, GATOWEB, MATRIX, MAXPLAY and
        /// LOTIPOS in that order, so the first family whose marker appears wins. Text containing
        /// both "PARLEY" and "MATRIX" gives PARLEY, and GENERAL is returned when nothing matches.
        /// Within this class it is called only for reports.
        /// </summary>
        public static string DetectSystem(string content)
        {
            if (string.IsNullOrEmpty(content)) return "GENERAL";
            string upper = content.ToUpper();
            
            // APUESTA: alone is not enough; it must appear together with ESTIMADO:.
            if (upper.Contains("PARLEY") || upper.Contains("TAQUILLA INH") || (upper.Contains("APUESTA:") && upper.Contains("ESTIMADO:")))
                return "PARLEY";
            if (upper.Contains("GATO") || upper.Contains("CA TU SUERTE") || upper.Contains("CNL-PI") || upper.Contains("ANIMALITOS 77") || upper.Contains("ANIMALITOS 101"))
                return "GATOWEB";
            // Layout phrases such as "TOTAL BS:" or "MONTO JUGANDO" also mark MATRIX, even without
            // the name.
            if (upper.Contains("MATRIX") || upper.Contains("LOTERIAS MATRIX") || upper.Contains("TOTAL BS:") || upper.Contains("MONTO JUGANDO"))
                return "MATRIX";
            if (upper.Contains("MAXPLAY") || upper.Contains("MON. JUGADO"))
                return "MAXPLAY";
            if (upper.Contains("LOTIPOS"))
                return "LOTIPOS";
            
            return "GENERAL";
        }
    }
}
