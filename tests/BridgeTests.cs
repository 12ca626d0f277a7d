using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using PrintBridge.Enterprise;
using Xunit;

namespace PrintBridge.Tests
{
    /// <summary>
    /// Shares ConfigManager.Current and the bridge port with CaptureTests, so these tests must not
    /// run alongside them.
    /// </summary>
    [Collection("Serial")]
    public class BridgeTests
    {
        /// <summary>
        /// Sample ticket with a comma decimal total; "5,00" is expected back as monto 5.00.
        /// </summary>
        const string Ticket = "LOTERIA GATO\nTICKET: 990077\n-- GRANJITA 11:00 AM --\n12 - 34 X 2,50\nTOTAL: 5,00\n";

        /// <summary>
        /// Writes raw HTTP over TCP so a test can set Host, Origin, Content-Type and Content-Length
        /// to any value.
        /// </summary>
        static string Send(string method, string path, string body, string host = "127.0.0.1:18181", string token = null,
            string origin = null, string contentType = "application/json", int? length = null)
        {
            HttpBridgeService.Start();
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            StringBuilder req = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: " + host + "\r\n");
            // By default sends the current pairing code. Passing "" sends an empty token, which
            // the "nokey" case relies on.
            req.Append("X-PrintBridge-Token: " + (token ?? HttpBridgeService.GetChromePairingCode()) + "\r\n");
            if (origin != null) req.Append("Origin: " + origin + "\r\n");
            // length replaces only the Content-Length header, so the header can claim more bytes
            // than are sent.
            if (method == "POST") req.Append("Content-Type: " + contentType + "\r\nContent-Length: " + (length ?? data.Length) + "\r\n");
            req.Append("\r\n");
            using (TcpClient client = new TcpClient("127.0.0.1", HttpBridgeService.Port))
            using (NetworkStream s = client.GetStream())
            {
                byte[] head = Encoding.ASCII.GetBytes(req.ToString());
                s.Write(head, 0, head.Length);
                s.Write(data, 0, data.Length);
                // ReadToEnd returns only once the service closes the connection.
                return new StreamReader(s, Encoding.UTF8).ReadToEnd();
            }
        }

        [Fact]
        public void Status_AnswersWithPairingKey()
        {
            ConfigManager.Current = new AppSettings { TerminalName = "CAJA-WEB" };
            string reply = Send("GET", "/status", null, origin: "chrome-extension://abcdefghijklmnopabcdefghijklmnop");
            Assert.StartsWith("HTTP/1.1 200", reply);
            Assert.Contains("\"terminal\":\"CAJA-WEB\"", reply);
            Assert.Contains("Access-Control-Allow-Origin: chrome-extension://abcdefghijklmnopabcdefghijklmnop", reply);
        }

        [Fact]
        public void Print_ValidatesAndArchivesTicket()
        {
            string history = Path.Combine(Path.GetTempPath(), "pb_" + Guid.NewGuid().ToString("N"));
            ConfigManager.Current = new AppSettings { HistoryRootPath = history };
            // Newlines are escaped as \n so the ticket text stays a valid JSON string.
            string reply = Send("POST", "/print", "{\"contenido\":\"" + Ticket.Replace("\n", "\\n") + "\",\"sistema\":\"GATO\"}");
            Assert.StartsWith("HTTP/1.1 200", reply);
            Assert.Contains("\"serial\":\"990077\",\"sistema\":\"GATO\",\"moneda\":\"BS\",\"monto\":5.00", reply);
            // The archived ticket lands in History\<today>\GATO as exactly one .txt.
            Assert.Single(Directory.GetFiles(Path.Combine(history, DateTime.Now.ToString("yyyy-MM-dd"), "GATO"), "*.txt"));
            Directory.Delete(history, true);
        }

        [Theory]
        [InlineData("host", "403", "Host no permitido")]
        [InlineData("origin", "403", "Origen no permitido")]
        [InlineData("nokey", "401", "Vincula esta extension")]
        [InlineData("wrongkey", "401", "Vincula esta extension")]
        [InlineData("notjson", "415", "Solo JSON")]
        [InlineData("empty", "413", "Tamano no permitido")]
        [InlineData("oversized", "413", "Tamano no permitido")]
        [InlineData("notticket", "422", "No se reconoce contenido de ticket")]
        public void Bridge_RefusesBadRequests(string fault, string status, string error)
        {
            string body = "{\"contenido\":\"" + Ticket.Replace("\n", "\\n") + "\"}";
            string reply =
                fault == "host" ? Send("GET", "/status", null, host: "evil.example:18181") :
                fault == "origin" ? Send("GET", "/status", null, origin: "https://evil.example") :
                fault == "nokey" ? Send("GET", "/status", null, token: "") :
                fault == "wrongkey" ? Send("GET", "/status", null, token: new string('A', 43)) :
                fault == "notjson" ? Send("POST", "/print", body, contentType: "text/plain") :
                fault == "empty" ? Send("POST", "/print", "") :
                fault == "oversized" ? Send("POST", "/print", body, length: 131073) :
                Send("POST", "/print", "{\"contenido\":\"hola, esto no es nada que se imprima\"}");
            Assert.StartsWith("HTTP/1.1 " + status, reply);
            Assert.Contains(error, reply);
        }
    }
}
