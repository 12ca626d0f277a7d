/*
 * Uploads ticket records to a server over HTTP and keeps a reachability flag. Tickets enter
 * through EnqueueTicket, which adds them to an in-memory queue mirrored to an encrypted file so
 * they survive a restart. FlushQueue drains that queue in order and is triggered after each
 * enqueue and by a timer; it stops at the first send that fails. ForceSyncAllToday instead rescans
 * today's history folder and posts each ticket directly, bypassing the queue. Every network call
 * updates IsOnline through SetOnlineState, and in pilot mode the static constructor and every
 * public entry point return without doing anything.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

namespace PrintBridge.Enterprise
{
    /// <summary>
    /// All state is static, and the static constructor runs on first use of any member, so the
    /// first touch loads the saved queue and starts the timer.
    /// </summary>
    public static class CloudSyncService
    {
        /// <summary>
        /// FIFO of tickets waiting to upload; the head is removed only after it is sent, and
        /// QueueLock guards both the queue and the writing of its file.
        /// </summary>
        private static readonly Queue<TicketInfo> PendingQueue = new Queue<TicketInfo>();
        private static readonly object QueueLock = new object();
        /// <summary>
        /// Kept in a static field so the periodic timer stays referenced for the life of the
        /// process.
        /// </summary>
        private static Timer _flushTimer;

        public static bool IsOnline { get; private set; }

        /// <summary>
        /// Arguments are the ticket, whether the server accepted it, and "OK", "Rechazado" or the
        /// exception message; it is usually raised on thread-pool or timer threads.
        /// </summary>
        public static event Action<TicketInfo, bool, string> OnTicketSynced;
        public static event Action<bool> OnOnlineStateChanged;

        static CloudSyncService()
        {
            if (Program.IsPilot)
            {
                IsOnline = false;
                return;
            }
            // Forzar TLS 1.2 si está disponible
            try
            {
                // If this assignment throws, the empty catch keeps the default protocol settings.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }

            // Restores the queue before the timer exists, so the first flush already sees tickets
            // left over from the previous run.
            LoadOfflineQueue();

            // Iniciar hilo temporizador para reintentar sincronización en segundo plano cada 15 segundos
            _flushTimer = new Timer(FlushQueueCallback, null, 2000, 15000);

            // Asumir en línea inicialmente y hacer un ping de inmediato
            IsOnline = true;
            // IsOnline is set true just before this, so a failed first ping is a real change and
            // raises OnOnlineStateChanged.
            ThreadPool.QueueUserWorkItem(s => PingServer());
        }

        /// <summary>
        /// Envía una solicitud GET simple al servidor para verificar conectividad de red.
        /// </summary>
        public static bool PingServer()
        {
            if (Program.IsPilot) return false;
            try
            {
                string url = CryptoHelper.GetDefaultServerUrl();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // A synchronous call that blocks up to 6 s, which is why callers queue it on the
                // thread pool.
                req.Timeout = 6000;
                req.KeepAlive = false;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Only 2xx and 3xx get here; a 4xx or 5xx makes GetResponse throw, so the
                    // catch below marks the service offline.
                    bool success = ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 400);
                    SetOnlineState(success);
                    return success;
                }
            }
            catch
            {
                SetOnlineState(false);
                return false;
            }
        }

        /// <summary>
        /// Encola un ticket nuevo para envío en tiempo real y persistencia.
        /// </summary>
        public static void EnqueueTicket(TicketInfo ticket)
        {
            if (Program.IsPilot) return;
            // Report tickets never enter the queue.
            if (ticket == null || ticket.EsReporte) return;

            lock (QueueLock)
            {
                // The file is rewritten under the same lock as the enqueue, so disk and memory
                // hold the same items.
                PendingQueue.Enqueue(ticket);
                SaveOfflineQueue();
            }

            // Disparar subida inmediata en segundo plano sin bloquear la grabación local
            ThreadPool.QueueUserWorkItem(state => FlushQueue());
        }

        /// <summary>
        /// Escanea el directorio histórico de hoy y fuerza la subida de todos los tickets locales que no sean reportes.
        /// </summary>
        public static void ForceSyncAllToday(string historyRoot)
        {
            // Runs on the thread pool and reads historyRoot\<local date as
            // yyyy-MM-dd>\<system>\*.txt, treating each subfolder name as the system name.
            if (Program.IsPilot) return;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try {
                    string todayStr = DateTime.Now.ToString("yyyy-MM-dd");
                    string todayDir = Path.Combine(historyRoot, todayStr);
                    if (!Directory.Exists(todayDir)) return;

                    bool allSynced = true;
                    // Una copia anulada del mismo ticket (anulación desde el POS) impide subir el original como vendido.
                    HashSet<string> voided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The whole day is read first, so a voided copy that appears in any folder
                    // blocks its original, matched on "Sistema|Serial" ignoring case.
                    foreach (TicketInfo v in DailyStatsHelper.ReadHistoryDay(todayDir))
                        if (v.Anulado) voided.Add(v.Sistema + "|" + v.Serial);
                    string[] dirs = Directory.GetDirectories(todayDir);
                    foreach (string dir in dirs)
                    {
                        string sysName = Path.GetFileName(dir);
                        if (sysName.Equals("Reportes", StringComparison.OrdinalIgnoreCase)) continue;

                        string[] files = Directory.GetFiles(dir, "*.txt");
                        foreach (string file in files)
                        {
                            try
                            {
                                TicketInfo t = TicketParser.ParseFile(file, sysName);
                                // These tickets are posted directly and never queued or persisted,
                                // so a failure here is not retried unless this method is run
                                // again.
                                if (!t.EsReporte && !TicketParser.IsReport(t.Contenido) && !voided.Contains(t.Sistema + "|" + t.Serial))
                                {
                                    // One failure keeps allSynced false; if every send succeeds,
                                    // or no ticket needed sending, the service is marked online at
                                    // the end.
                                    if (!SyncSingleTicketDirect(t)) allSynced = false;
                                    Thread.Sleep(50); // Pequeña pausa para no saturar el servidor
                                }
                            }
                            catch { } // Un archivo ilegible no detiene la subida de los demás
                        }
                    }
                    if (allSynced) SetOnlineState(true);
                } catch { }
            });
        }

        /// <summary>
        /// Timer callback: first fires 2 s after startup, then every 15 s.
        /// </summary>
        private static void FlushQueueCallback(object state)
        {
            FlushQueue();
        }

        /// <summary>
        /// 0 when idle, 1 while a flush runs; changed only through Interlocked.
        /// </summary>
        private static int _isFlushing = 0;

        public static void FlushQueue()
        {
            if (Program.IsPilot) return;
            // Atomically sets the flag from 0 to 1. A timer tick that overlaps a flush started by
            // EnqueueTicket returns at once, and the running loop picks up the new ticket because
            // it peeks again each round.
            if (Interlocked.CompareExchange(ref _isFlushing, 1, 0) != 0) return; // Evita sincronizaciones duplicadas simultáneas

            try
            {
                // Verificar primero si hay tickets pendientes en cola
                lock (QueueLock)
                {
                    // With nothing to send, the tick still refreshes IsOnline by queuing a ping.
                    if (PendingQueue.Count == 0)
                    {
                        // Cola vacía: Solo hacer ping de verificación y salir
                        ThreadPool.QueueUserWorkItem(s => PingServer());
                        return;
                    }
                }

                // Peek instead of Dequeue keeps the ticket queued, and in the file, while the
                // network call is in progress, so it is not lost if the process stops mid-upload.
                while (true)
                {
                    TicketInfo candidate = null;
                    lock (QueueLock)
                    {
                        if (PendingQueue.Count > 0)
                            candidate = PendingQueue.Peek();
                    }

                    if (candidate == null)
                        break;

                    // Sent outside the lock so EnqueueTicket is not blocked for up to the 8 s
                    // request timeout.
                    bool success = SyncSingleTicketDirect(candidate);
                    if (success)
                    {
                        lock (QueueLock)
                        {
                            // Only this loop removes items, and the flag allows one loop at a
                            // time, so the head is still the candidate that was just sent.
                            if (PendingQueue.Count > 0)
                                PendingQueue.Dequeue();
                            SaveOfflineQueue();
                        }
                    }
                    else
                    {
                        // Fallo de conectividad, detener los reintentos en el loop
                        SetOnlineState(false);
                        // Stops at the first failure so order is kept; the same ticket is retried
                        // on the next tick.
                        break;
                    }
                }
            }
            catch
            {
                SetOnlineState(false);
            }
            finally
            {
                Interlocked.Exchange(ref _isFlushing, 0);
            }
        }

        /// <summary>
        /// Raises OnOnlineStateChanged only on an actual transition, and swallows handler
        /// exceptions so they cannot abort a flush.
        /// </summary>
        private static void SetOnlineState(bool online)
        {
            if (IsOnline != online)
            {
                IsOnline = online;
                if (OnOnlineStateChanged != null)
                {
                    try { OnOnlineStateChanged(online); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true whenever the server answered with a non-error status, even if the body
        /// reports a rejection; it returns false only when the request throws, such as on a
        /// timeout, a DNS failure or a 4xx or 5xx status.
        /// </summary>
        private static bool SyncSingleTicketDirect(TicketInfo ticket)
        {
            try
            {
                string url = CryptoHelper.GetDefaultServerUrl();
                string token = CryptoHelper.GetDefaultApiToken();
                // Read on every call, so renaming the terminal affects the next upload.
                string agency = ConfigManager.Current.TerminalName;

                string json = BuildJson(ticket, agency, token);
                byte[] jsonBytes = Encoding.UTF8.GetBytes(json);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // This is the length in UTF-8 bytes, not characters; "ñ" counts as 2.
                req.ContentLength = jsonBytes.Length;
                req.Timeout = 8000; // 8 segundos tolerancia de red
                req.KeepAlive = false;

                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(jsonBytes, 0, jsonBytes.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string res = reader.ReadToEnd();
                    // Substring matching accepts the status with or without a space after the
                    // colon, and treats "Ticket ya existe" as success so a repeated upload of an
                    // already stored ticket is not reported as rejected.
                    bool success = res.Contains("\"status\":\"success\"") ||
                                   res.Contains("\"status\": \"success\"") ||
                                   res.Contains("Ticket ya existe");

                    SetOnlineState(true);

                    if (OnTicketSynced != null)
                        OnTicketSynced(ticket, success, success ? "OK" : "Rechazado");

                    return true; // Siempre marcar como sincronizado para no bloquear la cola
                }
            }
            catch (Exception ex)
            {
                SetOnlineState(false);
                if (OnTicketSynced != null)
                    OnTicketSynced(ticket, false, ex.Message);
                return false;
            }
        }

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == 127)
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the JSON by hand with a fixed field order; every string goes through EscapeJson,
        /// and a null Jugadas list still yields an empty array.
        /// </summary>
        private static string BuildJson(TicketInfo t, string agency, string token)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"agencia_nombre\":\"{0}\",", EscapeJson(agency));
            sb.AppendFormat("\"token\":\"{0}\",", EscapeJson(token));
            sb.AppendFormat("\"serial\":\"{0}\",", EscapeJson(t.Serial));
            sb.AppendFormat("\"fecha\":\"{0}\",", EscapeJson(t.Fecha));
            sb.AppendFormat("\"hora\":\"{0}\",", EscapeJson(t.Hora));
            sb.AppendFormat("\"sistema\":\"{0}\",", EscapeJson(t.Sistema));
            // InvariantCulture keeps a dot as the decimal separator, so 1500.5 is written as
            // 1500.50 even on a culture that uses commas, which would otherwise break the JSON.
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"monto_total\":{0:F2},", t.MontoTotal);
            sb.AppendFormat("\"moneda\":\"{0}\",", EscapeJson(t.Moneda));
            // Written as the number 1 or 0, not as true or false.
            sb.AppendFormat("\"anulado\":{0},", t.Anulado ? 1 : 0);
            sb.AppendFormat("\"contenido\":\"{0}\",", EscapeJson(t.Contenido));
            sb.Append("\"jugadas\":[");
            if (t.Jugadas != null && t.Jugadas.Count > 0)
            {
                for (int i = 0; i < t.Jugadas.Count; i++)
                {
                    TicketPlay p = t.Jugadas[i];
                    sb.Append("{");
                    sb.AppendFormat("\"loteria\":\"{0}\",", EscapeJson(p.Loteria));
                    sb.AppendFormat("\"numero\":\"{0}\",", EscapeJson(p.Numero));
                    sb.AppendFormat(CultureInfo.InvariantCulture, "\"monto\":{0:F2}", p.Monto);
                    sb.Append("}");
                    // The comma goes between items only, never after the last one.
                    if (i < t.Jugadas.Count - 1) sb.Append(",");
                }
            }
            sb.Append("]");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Each ticket is stored as one "FilePath|Sistema" line, and LoadOfflineQueue rebuilds the
        /// ticket by parsing that file again. Both callers hold QueueLock, and the whole file is
        /// rewritten each time.
        /// </summary>
        private static void SaveOfflineQueue()
        {
            try
            {
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintBridgeEnterprise");
                string filePath = Path.Combine(dataDir, "pending_queue.dat");

                if (!Directory.Exists(dataDir))
                    Directory.CreateDirectory(dataDir);

                StringBuilder sb = new StringBuilder();
                foreach (TicketInfo t in PendingQueue)
                {
                    sb.AppendLine(t.FilePath + "|" + t.Sistema);
                }

                string plainText = sb.ToString();
                string encryptedText = CryptoHelper.Encrypt(plainText);
                // Failures are swallowed, so the queue stays in memory and the next successful
                // save writes it again.
                File.WriteAllText(filePath, encryptedText, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Runs only from the static constructor, before the timer starts, so it fills PendingQueue
        /// without taking the lock.
        /// </summary>
        private static void LoadOfflineQueue()
        {
            try
            {
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintBridgeEnterprise", "pending_queue.dat");
                if (File.Exists(filePath))
                {
                    string encryptedContent = File.ReadAllText(filePath, Encoding.UTF8);
                    // If decryption throws, the outer catch leaves the queue empty.
                    string plainText = CryptoHelper.Decrypt(encryptedContent);

                    if (!string.IsNullOrEmpty(plainText))
                    {
                        string[] lines = plainText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines)
                        {
                            string[] parts = line.Split('|');
                            if (parts.Length >= 2)
                            {
                                string fp = parts[0];
                                string sys = parts[1];
                                // Entries whose file no longer exists are dropped without notice.
                                if (File.Exists(fp))
                                {
                                    try
                                    {
                                        TicketInfo t = TicketParser.ParseFile(fp, sys);
                                        PendingQueue.Enqueue(t);
                                    }
                                    catch { } // Un ticket ilegible no descarta el resto de la cola
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
