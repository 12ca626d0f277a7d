/*
 * Runs a loopback-only HTTP/1.1 listener that lets a browser extension check status, list printers
 * and submit ticket text for printing. Start loads or creates a 32-byte per-user key. A background
 * thread then accepts connections and hands each one to the thread pool, with at most eight
 * handled at once. Handle parses one request per connection and checks client address, Host,
 * Origin and the pairing token in that order before routing to /status, /printers or /print. The
 * pairing code shown to the user is that key in URL-safe Base64, and the extension must send it
 * back in X-PrintBridge-Token.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Globalization;
namespace PrintBridge.Enterprise {
public static class HttpBridgeService {
 /// <summary>
 /// Also part of the only Host header values Handle accepts, so changing it changes which Host
 /// strings are allowed.
 /// </summary>
 public const int Port=18181;
 /// <summary>
 /// Headers are read up to 16384 bytes, and a Content-Length above 131072 is refused with 413.
 /// </summary>
 const int MaxHeader=16384,MaxBody=131072;
 /// <summary>
 /// _running is set by Start and Stop and read by the accept thread, hence volatile.
 /// </summary>
 static TcpListener _listener;static Thread _thread;static volatile bool _running;
 /// <summary>
 /// _secret caches the clear key after the first load, and SecretLock serializes loading and
 /// creation.
 /// </summary>
 static byte[] _secret;static readonly object SecretLock=new object();
 /// <summary>
 /// AcceptLoop takes a slot without waiting, and each worker returns it when done.
 /// </summary>
 static readonly SemaphoreSlim Slots=new SemaphoreSlim(8,8);
 public static bool IsRunning{get{return _running;}}
 static string SecretFile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrintBridgeEnterprise","chrome_link.dpapi");}}
 /// <summary>
 /// The 32 key bytes encode to 44 Base64 characters ending in one '='. Trimming it and swapping '+'
 /// and '/' gives a 43-character URL-safe code, inside the 40 to 64 range ValidToken accepts.
 /// </summary>
 public static string GetChromePairingCode(){
  byte[] s=LoadOrCreateSecret();
  return Convert.ToBase64String(s).TrimEnd('=').Replace('+','-').Replace('/','_'); }
 /// <summary>
 /// Returns a copy each time, so callers cannot alter the cached key. The file holds the key
 /// wrapped with DPAPI for the current Windows user, so another account cannot unwrap it.
 /// </summary>
 static byte[] LoadOrCreateSecret(){
  lock(SecretLock){
   if(_secret!=null)return (byte[])_secret.Clone();
   string path=SecretFile;
   if(File.Exists(path)){
    byte[] wrapped=File.ReadAllBytes(path);
    byte[] clear=ProtectedData.Unprotect(wrapped,null,DataProtectionScope.CurrentUser);
    // A wrong length throws instead of making a new key, so an existing pairing is never silently
    // replaced.
    if(clear.Length!=32)throw new InvalidDataException("Clave local invalida. No se regenera automaticamente.");
    _secret=clear;return (byte[])_secret.Clone();
   }
   string dir=Path.GetDirectoryName(path);Directory.CreateDirectory(dir);
   byte[] generated=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(generated);
   byte[] toStore=ProtectedData.Protect(generated,null,DataProtectionScope.CurrentUser);
   // CreateNew fails if the file already exists, so a stored key is never overwritten. Flush(true)
   // pushes the bytes to disk before the key is used.
   using(var fs=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(toStore,0,toStore.Length);fs.Flush(true);}
   _secret=generated;return (byte[])_secret.Clone();
  }
 }
 public static void Start(){
  if(_running)return;
  // Loading the key first means an unreadable key file throws here and the listener never opens.
  // Binding to loopback keeps the port off other interfaces, and 16 is the pending-connection
  // backlog.
  try{LoadOrCreateSecret();_listener=new TcpListener(IPAddress.Loopback,Port);_listener.Start(16);_running=true;
  _thread=new Thread(AcceptLoop);_thread.IsBackground=true;_thread.Name="PrintBridgeLocalChrome";_thread.Start();}
  catch{_running=false;try{if(_listener!=null)_listener.Stop();}catch{}}
 }
 /// <summary>
 /// Stopping the listener makes the blocked AcceptTcpClient throw, and AcceptLoop then exits
 /// because _running is already false.
 /// </summary>
 public static void Stop(){_running=false;try{if(_listener!=null)_listener.Stop();}catch{}}
 static void AcceptLoop(){
  // When all eight slots are busy, the connection is closed at once rather than queued. The slot
  // is released in finally even if Handle throws.
  while(_running){try{var c=_listener.AcceptTcpClient();if(!Slots.Wait(0)){c.Close();continue;}ThreadPool.QueueUserWorkItem(o=>{
  try{Handle((TcpClient)o);}finally{Slots.Release();}},c);}
  catch(SocketException){if(!_running)break;}
  catch(ObjectDisposedException){break;}catch{if(!_running)break;}}}
 static void Handle(TcpClient client) {
  using(client) {
   // Failures outside the stream block get a best-effort 400, sent only while the socket is still
   // connected.
   try{
   client.ReceiveTimeout=5000;client.SendTimeout=5000;
   var remote=client.Client.RemoteEndPoint as IPEndPoint;
   // Drops, with no reply, any connection whose remote address is not loopback.
   if(remote==null||!IPAddress.IsLoopback(remote.Address))return;
   using(var s=client.GetStream()) { try {
    // A request without a blank line ending its headers within 16384 bytes is dropped without a
    // reply.
    byte[] h=ReadHeaders(s,MaxHeader);int hend=FindEnd(h);if(hend<0)return;
    string raw=Encoding.ASCII.GetString(h,0,hend);string[] lines=raw.Split(new[]{"\r\n"},StringSplitOptions.None);
    // The request line must have exactly three space-separated parts, e.g. "GET /status HTTP/1.1";
    // anything else is dropped.
    if(lines.Length<2)return;string[] first=lines[0].Split(' ');if(first.Length!=3||!first[2].StartsWith("HTTP/1."))return;
    string method=first[0],path=first[1];var headers=ParseHeaders(lines);
    string host=Get(headers,"Host");if(!host.Equals("127.0.0.1:"+Port,StringComparison.OrdinalIgnoreCase)&&!host.Equals("localhost:"+Port,StringComparison.OrdinalIgnoreCase)){Reply(s,403,Error("Host no permitido"),null);return;}
    string origin=Get(headers,"Origin");
    if(origin.Length>0&&!Regex.IsMatch(origin,"^chrome-extension://[a-p]{32}$",RegexOptions.CultureInvariant)){Reply(s,403,Error("Origen no permitido"),null);return;}
    // Preflight is answered before the token check, since browsers send preflights without custom
    // headers, but it still requires an Origin.
    if(method=="OPTIONS"){if(origin.Length==0){Reply(s,403,Error("Origen requerido"),null);return;}Reply(s,204,"",origin);return;}
    if(method!="GET"&&method!="POST"){Reply(s,405,Error("Metodo no permitido"),origin);return;}
    if(!ValidToken(Get(headers,"X-PrintBridge-Token"))){Reply(s,401,Error("Vincula esta extension con PrintBridge desde el boton Vincular Chrome."),origin);return;}
    if(method=="GET" && (path=="/status" || path=="/")){Reply(s,200,"{\"success\":true,\"status\":\"online\",\"terminal\":\""+Escape(ConfigManager.Current.TerminalName)+"\",\"version\":\"2.7.3\"}",origin);return;}
    if(method=="GET" && path=="/printers"){
     var sb=new StringBuilder("{\"success\":true,\"default_printer\":\"");sb.Append(Escape(ConfigManager.Current.PhysicalPrinter??""));
     sb.Append("\",\"printers\":[");bool firstPrinter=true;
     foreach(string p in PrinterSettings.InstalledPrinters){if(!firstPrinter)sb.Append(',');firstPrinter=false;sb.Append('"').Append(Escape(p)).Append('"');}
     sb.Append("]}");Reply(s,200,sb.ToString(),origin);return;
    }
    if(method!="POST" || path != "/print"){Reply(s,404,Error("Ruta no encontrada"),origin);return;}
    // IndexOf must return 0, so the value has to begin with application/json; "text/plain;
    // application/json" is refused.
    if(Get(headers,"Content-Type").IndexOf("application/json",StringComparison.OrdinalIgnoreCase)!=0){Reply(s,415,Error("Solo JSON"),origin);return;}
    // Only Content-Length framing is handled, so any Transfer-Encoding is refused.
    if(Get(headers,"Transfer-Encoding").Length>0){Reply(s,400,Error("Transfer-Encoding no permitido"),origin);return;}
    int length;if(!int.TryParse(Get(headers,"Content-Length"),out length)||length<=0||length>MaxBody){Reply(s,413,Error("Tamano no permitido"),origin);return;}
    // hend+4 skips the CRLFCRLF, and ReadBody reuses any body bytes that arrived with the headers.
    byte[] body=ReadBody(s,h,hend+4,length);if(body==null){Reply(s,400,Error("Cuerpo incompleto"),origin);return;}
    JavaScriptSerializer ser=new JavaScriptSerializer();ser.MaxJsonLength=MaxBody;
    Dictionary<string,object> obj=ser.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body));
    if(obj==null){Reply(s,400,Error("JSON invalido"),origin);return;}
    // Fields are tried in the order contenido, texto, ticket. A missing or non-string field counts
    // as empty.
    string contenido=ReadField(obj,"contenido");if(contenido.Length==0)contenido=ReadField(obj,"texto");if(contenido.Length==0)contenido=ReadField(obj,"ticket");
    if(contenido.Length<20||contenido.Length>100000||contenido.IndexOf('\0')>=0){Reply(s,400,Error("Ticket vacio o excedido"),origin);return;}
    if(!Regex.IsMatch(contenido,"(?i)(TICKET|REGISTRO|TOTAL|MONTO|APUESTA)")){Reply(s,422,Error("No se reconoce contenido de ticket"),origin);return;}
    string sistema=ReadField(obj,"sistema");string impresora=ReadField(obj,"impresora");string moneda=ReadField(obj,"moneda");
    if(sistema.Length>64||impresora.Length>200||moneda.Length>8){Reply(s,400,Error("Parametros invalidos"),origin);return;}
    TicketInfo info=FolderWatcherService.ProcessDirectTicket(contenido,sistema,impresora,moneda);
    if(info==null){Reply(s,422,Error("No se pudo validar el ticket"),origin);return;}
    // The amount is written with two decimals in invariant culture, e.g. 12.5 becomes 12.50
    // whatever the system locale.
    var reply=new StringBuilder("{\"success\":true,\"serial\":\"");reply.Append(Escape(info.Serial)).Append("\",\"sistema\":\"").Append(Escape(info.Sistema)).Append("\",\"moneda\":\"").Append(Escape(info.Moneda)).Append("\",\"monto\":").Append(info.MontoTotal.ToString("F2",CultureInfo.InvariantCulture)).Append('}');
    Reply(s,200,reply.ToString(),origin);
   } catch(Exception) { Reply(s,400,Error("Solicitud no valida"),null); } // antes de cerrar el flujo, que cierra el socket
   }
   } catch(Exception) { try { if(client.Connected) Reply(client.GetStream(),400,Error("Solicitud no valida"),null); } catch { } }
  }
 }
 /// <summary>
 /// Skips the request line at index 0 and ignores lines with no colon or a leading colon. Names
 /// compare case-insensitively, and a repeated name throws, which Handle answers with 400.
 /// </summary>
 static Dictionary<string,string> ParseHeaders(string[] lines){var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);for(int i=1;i<lines.Length;i++){int c=lines[i].IndexOf(':');if(c>0){string name=lines[i].Substring(0,c).Trim();if(d.ContainsKey(name))throw new InvalidDataException("Cabecera duplicada");d[name]=lines[i].Substring(c+1).Trim();}}return d;}
 static string Get(Dictionary<string,string> h,string name){string v;return h.TryGetValue(name,out v)?v:"";}
 /// <summary>
 /// The length check comes first, so the modulo below never divides by zero. The loop always walks
 /// the whole expected code and ORs each byte difference, plus the length difference, into diff.
 /// For example, a 44-character token gives 43^44=7, so it fails even if its first 43 characters
 /// match.
 /// </summary>
 static bool ValidToken(string incoming){
  if(incoming.Length<40||incoming.Length>64)return false;
  var expected=Encoding.ASCII.GetBytes(GetChromePairingCode());var got=Encoding.ASCII.GetBytes(incoming);
  int diff=expected.Length^got.Length;
  for(int i=0;i<expected.Length;i++)diff|=expected[i]^got[i%got.Length];
  return diff==0;
 }
 /// <summary>
 /// Reads chunks of at most 4096 bytes, never past cap, and stops at end of stream or once CRLFCRLF
 /// appears. The result may include body bytes that arrived with the headers.
 /// </summary>
 static byte[] ReadHeaders(NetworkStream s,int cap){using(var ms=new MemoryStream()){byte[] b=new byte[4096];while(ms.Length<cap){int r=s.Read(b,0,Math.Min(b.Length,cap-(int)ms.Length));if(r<=0)break;ms.Write(b,0,r);if(FindEnd(ms.GetBuffer(),(int)ms.Length)>=0)break;}return ms.ToArray();}}
 static int FindEnd(byte[] b){return FindEnd(b,b.Length);}
 /// <summary>
 /// Returns the index of the first CRLFCRLF, or -1. The length argument lets callers scan only the
 /// filled part of a MemoryStream buffer.
 /// </summary>
 static int FindEnd(byte[] b,int length){for(int i=0;i+3<length;i++)if(b[i]==13&&b[i+1]==10&&b[i+2]==13&&b[i+3]==10)return i;return -1;}
 /// <summary>
 /// Example: headers end at index 300 of 500 received bytes, with Content-Length 400. Start is 304,
 /// so 196 bytes are copied and the other 204 are read from the stream. Returns null if the stream
 /// ends early.
 /// </summary>
 static byte[] ReadBody(NetworkStream s,byte[] received,int start,int length){byte[] body=new byte[length];int have=Math.Min(length,received.Length-start);if(have>0)Buffer.BlockCopy(received,start,body,0,have);while(have<length){int r=s.Read(body,have,length-have);if(r<=0)return null;have+=r;}return body;}
 static string ReadField(Dictionary<string,object> obj,string name){object v;return obj.TryGetValue(name,out v) && v is string ? (string)v : "";}
 static string Escape(string s){if(string.IsNullOrEmpty(s))return "";StringBuilder b=new StringBuilder();foreach(char c in s){if(c=='\\')b.Append("\\\\");else if(c=='"')b.Append("\\\"");else if(c=='\n')b.Append("\\n");else if(c=='\r')b.Append("\\r");else if(c<32)b.AppendFormat("\\u{0:x4}",(int)c);else b.Append(c);}return b.ToString();}
 static string Error(string e){return "{\"success\":false,\"error\":\""+Escape(e)+"\"}";}
 /// <summary>
 /// Every reply closes the connection, so each connection carries one request. Only 200 and 204 get
 /// their own reason phrase, and CORS headers are added only when an origin is passed.
 /// </summary>
 static void Reply(NetworkStream s,int status,string body,string origin){
  byte[] data=Encoding.UTF8.GetBytes(body);StringBuilder head=new StringBuilder();
  head.Append("HTTP/1.1 ").Append(status).Append(status==200?" OK":status==204?" No Content":" Error").Append("\r\n");
  head.Append("Content-Type: application/json; charset=utf-8\r\n");
  head.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nVary: Origin\r\n");
  if(!string.IsNullOrEmpty(origin)){head.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\n");head.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");head.Append("Access-Control-Allow-Headers: Content-Type, X-PrintBridge-Token\r\n");head.Append("Access-Control-Max-Age: 300\r\n");}
  head.Append("Content-Length: ").Append(data.Length).Append("\r\nConnection: close\r\n\r\n");byte[] hd=Encoding.ASCII.GetBytes(head.ToString());
  s.Write(hd,0,hd.Length);if(data.Length>0)s.Write(data,0,data.Length);s.Flush();
 }
}
}
