using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using PrintBridge.Enterprise;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintBridge.Tests
{
    // Servidor central de prueba (tests/App.config apunta ServerUrl al puerto 18765): guarda cada POST recibido.
    public class FakeCloud
    {
        public static readonly FakeCloud Main = new FakeCloud(18765);
        public readonly ConcurrentQueue<string> Posts = new ConcurrentQueue<string>();
        readonly int port;
        HttpListener listener;

        public FakeCloud(int port) { this.port = port; }

        public void Start()
        {
            // A second Start is ignored. Stop clears the field so the listener can be started
            // again.
            if (listener != null) return;
            // The thread keeps its own reference l, so a later Stop or Start does not change which
            // listener it serves.
            HttpListener l = listener = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Once Close is called, GetContext throws. The empty catch ends the thread
                        // that way.
                        HttpListenerContext ctx = l.GetContext();
                        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        {
                            string body = reader.ReadToEnd();
                            // Only POST bodies are kept, but every request gets the success reply.
                            if (ctx.Request.HttpMethod == "POST") Posts.Enqueue(body);
                        }
                        byte[] reply = Encoding.UTF8.GetBytes("{\"status\":\"success\"}");
                        ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener != null) listener.Close();
            listener = null;
        }

        /// <summary>
        /// Polls every 100 ms and returns null on timeout. Posts is never cleared, so each test
        /// uses its own serials to avoid matching earlier tests.
        /// </summary>
        public string WaitForPost(string fragment, int seconds = 25)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                string hit = Posts.FirstOrDefault(p => p.Contains(fragment));
                if (hit != null) return hit;
                Thread.Sleep(100);
            }
            return null;
        }
    }

    // Carpeta vigilada GATO e histórico temporales, con ConfigManager.Current apuntando a ellos.
    public class CaptureSetup : IDisposable
    {
        public readonly string Root, Watch, History, Spool;
        public readonly List<TicketInfo> Raised = new List<TicketInfo>();
        public readonly List<string> Logs = new List<string>();

        public CaptureSetup()
        {
            // A unique temp root per test keeps runs from seeing each other's files.
            Root = Path.Combine(Path.GetTempPath(), "pb_" + Guid.NewGuid().ToString("N"));
            Watch = Path.Combine(Root, "GATO");
            History = Path.Combine(Root, "Historial");
            Spool = Path.Combine(Root, "spool");
            Directory.CreateDirectory(Watch);
            // The printer subfolder has the same name as PhysicalPrinter. Print jobs are read back
            // from Spool\POS-80.
            Directory.CreateDirectory(Path.Combine(Spool, "POS-80"));
            Environment.SetEnvironmentVariable("PRINTBRIDGE_SPOOL_DIR", Spool);
            AppSettings settings = new AppSettings { HistoryRootPath = History, PrintMode = "Auto", PhysicalPrinter = "POS-80", TerminalName = "CAJA-TEST" };
            settings.WatchedFolders = new List<WatchedFolderEntry> { new WatchedFolderEntry("GATO", Watch) };
            ConfigManager.Current = settings;
            // Handlers are attached before Start so no early event is missed. Dispose detaches
            // them because the events are static.
            FolderWatcherService.OnTicketProcessed += OnRaised;
            FolderWatcherService.OnLogMessage += OnLog;
            FolderWatcherService.Start();
        }

        public string Today { get { return Path.Combine(History, DateTime.Now.ToString("yyyy-MM-dd")); } }

        /// <summary>
        /// Events can arrive from watcher threads, so both lists are locked.
        /// </summary>
        void OnRaised(TicketInfo t) { lock (Raised) Raised.Add(t); }
        void OnLog(string m) { lock (Logs) Logs.Add(m); }

        public static string Ticket(string serial, string total, string extra = "")
        {
            // Amounts use comma decimals ("10,00"); a "$ 4.00" total marks a USD ticket.
            return "LOTERIA GATO\nTICKET: " + serial + "\nFECHA: " + DateTime.Now.ToString("dd/MM/yy HH:mm") + "\n" + extra +
                   "-- GRANJITA 11:00 AM --\n12 - 34 X 5,00\nTOTAL: " + total + "\n";
        }

        public TicketInfo WaitRaised(string serial)
        {
            // 150 polls of 100 ms give about 15 s.
            for (int i = 0; i < 150; i++)
            {
                lock (Raised) { TicketInfo t = Raised.FirstOrDefault(x => x.Serial == serial); if (t != null) return t; }
                Thread.Sleep(100);
            }
            return null;
        }

        public string WaitLog(string fragment)
        {
            for (int i = 0; i < 150; i++)
            {
                lock (Logs) { string l = Logs.FirstOrDefault(x => x.Contains(fragment)); if (l != null) return l; }
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            // The watcher is stopped before the folders are deleted. Deletion is best effort.
            FolderWatcherService.Stop();
            FolderWatcherService.OnTicketProcessed -= OnRaised;
            FolderWatcherService.OnLogMessage -= OnLog;
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    [Collection("Serial")]
    public class CaptureTests
    {
        [Fact]
        public void Capture_ParsesArchivesPrintsAndSyncsTicket()
        {
            FakeCloud.Main.Start();
            using (var setup = new CaptureSetup())
            {
                File.WriteAllText(Path.Combine(setup.Watch, "ticket.txt"), CaptureSetup.Ticket("884120", "1.250,50"));
                TicketInfo t = setup.WaitRaised("884120");
                Assert.NotNull(t);
                // "1.250,50" parses to 1250.50: the dot is the thousands separator and the comma
                // the decimal.
                Assert.Equal(1250.50, t.MontoTotal, 2);
                Assert.Equal("BS", t.Moneda);
                Assert.Equal(Path.Combine(setup.Today, "GATO"), Path.GetDirectoryName(t.FilePath));
                Assert.True(File.Exists(Path.ChangeExtension(t.FilePath, ".jpg")));
                // Single also checks that exactly one job was spooled.
                string printed = Encoding.ASCII.GetString(File.ReadAllBytes(Directory.GetFiles(Path.Combine(setup.Spool, "POS-80")).Single()));
                Assert.Contains("TICKET: 884120", printed);
                string post = FakeCloud.Main.WaitForPost("\"serial\":\"884120\"");
                Assert.Contains("\"agencia_nombre\":\"CAJA-TEST\"", post);
                Assert.Contains("\"token\":\"test-token\"", post);
                Assert.Contains("\"monto_total\":1250.50", post);
                Assert.Contains("\"numero\":\"34\"", post);
            }
        }

        [Fact]
        public void Capture_RefusesInvalidPrintsWithLoggedReason()
        {
            using (var setup = new CaptureSetup())
            {
                File.WriteAllText(Path.Combine(setup.Watch, "copia.txt"), CaptureSetup.Ticket("700001", "10,00", "COPIA (NO VALIDO)\n"));
                File.WriteAllText(Path.Combine(setup.Watch, "sinmonto.txt"), CaptureSetup.Ticket("700002", "0,00"));
                File.WriteAllText(Path.Combine(setup.Watch, "provisional.txt"), "LOTERIA GATO\nFECHA: " + DateTime.Now.ToString("dd/MM/yy HH:mm") + "\nTOTAL: 10,00\n");
                File.WriteAllBytes(Path.Combine(setup.Watch, "grafico.txt"), new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31 });
                Assert.NotNull(setup.WaitLog("(copia.txt): La impresión está identificada como COPIA"));
                Assert.NotNull(setup.WaitLog("(sinmonto.txt): No se pudo verificar un importe positivo"));
                Assert.NotNull(setup.WaitLog("(provisional.txt): No se pudo identificar el numero oficial"));
                Assert.NotNull(setup.WaitLog("(grafico.txt): El programa original envio un formato grafico"));
                Assert.Empty(setup.Raised);
                // Refused files create nothing, not even today's history folder.
                Assert.False(Directory.Exists(setup.Today));
            }
        }

        [Fact]
        public void Report_IsSavedUnderReportesAndNeverCountedAsSale()
        {
            using (var setup = new CaptureSetup())
            {
                File.WriteAllText(Path.Combine(setup.Watch, "cierre.txt"), "LOTERIA GATO\nCIERRE DE CAJA\nVENTAS: 150,00\nPREMIOS: 20,00\nSALDO: 130,00\n");
                Assert.NotNull(setup.WaitLog("Reporte de sistema detectado"));
                // Reports are archived under Reportes and still printed, but never raised as
                // tickets.
                Assert.Single(Directory.GetFiles(Path.Combine(setup.Today, "Reportes")));
                Assert.Single(Directory.GetFiles(Path.Combine(setup.Spool, "POS-80")));
                Assert.Empty(setup.Raised);
                Assert.Empty(DailyStatsHelper.GetTodaySummary().LastTickets);
            }
        }

        [Fact]
        public void Voids_InWatchedFolderAndInTodaysHistoryAreRaisedAsVoided()
        {
            FakeCloud.Main.Start();
            using (var setup = new CaptureSetup())
            {
                // A file that arrives already named .anulado is raised as voided and not printed.
                File.WriteAllText(Path.Combine(setup.Watch, "ticket.txt.anulado"), CaptureSetup.Ticket("500100", "20,00"));
                TicketInfo t = setup.WaitRaised("500100");
                Assert.True(t.Anulado);
                Assert.Empty(Directory.GetFiles(Path.Combine(setup.Spool, "POS-80"))); // modo Auto: un anulado no se imprime
                Assert.Contains("\"anulado\":1", FakeCloud.Main.WaitForPost("\"serial\":\"500100\""));

                string historyGato = Path.Combine(setup.Today, "GATO");
                // Today's GATO folder exists from the first ticket. A void written straight into
                // the history must also reach the server.
                File.WriteAllText(Path.Combine(historyGato, "10-00-00_500200.txt.anulado"), CaptureSetup.Ticket("500200", "30,00"));
                Assert.Contains("\"anulado\":1", FakeCloud.Main.WaitForPost("\"serial\":\"500200\""));
            }
        }

        [Fact]
        public void CloudSync_QueueWaitsEncryptedWhileServerIsAwayAndIsSentAfterRestart()
        {
            // With the server down, the send fails and the ticket stays in the stored queue.
            FakeCloud.Main.Stop();
            FakeCloud other = new FakeCloud(18767);
            string config = Path.GetTempFileName();
            AppDomain restarted = null;
            try
            {
                using (var setup = new CaptureSetup())
                {
                    File.WriteAllText(Path.Combine(setup.Watch, "q.txt"), CaptureSetup.Ticket("800001", "12,00"));
                    TicketInfo t = setup.WaitRaised("800001");
                    string stored = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintBridgeEnterprise", "pending_queue.dat"));
                    // The queue file must not hold the path in plain text. Decrypted, it holds
                    // "path|GATO".
                    Assert.DoesNotContain(t.FilePath, stored);
                    Assert.Contains(t.FilePath + "|GATO", CryptoHelper.Decrypt(stored));

                    // Reinicio: otro dominio carga la cola guardada y la envía a otro servidor.
                    other.Start();
                    // A copy of the config with the port swapped, so the new domain sends to
                    // `other` instead of Main.
                    File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("18765", "18767"));
                    AppDomainSetup info = AppDomain.CurrentDomain.SetupInformation;
                    info.ConfigurationFile = config;
                    restarted = AppDomain.CreateDomain("reinicio", null, info);
                    restarted.DoCallBack(CloudSyncService.FlushQueue);
                    Assert.Contains("\"monto_total\":12.00", other.WaitForPost("\"serial\":\"800001\""));
                }
            }
            finally
            {
                // Main is restarted at the end so later tests find the server up.
                if (restarted != null) AppDomain.Unload(restarted);
                other.Stop();
                File.Delete(config);
                FakeCloud.Main.Start();
            }
        }

        [Fact]
        public void CloudSync_ForceSyncResendsTodayButNotTheOriginalOfAPosVoid()
        {
            FakeCloud.Main.Start();
            Func<string, List<string>> posts = serial => FakeCloud.Main.Posts.Where(p => p.Contains("\"serial\":\"" + serial + "\"")).ToList();
            using (var setup = new CaptureSetup())
            {
                File.WriteAllText(Path.Combine(setup.Watch, "ticket.txt"), CaptureSetup.Ticket("900001", "$ 4.00"));
                File.WriteAllText(Path.Combine(setup.Watch, "b.txt"), CaptureSetup.Ticket("900002", "$ 2.00"));
                Assert.NotNull(setup.WaitRaised("900001"));
                Assert.NotNull(FakeCloud.Main.WaitForPost("\"serial\":\"900002\""));
                // Anulación desde el POS: el histórico guarda HH-mm-ss_900001.txt y ticket.txt.anulado.
                File.Move(Path.Combine(setup.Watch, "ticket.txt"), Path.Combine(setup.Watch, "ticket.txt.anulado"));
                // Waits for three posts: the sale, then the void in the watched folder and in the
                // history.
                for (int i = 0; i < 150 && posts("900001").Count < 3; i++) Thread.Sleep(100); // alta, anulación en la carpeta y en el histórico

                CloudSyncService.ForceSyncAllToday(setup.History);
                for (int i = 0; i < 150 && posts("900002").Count < 2; i++) Thread.Sleep(100);
                // Extra time for any surplus resend to arrive, so the count of exactly two also
                // catches duplicates.
                Thread.Sleep(1000);
                Assert.Equal(2, posts("900002").Count);
                // After the forced resend, the last post for 900001 must still be the void, not
                // the original sale.
                Assert.Contains("\"anulado\":1", posts("900001").Last());
            }
        }

        [Fact]
        public void TodaysTotals_LeaveOutVoidedTicketsAndReports()
        {
            using (var setup = new CaptureSetup())
            {
                File.WriteAllText(Path.Combine(setup.Watch, "a.txt"), CaptureSetup.Ticket("600001", "10,00"));
                File.WriteAllText(Path.Combine(setup.Watch, "b.txt"), CaptureSetup.Ticket("600002", "5,50"));
                File.WriteAllText(Path.Combine(setup.Watch, "c.txt"), CaptureSetup.Ticket("600003", "$ 3.00"));
                File.WriteAllText(Path.Combine(setup.Watch, "d.txt"), CaptureSetup.Ticket("600004", "99,00"));
                // A report with no system header line still has to be detected as a report.
                File.WriteAllText(Path.Combine(setup.Watch, "r.txt"), "CUADRE DE CAJA\nVENTAS: 500,00\nSALDO: 500,00\n");
                Assert.NotNull(setup.WaitRaised("600004"));
                Assert.NotNull(setup.WaitRaised("600003"));
                File.Move(Path.Combine(setup.Watch, "d.txt"), Path.Combine(setup.Watch, "d.txt.anulado"));
                Assert.NotNull(setup.WaitLog("Reporte de sistema"));
                // Waits until the void reaches today's history before the totals are read.
                for (int i = 0; i < 100 && !Directory.GetFiles(Path.Combine(setup.Today, "GATO"), "*.anulado").Any(); i++) Thread.Sleep(100);

                DailySummary summary = DailyStatsHelper.GetTodaySummary();
                // 10,00 + 5,50 = 15.50 Bs. The voided 99,00 and the report's 500,00 are left out,
                // and the USD 3.00 is counted apart.
                Assert.Equal(15.50, summary.TotalBs, 2);
                Assert.Equal(3.00, summary.TotalUsd, 2);
                // Voided tickets are still listed, just flagged.
                Assert.Equal(new[] { "600001", "600002", "600003", "600004" }, summary.LastTickets.Select(x => x.Serial).OrderBy(x => x));
                Assert.True(summary.LastTickets.Single(x => x.Serial == "600004").Anulado);
            }
        }
    }
}
