/*
 * Sends XML commands to the fiscal server over HTTP and turns each reply into an XElement root or
 * an exception. PostAsync serializes the body and writes a diagnostic file in which passwords and
 * buyer data are masked. It then sends the request and rewrites that file with the status code and
 * the reply text. A plain http address with no caller-supplied client goes through SendRawAsync,
 * which uses a raw TCP socket; anything else goes through HttpClient. EnsureOk checks a parsed
 * reply and chooses which exception to throw.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace talriNix.Shared.Fiscal;

public static class TringHttp{
 /// <summary>
 /// Redirects are not followed. The 120-second timeout matches the socket timeout in SendRawAsync.
 /// </summary>
 private static readonly HttpClient Http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(120)};
 public static string Serialize(XElement body)=>"<?xml version=\"1.0\" encoding=\"utf-8\"?>"+body.ToString(SaveOptions.DisableFormatting);
 public static async Task<XElement> PostAsync(string baseUrl,string command,XElement body,HttpClient? client=null,string? diagnosticFolder=null)
 {
  if(!Uri.TryCreate(baseUrl.Trim().TrimEnd('/')+"/",UriKind.Absolute,out var baseUri)||(baseUri.Scheme!="http"&&baseUri.Scheme!="https")||!string.IsNullOrEmpty(baseUri.Query)||!string.IsNullOrEmpty(baseUri.UserInfo))
   throw new InvalidOperationException("TRING: unesite osnovnu HTTP adresu servera, npr. http://localhost:8085.");
  var target=new Uri(baseUri,command);var bytes=Encoding.UTF8.GetBytes(Serialize(body));var content=new ByteArrayContent(bytes);
  using var request=new HttpRequestMessage(HttpMethod.Post,target){Version=HttpVersion.Version11,VersionPolicy=HttpVersionPolicy.RequestVersionExact,Content=content};
  request.Content.Headers.ContentType=new MediaTypeHeaderValue("text/xml"){CharSet="utf-8"};
  // The length is set explicitly, and Expect and chunked encoding are turned off, so the body goes
  // out as one fixed-length request.
  request.Content.Headers.ContentLength=bytes.Length;
 request.Headers.ExpectContinue=false;request.Headers.TransferEncodingChunked=false;
  var folder=diagnosticFolder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"talriNix","FiskalniOdgovori");
  var path=Path.Combine(folder,$"{DateTime.Now:yyyyMMdd_HHmmssfff}_{command}_{Guid.NewGuid():N}.xml");
  var logged=new XElement(body);
  // Masking works on a copy, so the body that is actually sent keeps its values.
  foreach(var e in logged.Descendants().Where(x=>x.Name.LocalName is "Lozinka" or "Kupac"))e.ReplaceNodes("[skriveno]");
  var diagnostic=new XElement("TringKomunikacija",new XAttribute("komanda",command),new XAttribute("adresa",target.ToString()),new XAttribute("bajtova",bytes.Length),new XElement("Zahtjev",logged));
  // The request is recorded before sending, so a file exists even if the send fails or hangs. The
  // same path is rewritten once the reply arrives.
  Record(folder,path,diagnostic);
  using var response=client==null&&target.Scheme=="http"?await SendRawAsync(target,bytes):await(client??Http).SendAsync(request);
  var text=await response.Content.ReadAsStringAsync();diagnostic.Add(new XElement("HTTP",(int)response.StatusCode),new XElement("Odgovor",text));Record(folder,path,diagnostic);
  // Every error below includes the diagnostic file path.
  if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"TRING komanda '{command}': HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Adresa: {target}. Detalji: {path}");
  if(string.IsNullOrWhiteSpace(text))throw new InvalidOperationException("TRING nije vratio XML odgovor na '"+command+"'. Ishod provjerite na kasi prije ponavljanja. Detalji: "+path);
  try{return XDocument.Parse(text).Root??throw new XmlException("Nedostaje korijenski element.");}
  catch(XmlException ex){throw new InvalidOperationException($"TRING komanda '{command}' vratila je neispravan XML: {ex.Message}. Detalji: {path}",ex);}
 }
 public static byte[] RequestPacket(Uri uri,byte[] body){
  // Connection: close has the server end the connection after replying. SendRawAsync depends on
  // this, because it reads the reply until the stream ends.
  var headers=Encoding.ASCII.GetBytes($"POST {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
  var packet=new byte[headers.Length+body.Length];Buffer.BlockCopy(headers,0,packet,0,headers.Length);Buffer.BlockCopy(body,0,packet,headers.Length,body.Length);return packet;
 }
 private static async Task<HttpResponseMessage> SendRawAsync(Uri uri,byte[] body){
  using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(120));using var tcp=new TcpClient{NoDelay=true};
  await tcp.ConnectAsync(uri.Host,uri.Port,cts.Token);await using var stream=tcp.GetStream();
  await stream.WriteAsync(RequestPacket(uri,body),cts.Token);await stream.FlushAsync(cts.Token);
  using var memory=new MemoryStream();await stream.CopyToAsync(memory,cts.Token);
  var response=Encoding.UTF8.GetString(memory.ToArray());var split=response.IndexOf("\r\n\r\n",StringComparison.Ordinal);
  if(split<0)throw new InvalidOperationException("TRING je vratio nepotpun HTTP odgovor.");
  // Splitting "HTTP/1.1 200 OK" gives ["HTTP/1.1","200","OK"], so the code is 200. All other
  // response headers are dropped.
  var status=response[..split].Split('\n')[0].Split(' ',3);if(status.Length<2||!int.TryParse(status[1],out var code))throw new InvalidOperationException("TRING je vratio neispravno HTTP zaglavlje.");
  return new HttpResponseMessage((HttpStatusCode)code){Content=new StringContent(response[(split+4)..],Encoding.UTF8,"text/xml")};
 }
 public static void EnsureOk(XElement root,string operation){
  var ok=root.Element("VrstaOdgovora")?.Value.Equals("OK",StringComparison.OrdinalIgnoreCase)??false;
  // Only a VrstaOdgovora of OK, in any letter case, passes. Otherwise the details join each
  // Odgovor as "Naziv: Vrijednost", with blank parts dropped and "; " between entries.
  if(ok)return;var details=string.Join("; ",root.Element("Odgovori")?.Elements("Odgovor").Select(x=>string.Join(": ",new[]{x.Element("Naziv")?.Value,x.Element("Vrijednost")?.Value}.Where(v=>!string.IsNullOrWhiteSpace(v))))??Array.Empty<string>());
  // An error can still carry an accepted fiscal number; never report that receipt as not emitted.
  if(root.Descendants("Odgovor").Any(x=>x.Element("Naziv")?.Value=="BrojFiskalnogRacuna" && FiscalCorrection.ValidNumber(x.Element("Vrijednost")?.Value)))throw new InvalidOperationException(operation+": odgovor sadrži fiskalni broj uz grešku. Provjerite kasu prije ponavljanja. "+details);
  // TringRejectedException is thrown only here, when no valid fiscal number came back, so callers
  // can tell a plain rejection from the case above.
  throw new TringRejectedException(operation+": "+(string.IsNullOrWhiteSpace(details)?"TRING je vratio grešku bez opisa.":details));
 }
 /// <summary>
 /// Write failures are swallowed, so logging never stops a command. The file is written as UTF-8
 /// without a byte order mark.
 /// </summary>
 private static void Record(string folder,string path,XElement diagnostic){try{Directory.CreateDirectory(folder);File.WriteAllText(path,diagnostic.ToString(),new UTF8Encoding(false));}catch{}}
}

public sealed class TringRejectedException:InvalidOperationException{public TringRejectedException(string message):base(message){}}
