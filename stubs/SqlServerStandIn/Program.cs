// Stand-in für Microsoft SQL Server (stubs/): ein kleiner Server, der den Teil von TDS spricht, den
// System.Data.SqlClient braucht, jeden Batch von T-SQL nach PostgreSQL umschreibt und dort ausführt.
// Einstellungen (Umgebung): STANDIN_PORT (1433), PG_HOST (127.0.0.1), PG_PORT (5432).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DraveNex.StandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            var port = int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "1433");
            var pgHost = Environment.GetEnvironmentVariable("PG_HOST") ?? "127.0.0.1";
            var pgPort = int.Parse(Environment.GetEnvironmentVariable("PG_PORT") ?? "5432");

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL-Server-Stand-in hört auf 127.0.0.1:{port}, PostgreSQL auf {pgHost}:{pgPort}");

            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    using (client)
                    using (var sitzung = new TdsSitzung(client.GetStream(), pgHost, pgPort))
                    {
                        try
                        {
                            sitzung.Bedienen();
                        }
                        catch (System.IO.IOException)
                        {
                            // Client hat die Verbindung geschlossen
                        }
                    }
                });
            }
        }
    }
}
