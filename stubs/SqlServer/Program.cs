// Stand-in for Microsoft SQL Server: the program that listens for TDS clients on a loopback port
// and keeps each database as a SQLite file in a data folder.
// Usage: SqlServerStandIn <port> <datafolder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private readonly TcpListener Listener;
        private readonly string Folder;

        public int Port
        {
            get { return ((IPEndPoint)Listener.LocalEndpoint).Port; }
        }

        public TdsServer(string folder, int port)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            // master always exists; sessions that log on without a database name use it
            string master = SqlEngine.FileOf(Folder, "master");
            if (!File.Exists(master))
            {
                File.WriteAllBytes(master, new byte[0]);
            }
            Listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            Listener.Start();
            Thread accept = new Thread(AcceptLoop) { IsBackground = true };
            accept.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Thread session = new Thread(() => Serve(client)) { IsBackground = true };
                session.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (TdsSession session = new TdsSession(client.GetStream(), Folder))
            {
                try
                {
                    session.Run();
                }
                catch (IOException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        public void Dispose()
        {
            Listener.Stop();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn <port> <datafolder>");
                return 1;
            }
            TdsServer server = new TdsServer(args[1], port);
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on loopback port {server.Port}, databases in {Path.GetFullPath(args[1])}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
