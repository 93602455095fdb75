// Stand-in for a TRING fiscal device: NOT the device and not its vendor's software. A plain HTTP/1.1 listener on
// 127.0.0.1 that answers the XML commands talriNix sends (003 TringHttp/TringBuyer, 005/006 fiscal services), written
// from those callers' requests and the replies they parse. It keeps what it received, numbers receipts itself, and can
// be told to reject. Tests start it on a port they choose (0 = any free port).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace FiscalDevice;

/// <summary>One command as received: the path after the base URL and the XML body.</summary>
public sealed record TringCommand(string Command, XElement Body);

public sealed class TringDevice : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TringCommand> _received = new();
    private readonly HashSet<int> _issued = new();
    private int _lastNumber;
    private bool _loggedIn;

    public TringDevice(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>The base URL the callers' TringUrl setting takes.</summary>
    public string Url => $"http://127.0.0.1:{Port}";
    /// <summary>When set, every receipt command is answered with an error carrying this text, and no receipt is issued.</summary>
    public string? Reject { get; set; }
    public IReadOnlyList<TringCommand> Received { get { lock (_received) return _received.ToList(); } }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var data = new List<byte>();
        var buffer = new byte[8192];
        int headerEnd;
        while ((headerEnd = IndexOf(data, "\r\n\r\n"u8.ToArray())) < 0)
        {
            int n = await stream.ReadAsync(buffer);
            if (n == 0) return;
            data.AddRange(buffer.AsSpan(0, n).ToArray());
        }
        var head = Encoding.ASCII.GetString(data.GetRange(0, headerEnd).ToArray()).Split("\r\n");
        int length = head.Skip(1).Select(h => h.Split(':', 2)).Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(h => int.Parse(h[1].Trim(), CultureInfo.InvariantCulture)).FirstOrDefault();
        while (data.Count < headerEnd + 4 + length)
        {
            int n = await stream.ReadAsync(buffer);
            if (n == 0) return;
            data.AddRange(buffer.AsSpan(0, n).ToArray());
        }
        var request = head[0].Split(' ');
        var body = Encoding.UTF8.GetString(data.GetRange(headerEnd + 4, length).ToArray());
        var (status, answer) = request.Length < 2 || request[0] != "POST" ? (405, "") : Answer(request[1].Trim('/'), body);
        var bytes = Encoding.UTF8.GetBytes(answer);
        var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(reply.Concat(bytes).ToArray());
    }

    private (int Status, string Xml) Answer(string command, string text)
    {
        XElement body;
        try { body = XElement.Parse(text); }
        catch (System.Xml.XmlException) { return (400, ""); }
        lock (_received)
        {
            _received.Add(new TringCommand(command, body));
            switch (command)
            {
                case "inicijalizacija":
                    if (body.Name != "Operator" || body.Element("BrojOperatora") == null) return (200, Error("Operator", "Neispravna prijava operatera."));
                    _loggedIn = true;
                    return (200, Ok());
                case "stampatifiskalniracun":
                case "stampatireklamiraniracun":
                    var error = Check(command, body);
                    if (error != null) return (200, Error("Greska", error));
                    _issued.Add(++_lastNumber);
                    return (200, Ok(("BrojFiskalnogRacuna", _lastNumber.ToString(CultureInfo.InvariantCulture))));
                default:
                    return (404, "");
            }
        }
    }

    // What a device refuses: no operator, a receipt without items or with unreadable amounts, an unknown payment kind,
    // a buyer without a 13-digit JIB, a refund of a receipt it never issued, or anything while told to reject.
    private string? Check(string command, XElement r)
    {
        if (Reject != null) return Reject;
        if (!_loggedIn) return "Operater nije prijavljen.";
        if (r.Name != "RacunZahtjev") return "Očekivan RacunZahtjev.";
        var items = r.Element("NoviObjekat")?.Element("StavkeRacuna")?.Elements("RacunStavka").ToList() ?? new();
        if (items.Count == 0) return "Račun nema stavki.";
        foreach (var i in items)
            if (!decimal.TryParse(i.Element("artikal")?.Element("Cijena")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
                || !decimal.TryParse(i.Element("Kolicina")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var q) || q == 0)
                return "Neispravna cijena ili količina stavke.";
        var buyer = r.Element("NoviObjekat")!.Element("Kupac");
        if (buyer != null && (buyer.Element("IDbroj")?.Value ?? "").Count(char.IsDigit) != 13) return "Kupac nema ispravan IDbroj.";
        if (command == "stampatireklamiraniracun")
            return r.Element("VrstaZahtjeva")?.Value == "2" && int.TryParse(r.Element("NoviObjekat")!.Element("BrojRacuna")?.Value, out var original) && _issued.Contains(original)
                ? null : "Reklamirani račun nije izdat na ovom uređaju.";
        var payment = r.Element("NoviObjekat")!.Element("VrstePlacanja")?.Element("VrstaPlacanja")?.Element("Oznaka")?.Value;
        return payment is "Gotovina" or "Kartica" or "Virman" or "Ček" ? null : "Nepoznata vrsta plaćanja: " + payment;
    }

    private static string Ok(params (string Name, string Value)[] values) => Reply("OK", values);
    private static string Error(string name, string text) => Reply("Greska", (name, text));
    private static string Reply(string kind, params (string Name, string Value)[] values) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement("TringOdgovor", new XElement("VrstaOdgovora", kind),
            new XElement("Odgovori", values.Select(v => new XElement("Odgovor", new XElement("Naziv", v.Name), new XElement("Vrijednost", v.Value))))).ToString(SaveOptions.DisableFormatting);

    private static int IndexOf(List<byte> data, byte[] pattern)
    {
        for (int i = 0; i + pattern.Length <= data.Count; i++)
            if (pattern.Select((b, j) => data[i + j] == b).All(x => x)) return i;
        return -1;
    }

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }
}
