// Stand-in for Microsoft SQL Server (not part of the product): a TDS server on 127.0.0.1 that the real
// SqlClient drivers connect to; the T-SQL runs in the engine on SQLite files in the data folder.
// Usage: SqlServer --data DIR --port N --user U --password P
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;
using SqlServerStandIn.Tds;

string? data = null, user = null, password = null;
int port = 1433;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": data = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--user": user = args[i + 1]; break;
        case "--password": password = args[i + 1]; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
if (data == null || user == null || password == null)
{
    Console.Error.WriteLine("usage: SqlServer --data DIR --port N --user U --password P");
    return 2;
}
Directory.CreateDirectory(data);
data = Path.GetFullPath(data);

var certificate = Certificates.LoadOrCreate(data, out var caPem);
var options = new TdsConnection.Options(new SqliteEngine(data), user, password, certificate, Environment.MachineName);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port} (data {data}; TLS CA certificate {caPem})");
while (true)
{
    var socket = listener.AcceptSocket();
    new Thread(() => new TdsConnection(socket, options).Run()) { IsBackground = true, Name = "tds-connection" }.Start();
}
