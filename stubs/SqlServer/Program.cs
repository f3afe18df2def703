// Stand-in for Microsoft SQL Server: listens on 127.0.0.1:PORT, speaks TDS to System.Data.SqlClient
// and runs every statement on SQLite in the database file DBFILE.
//   mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe PORT DBFILE
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DBFILE");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:" + args[0] + ", database " + args[1]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() =>
                {
                    using (client)
                    using (var session = new Server(client.GetStream(), args[1]))
                    {
                        try { session.Run(); }
                        catch (System.IO.EndOfStreamException) { }
                        catch (System.IO.IOException) { }
                        catch (Exception ex) { Console.Error.WriteLine(ex); }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
