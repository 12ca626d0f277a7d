/*
 * Watches configured folders by polling every 200 ms for ticket text files and annulment files,
 * and handles each new or changed file once: it parses the ticket, archives it into a dated
 * history tree, may print it, queues it for cloud sync and raises OnTicketProcessed. A file is
 * recognised by a signature of lower-cased path, UTC write ticks and length, kept in
 * ProcessedFiles under LockObj. Any change in content therefore produces a new signature and a new
 * pass. A slower branch, at most every two seconds, scans today's history folders for annulment
 * files. ProcessDirectTicket takes ticket text pushed from outside and uses the same archive,
 * print and sync steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Drawing.Imaging;

namespace PrintBridge.Enterprise
{
    public static class FolderWatcherService
    {
        /// <summary>
        /// Watcher instances created by ReloadWatchers; both Stop and ReloadWatchers disable and
        /// dispose them before clearing the list.
        /// </summary>
        private static readonly List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Signatures already handled. File tickets use "path_ticks_length", for example
        /// "c:\pos\ticket.txt_1000_512", and history annulments use "ANUL_" plus the path. Entries
        /// are only ever added, and Stop or Start keeps them.
        /// </summary>
        private static readonly HashSet<string> ProcessedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Folder paths, trimmed of trailing separators, that were live after the last reload. A
        /// folder missing from this set gets its current files baselined, so existing content is
        /// not reprocessed.
        /// </summary>
        private static readonly HashSet<string> KnownWatchPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards ProcessedFiles, KnownWatchPaths and Watchers, which are shared between the timer
        /// thread and public callers.
        /// </summary>
        private static readonly object LockObj = new object();
        private static Timer _pollTimer;
        /// <summary>
        /// Re-entrancy flag for PollAllFolders: 0 means idle and 1 means a poll is running.
        /// </summary>
        private static int _polling;
        /// <summary>
        /// Earliest UTC time the history annulment scan may run again. MinValue makes the first
        /// poll run it at once.
        /// </summary>
        private static DateTime _nextHistoryPollUtc = DateTime.MinValue;

        public static event Action<TicketInfo> OnTicketProcessed;
        public static event Action<string> OnLogMessage;

        /// <summary>
        /// The order matters. Stop first so no old timer or watcher remains, then baseline after
        /// the watchers are rebuilt, so files already present at start are marked handled before
        /// the first poll 100 ms later. Polls then repeat every 200 ms.
        /// </summary>
        public static void Start()
        {
            Stop();
            ReloadWatchers();
            InitBaselineFiles();
            _nextHistoryPollUtc = DateTime.MinValue;
            _pollTimer = new Timer(PollAllFolders, null, 100, 200);
            Log("Servicio de vigilancia de carpetas iniciado correctamente.");
        }

        /// <summary>
        /// Marks every .txt file now in each configured folder as processed, so only files written
        /// or changed after startup are handled. Per-file errors are swallowed so one unreadable
        /// file does not stop the rest.
        /// </summary>
        private static void InitBaselineFiles()
        {
            lock (LockObj)
            {
                var folders = ConfigManager.Current.WatchedFolders;
                if (folders == null) return;

                foreach (var folder in folders)
                {
                    if (Directory.Exists(folder.FolderPath))
                    {
                        var files = Directory.GetFiles(folder.FolderPath, "*.txt");
                        foreach (var file in files)
                        {
                            try
                            {
                                var fi = new FileInfo(file);
                                // This signature must match the one HandleFileDetected builds for
                                // the same file, or the baseline would not suppress it.
                                string key = string.Format("{0}_{1}_{2}", file.ToLower(), fi.LastWriteTimeUtc.Ticks, fi.Length);
                                ProcessedFiles.Add(key);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposing the timer stops further callbacks. Watchers are cleared under the lock so
        /// ReloadWatchers cannot interleave.
        /// </summary>
        public static void Stop()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            lock (LockObj)
            {
                foreach (FileSystemWatcher w in Watchers)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                }
                Watchers.Clear();
            }
        }

        /// <summary>
        /// Rebuilds one FileSystemWatcher per existing configured folder and baselines folders not
        /// seen in the previous reload. Missing or blank folders are logged and skipped, not
        /// created. A failure on one folder is logged and the loop goes on.
        /// </summary>
        public static void ReloadWatchers()
        {
            lock (LockObj)
            {
                foreach (FileSystemWatcher w in Watchers)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                }
                Watchers.Clear();

                var folders = ConfigManager.Current.WatchedFolders;
                if (folders == null) return;

                var liveWatchPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var folder in folders)
                {
                    try
                    {
                        if (folder == null ||
                            string.IsNullOrWhiteSpace(folder.FolderPath) ||
                            !Directory.Exists(folder.FolderPath))
                        {
                            Log("Carpeta no disponible (no se recreó): " +
                                (folder == null ? "sin entrada" : folder.FolderPath));
                            continue;
                        }

                        // Trimming separators makes "C:\Pos\" and "C:\Pos" one entry in
                        // KnownWatchPaths.
                        string watchPath = folder.FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        if (!KnownWatchPaths.Contains(watchPath))
                        {
                            // Una carpeta nueva debe adoptar todo el contenido actual como línea base.
                            foreach (string file in Directory.GetFiles(folder.FolderPath, "*.txt"))
                            {
                                try
                                {
                                    var fi = new FileInfo(file);
                                    ProcessedFiles.Add(string.Format("{0}_{1}_{2}", file.ToLowerInvariant(), fi.LastWriteTimeUtc.Ticks, fi.Length));
                                }
                                catch { }
                            }
                        }
                        // Only folders that passed the checks reach the live set, so a folder that
                        // disappears and later returns is baselined again on that later reload.
                        liveWatchPaths.Add(watchPath);

                        FileSystemWatcher watcher = new FileSystemWatcher(folder.FolderPath);
                        watcher.Filter = "*.*"; // Watch all files to catch renamed ones
                        watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;

                        // These handlers do nothing; tickets are picked up by the PollAllFolders
                        // timer, not by watcher events.
                        watcher.Created += (s, e) => { };
                        watcher.Changed += (s, e) => { };
                        watcher.Renamed += (s, e) => { };

                        watcher.EnableRaisingEvents = true;
                        Watchers.Add(watcher);
                    }
                    catch (Exception ex)
                    {
                        Log("Error iniciando vigilancia en " + folder.FolderPath + ": " + ex.Message);
                    }
                }

                // KnownWatchPaths is replaced, not merged, so it always reflects the last reload.
                KnownWatchPaths.Clear();
                KnownWatchPaths.UnionWith(liveWatchPaths);
            }
        }

        /// <summary>
        /// Timer callback. CompareExchange sets _polling from 0 to 1. If a previous poll is still
        /// running, this tick returns at once instead of queuing behind it. The finally block
        /// resets the flag on every path, including the early returns inside the try.
        /// </summary>
        private static void PollAllFolders(object state)
        {
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
            {
                return; // Salta la condición de carrera segura sin bloquear el monitoreo
            }

            try
            {
                // A) LECTURA DEL DIRECTORIO ORIGINAL (Generación y anulaciones en vivo)
                var folders = ConfigManager.Current.WatchedFolders;
                if (folders == null) return;

                foreach (var folder in folders)
                {
                    // Folders that are null, blank or missing are skipped silently here;
                    // ReloadWatchers is where they are logged.
                    if (folder == null || string.IsNullOrWhiteSpace(folder.FolderPath) || !Directory.Exists(folder.FolderPath)) continue;
                    string[] txtFiles = Directory.GetFiles(folder.FolderPath, "*.txt");
                    foreach (string file in txtFiles)
                    {
                        // Each file is handed over unconditionally. HandleFileDetected drops files
                        // already seen by signature, so repeated polls of an unchanged folder do
                        // no parsing.
                        HandleFileDetected(file, folder.SystemName);
                    }
                    // Atrapar ticket.txt.anulado si aparece directamente en la carpeta sin renombrar
                    string[] anulFiles = Directory.GetFiles(folder.FolderPath, "*.anulado");
                    foreach (string file in anulFiles)
                    {
                        HandleFileDetected(file, folder.SystemName);
                    }
                }

                // B) LECTURA DIRECTA DEL HISTÓRICO DEL DÍA (Para marcar tickets ya enviados como anulados en la nube)
                DateTime now = DateTime.UtcNow;
                // Throttles part B to once per two seconds while part A runs on every 200 ms tick.
                // For example, a poll at t=0 sets the next allowed scan to t=2 s, and ticks at 0.2
                // to 1.8 s return here.
                if (now < _nextHistoryPollUtc) return;
                _nextHistoryPollUtc = now.AddSeconds(2);

                // Uses the local date, matching the yyyy-MM-dd folders that ArchiveTicket creates.
                string todayStr = DateTime.Now.ToString("yyyy-MM-dd");
                string todayHistoryDir = Path.Combine(ConfigManager.Current.HistoryRootPath, todayStr);

                if (Directory.Exists(todayHistoryDir))
                {
                    string[] subDirs = Directory.GetDirectories(todayHistoryDir);
                    foreach (string dir in subDirs)
                    {
                        // History subfolders are named after the system, as ArchiveTicket builds
                        // them. The Reportes folder and any unknown name fail this match and are
                        // skipped.
                        string systemNameFolder = Path.GetFileName(dir);
                        bool isConfigured = false;
                        foreach (var f in ConfigManager.Current.WatchedFolders)
                        {
                            if (f != null && string.Equals(f.SystemName, systemNameFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                isConfigured = true;
                                break;
                            }
                        }
                        if (!isConfigured) continue;

                        string[] anulFiles = Directory.GetFiles(dir, "*.anulado");
                        foreach (string anulFile in anulFiles)
                        {
                            // The key has no timestamp or length, so each history annulment path
                            // is sent at most once per process run.
                            string key = "ANUL_" + anulFile;
                            bool alreadyChecked = false;
                            // A cheap check before reading the file; the real claim happens again
                            // under the lock below.
                            lock (LockObj) { if (ProcessedFiles.Contains(key)) alreadyChecked = true; }

                            if (!alreadyChecked)
                            {
                                try
                                {
                                    string rawContent, invalidReason;
                                    bool retry;
                                    // On an unstable or failed read the file is not marked, so a
                                    // later scan tries again.
                                    if (!TicketCaptureGuard.TryReadStable(anulFile, out rawContent, out invalidReason, out retry))
                                        continue;
                                    TicketInfo info = TicketParser.ParseContent(anulFile, systemNameFolder, rawContent);
                                    invalidReason = TicketCaptureGuard.InvalidReason(info);
                                    if (invalidReason != null) continue;
                                    lock (LockObj)
                                    {
                                        // Re-checked inside the lock so that, if two code paths
                                        // reach the same file, only one enqueues it. Here continue
                                        // also leaves the lock.
                                        if (ProcessedFiles.Contains(key)) continue;
                                        ProcessedFiles.Add(key);
                                    }
                                    // The flag is set after validation, so InvalidReason is judged
                                    // on the parsed content alone.
                                    info.Anulado = true;
                                    CloudSyncService.EnqueueTicket(info);
                                }
                                catch (Exception ex)
                                {
                                    Log("Anulacion historica no verificada: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error vigilando carpetas originales: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        /// <summary>
        /// Handles an annulment file by reading it stably, parsing it, validating it, flagging it
        /// annulled, queuing it for sync and raising OnTicketProcessed. Paths without the .anulado
        /// extension are ignored, and every failure is logged, not thrown.
        /// </summary>
        private static void HandleFileRenamed(string fullPath, string systemName)
        {
            if (fullPath.EndsWith(".anulado", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string rawContent, invalidReason;
                    bool retry;
                    if (!TicketCaptureGuard.TryReadStable(fullPath, out rawContent, out invalidReason, out retry))
                        return;
                    TicketInfo info = TicketParser.ParseContent(fullPath, systemName, rawContent);
                    invalidReason = TicketCaptureGuard.InvalidReason(info);
                    if (invalidReason != null)
                    {
                        Log("Anulacion no verificada: " + invalidReason);
                        return;
                    }
                    info.Anulado = true;
                    // Sube la actualización a la nube y actualiza bd local
                    CloudSyncService.EnqueueTicket(info);
                    Log("Ticket Anulado detectado: " + info.Serial + " (" + systemName + ")");
                    if (OnTicketProcessed != null) OnTicketProcessed(info);
                }
                catch (Exception ex) { Log("Error verificando anulacion: " + ex.Message); }
            }
        }

        /// <summary>
        /// Processes one candidate file. It confirms the folder and system match the config, skips
        /// empty or old files and files already seen, reads stably, then handles the ticket.
        /// Reports are printed and copied aside. Other tickets are archived, printed and synced.
        /// </summary>
        private static void HandleFileDetected(string fullPath, string systemName)
        {
            bool belongsToConfiguredFolder = false;
            foreach (var folder in ConfigManager.Current.WatchedFolders)
            {
                if (folder != null &&
                    string.Equals(folder.SystemName, systemName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetDirectoryName(fullPath), folder.FolderPath, StringComparison.OrdinalIgnoreCase))
                {
                    belongsToConfiguredFolder = true;
                    break;
                }
            }
            if (!belongsToConfiguredFolder || !File.Exists(fullPath)) return;

            string ext = Path.GetExtension(fullPath).ToLower();
            if (ext != ".txt" && ext != ".anulado") return;

            FileInfo fi = new FileInfo(fullPath);
            // Empty files are skipped without being marked, so they are checked again once the
            // writer fills them.
            if (fi.Length == 0) return;
            // Files last written before today, in local time, are ignored and not marked, so old
            // leftovers never print.
            if (fi.LastWriteTime.Date < DateTime.Today) return;
            string key = string.Format("{0}_{1}_{2}", fullPath.ToLower(), fi.LastWriteTimeUtc.Ticks, fi.Length);

            lock (LockObj)
            {
                if (ProcessedFiles.Contains(key)) return;
            }

            string rawContent, invalidReason;
            bool retry;
            // When retry is true nothing is marked and the next poll retries. When it is false the
            // current signature is recorded so the same bad content is logged once, and a later
            // write with a new signature is evaluated fresh.
            if (!TicketCaptureGuard.TryReadStable(fullPath, out rawContent, out invalidReason, out retry))
            {
                if (!retry)
                {
                    // La firma cambiará cuando el emisor termine de escribir.
                    // Marcarla evita spam si este mismo contenido incompleto
                    // permanece durante varios ciclos.
                    lock (LockObj)
                    {
                        ProcessedFiles.Add(key);
                    }
                    Log("Captura omitida de " + systemName + " (" + fi.Name + "): " + invalidReason);
                }
                return;
            }

            try
            {
                // Re-verificar metadatos después de leer para evitar procesar
                // una escritura parcial o reemplazada.
                FileInfo fiReal = new FileInfo(fullPath);
                // If the write time or length moved during the read, the content may be partial.
                // Returning without marking lets the next poll handle the new signature.
                if (fiReal.LastWriteTimeUtc.Ticks != fi.LastWriteTimeUtc.Ticks || fiReal.Length != fi.Length) return;

                // Re-verificar bajo lock si otro hilo ya procesó este archivo mientras se leía.
                lock (LockObj)
                {
                    if (ProcessedFiles.Contains(key)) return;
                }

                TicketInfo info = TicketParser.ParseContent(fullPath, systemName, rawContent);

                // Marked before validation and the report and date checks, so a rejected or
                // skipped ticket is logged at most once for this signature.
                lock (LockObj)
                {
                    ProcessedFiles.Add(key);
                }

                string originalRejection = TicketCaptureGuard.InvalidReason(info);
                if (originalRejection != null)
                {
                    Log("Ticket original omitido de " + systemName + " (" + fi.Name + "): " + originalRejection);
                    return;
                }

                // Reports are printed only in Auto mode with a printer set and never in pilot
                // mode. They are copied into today's Reportes folder and returned before cloud
                // sync and OnTicketProcessed.
                if (info.EsReporte)
                {
                    // Imprimir el reporte en la impresora física si está en modo AUTO
                    if (!Program.IsPilot && ConfigManager.Current.PrintMode == "Auto" && !string.IsNullOrEmpty(ConfigManager.Current.PhysicalPrinter))
                    {
                        try
                        {
                            bool success = RawPrinterHelper.SendStringToPrinter(ConfigManager.Current.PhysicalPrinter, info.Contenido, ConfigManager.Current.CutPaperEnabled, "Reporte " + (info.Sistema ?? "Sistema"));
                            Log(success ? "Reporte enviado a impresora " + ConfigManager.Current.PhysicalPrinter : "Fallo enviando reporte a la impresora.");
                        }
                        catch (Exception ex) { Log("Error imprimiendo reporte físico: " + ex.Message); }
                    }

                    // Guardar en carpeta Reportes para registro
                    try
                    {
                        string todayStr = DateTime.Now.ToString("yyyy-MM-dd");
                        string reportDir = Path.Combine(ConfigManager.Current.HistoryRootPath, todayStr, "Reportes");
                        if (!Directory.Exists(reportDir)) Directory.CreateDirectory(reportDir);
                        // For example, a report from system LOTO at 14:05:09 is saved as
                        // reporte_14-05-09_LOTO.txt. A second report in the same second overwrites
                        // it.
                        string reportFilePath = Path.Combine(reportDir, string.Format("reporte_{0}_{1}.txt", DateTime.Now.ToString("HH-mm-ss"), info.Sistema));
                        File.Copy(fullPath, reportFilePath, true);
                    }
                    catch { }

                    Log("Reporte de sistema detectado y omitido de ventas: " + info.Sistema);
                    return;
                }

                // 2. Filtrar tickets históricos viejos (sólo imprimir / procesar los del día)
                if (!string.IsNullOrEmpty(info.Fecha))
                {
                    // Compared against the local date in yyyy-MM-dd form. A ticket with no Fecha
                    // passes through.
                    if (info.Fecha != DateTime.Today.ToString("yyyy-MM-dd"))
                    {
                        return; // Omitir silenciosamente archivos sin imprimir si son de días anteriores
                    }
                }

                // 3. Archivar una copia en disco duro Histórico antes de imprimir
                string savedHistoryPath = Program.IsPilot ? null : ArchiveTicket(fullPath, systemName, info);
                if (!string.IsNullOrEmpty(savedHistoryPath))
                {
                    info.FilePath = savedHistoryPath;
                }

                // 4. Imprimir inmediatamente en impresora térmica física si está en modo AUTO (nunca un ticket anulado)
                if (!info.Anulado && !Program.IsPilot && ConfigManager.Current.PrintMode == "Auto" && !string.IsNullOrEmpty(ConfigManager.Current.PhysicalPrinter))
                {
                    try
                    {
                        bool success = RawPrinterHelper.SendStringToPrinter(ConfigManager.Current.PhysicalPrinter, info.Contenido, ConfigManager.Current.CutPaperEnabled, "Ticket " + info.Serial);
                        Log(success ? "Ticket enviado a impresora " + ConfigManager.Current.PhysicalPrinter + ": " + info.Serial : "No se pudo enviar el ticket " + info.Serial + " a la impresora.");
                    }
                    catch (Exception ex) { Log("Fallo al imprimir ticket " + info.Serial + ": " + ex.Message); }
                }

                CloudSyncService.EnqueueTicket(info);
                Log(string.Format("Procesado: {0} ({1}) | {2:N2} {3}", info.Serial, systemName, info.MontoTotal, info.Moneda));

                if (OnTicketProcessed != null)
                {
                    // Raised on the timer thread, so subscribers that touch UI must marshal
                    // themselves.
                    OnTicketProcessed(info);
                }
            }
            catch (Exception ex) { Log("Error procesando ticket " + fi.Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Copies the source into HistoryRootPath\yyyy-MM-dd\systemName and returns the new path.
        /// It returns sourceFile unchanged when the system name is not a single plain path segment
        /// or when any step throws.
        /// </summary>
        private static string ArchiveTicket(string sourceFile, string systemName, TicketInfo ticket)
        {
            try
            {
                if (!IsPlainName(systemName)) return sourceFile;
                string todayStr = DateTime.Now.ToString("yyyy-MM-dd"); // ISO format folder for cleaner sorting
                string historyDir = Path.Combine(ConfigManager.Current.HistoryRootPath, todayStr, systemName);
                if (!Directory.Exists(historyDir)) Directory.CreateDirectory(historyDir);

                string fileName = Path.GetFileName(sourceFile);

                // Si el nombre del archivo original es genérico y se repitirá (ej: ticket.txt),
                // lo renombramos en el histórico a {HH-mm-ss}_{Serial}.txt para no sobreescribir historial.
                string targetFileName = fileName;
                if (fileName.Equals("ticket.txt", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("gato.txt", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("lotipos.txt", StringComparison.OrdinalIgnoreCase))
                {
                    // Split on invalid file-name characters followed by Concat drops those
                    // characters. At 14:05:09 with serial "A/12", the target becomes
                    // 14-05-09_A12.txt. A null serial gives 14-05-09_.txt.
                    string serialPart = string.Concat((ticket.Serial ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
                    targetFileName = string.Format("{0}_{1}.txt", DateTime.Now.ToString("HH-mm-ss"), serialPart);
                }

                string dest = Path.Combine(historyDir, targetFileName);

                // When the source already sits at the target path, the copy and image rendering
                // are skipped and that path is returned.
                if (!sourceFile.Equals(dest, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(sourceFile, dest, true);

                    // Generar imagen JPG de alta calidad del ticket en el histórico para visualización en la web/móvil
                    try
                    {
                        // The JPG sits next to the archived text with the same base name.
                        // Rendering or saving errors are swallowed, so the archive copy stands
                        // even without an image.
                        using (var img = TicketViewerForm.RenderTicketToImage(ticket.Contenido))
                        {
                            if (img != null)
                            {
                                string jpgPath = Path.ChangeExtension(dest, ".jpg");
                                img.Save(jpgPath, ImageFormat.Jpeg);
                            }
                        }
                    }
                    catch { }
                }

                return dest;
            }
            catch { return sourceFile; }
        }

        /// <summary>
        /// Handles ticket text supplied directly by a caller instead of by a watched file. It
        /// returns the built TicketInfo, a report-only TicketInfo for reports, or null for empty
        /// input, an unusable system name, a rejected ticket or an exception. Unlike the folder
        /// path, it prints whenever a printer is known, whatever PrintMode or pilot mode say.
        /// </summary>
        public static TicketInfo ProcessDirectTicket(string rawContent, string requestedSystem = null, string targetPrinter = null, string forcedCurrency = null)
        {
            if (string.IsNullOrEmpty(rawContent)) return null;
            try
            {
                // Line endings are normalised to \n before detection and parsing, so CRLF and lone
                // CR input parse the same.
                string cleanContent = rawContent.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
                // "AUTO" or an empty value means detect the system from the content. Otherwise the
                // given name is trimmed and upper-cased, for example " loto " becomes "LOTO".
                string sysName = (!string.IsNullOrEmpty(requestedSystem) && requestedSystem != "AUTO")
                    ? requestedSystem.Trim().ToUpper()
                    : TicketParser.DetectSystem(cleanContent);

                // The system name becomes a folder name under the virtual and history roots, so it
                // must be a single valid path segment.
                if (!IsPlainName(sysName))
                {
                    Log("Ticket recibido por navegador con sistema no válido: " + sysName);
                    return null;
                }

                string finalPrinter = !string.IsNullOrEmpty(targetPrinter) ? targetPrinter : ConfigManager.Current.PhysicalPrinter;

                // Detectar si es un reporte analítico del sistema de ventas
                bool isReport = TicketParser.IsReport(cleanContent);
                if (isReport)
                {
                    // 1. Imprimir de inmediato el reporte en la impresora local si se especificó o está configurada
                    if (!string.IsNullOrEmpty(finalPrinter))
                    {
                        try
                        {
                            bool printed = RawPrinterHelper.SendStringToPrinter(finalPrinter, cleanContent, ConfigManager.Current.CutPaperEnabled, "Reporte Web " + sysName);
                            Log((printed ? "Reporte Web impreso en " : "No se pudo imprimir el reporte web en ") + finalPrinter + " (" + sysName + ")");
                        }
                        catch (Exception ex) { Log("Error imprimiendo reporte web: " + ex.Message); }
                    }

                    // 2. Guardar en carpeta Reportes histórico
                    try
                    {
                        string todayStr = DateTime.Now.ToString("yyyy-MM-dd");
                        string reportDir = Path.Combine(ConfigManager.Current.HistoryRootPath, todayStr, "Reportes");
                        if (!Directory.Exists(reportDir)) Directory.CreateDirectory(reportDir);
                        string reportFilePath = Path.Combine(reportDir, string.Format("reporte_web_{0}_{1}.txt", DateTime.Now.ToString("HH-mm-ss"), sysName));
                        File.WriteAllText(reportFilePath, cleanContent, System.Text.Encoding.UTF8);
                    }
                    catch { }

                    Log("Reporte Web detectado y omitido de ventas: " + sysName);
                    // Report results carry Serial "REPORTE" and zero amount. They are not queued
                    // for sync and do not raise OnTicketProcessed.
                    return new TicketInfo
                    {
                        EsReporte = true,
                        Contenido = cleanContent,
                        Sistema = sysName,
                        MontoTotal = 0.0,
                        Serial = "REPORTE"
                    };
                }

                TicketInfo info = new TicketInfo
                {
                    Contenido = cleanContent,
                    Sistema = sysName,
                    Serial = TicketParser.ExtractSerial(cleanContent, "web_ticket")
                };

                var amtCurPair = TicketParser.ExtractAmountAndCurrency(cleanContent);
                info.MontoTotal = amtCurPair.Item1;
                // A forced currency other than "AUTO" overrides the parsed one and is upper-cased.
                // The parsed amount is kept either way.
                info.Moneda = (!string.IsNullOrEmpty(forcedCurrency) && forcedCurrency != "AUTO") ? forcedCurrency.Trim().ToUpper() : amtCurPair.Item2;
                info.Jugadas = TicketParser.ExtractPlays(cleanContent);
                // Date and time come from the local clock at receipt, not from the ticket text.
                info.Fecha = DateTime.Today.ToString("yyyy-MM-dd");
                info.Hora = DateTime.Now.ToString("HH:mm:ss");

                string originalRejection = TicketCaptureGuard.InvalidReason(info);
                if (originalRejection != null)
                {
                    Log("Ticket original recibido por navegador, pero rechazado: " + originalRejection);
                    return null;
                }

                // Guardar en C:\TicketsVirtuales\ por si el operador lo requiere como respaldo
                string virtDir = Path.Combine("C:\\TicketsVirtuales", sysName);
                if (!Directory.Exists(virtDir)) Directory.CreateDirectory(virtDir);
                // The millisecond suffix keeps names distinct within a second, for example
                // ticket_web_140509_123.txt.
                string fileName = string.Format("ticket_web_{0}.txt", DateTime.Now.ToString("HHmmss_fff"));
                string fullPath = Path.Combine(virtDir, fileName);

                // If this write fails, ArchiveTicket's copy throws internally and returns this
                // same path, which then becomes FilePath.
                try { File.WriteAllText(fullPath, cleanContent, System.Text.Encoding.UTF8); } catch { }

                // Guardar inmediato en histórico
                string savedHistoryPath = ArchiveTicket(fullPath, sysName, info);
                info.FilePath = !string.IsNullOrEmpty(savedHistoryPath) ? savedHistoryPath : fullPath;

                // Registrar firma en ProcessedFiles
                lock (LockObj)
                {
                    // The signature is recorded so that, if this folder is also watched, the poll
                    // does not process the same ticket a second time.
                    try
                    {
                        var fi = new FileInfo(fullPath);
                        string key = string.Format("{0}_{1}_{2}", fullPath.ToLower(), fi.LastWriteTimeUtc.Ticks, fi.Length);
                        ProcessedFiles.Add(key);
                    }
                    catch { }
                }

                // Ejecute la impresión inmediata en la impresora seleccionada
                if (!string.IsNullOrEmpty(finalPrinter))
                {
                    try
                    {
                        bool printed = RawPrinterHelper.SendStringToPrinter(finalPrinter, info.Contenido, ConfigManager.Current.CutPaperEnabled, "Ticket Web " + info.Serial);
                        Log((printed ? "Impreso vía Chrome Web en " : "No se pudo imprimir el ticket web en ") + finalPrinter + ": " + info.Serial);
                    }
                    catch (Exception ex) { Log("Error imprimiendo ticket web en " + finalPrinter + ": " + ex.Message); }
                }

                CloudSyncService.EnqueueTicket(info);
                Log(string.Format("Procesado Web: {0} ({1}) | {2:N2} {3}", info.Serial, sysName, info.MontoTotal, info.Moneda));

                if (OnTicketProcessed != null) OnTicketProcessed(info);
                return info;
            }
            catch (Exception ex) { Log("Error en ProcessDirectTicket: " + ex.Message); return null; }
        }

        /// <summary>
        /// Rejects null, empty, "." and "..", plus any name with characters invalid in a file name,
        /// which includes directory separators, so Path.Combine cannot climb out of or nest below
        /// the intended folder.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
                   name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Prefixes local time as [HH:mm:ss]. Exceptions from subscribers are swallowed so logging
        /// never breaks polling or processing.
        /// </summary>
        private static void Log(string msg)
        {
            if (OnLogMessage != null)
            {
                try { OnLogMessage(string.Format("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss"), msg)); } catch { }
            }
        }
    }
}
