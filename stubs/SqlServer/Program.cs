// Stand-in for Microsoft SQL Server: the program that listens for TDS clients on a loopback port
// and keeps each database as a SQLite file in a data folder; given a database and a script, it
// first makes that database and runs the script on it, as sqlcmd would (unless it exists).
// Usage: SqlServerStandIn <port> <datafolder> [<database> <script.sql>]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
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

        /// <summary>
        /// Makes the database and runs the script's batches on it (a line GO ends a batch); the
        /// first error stops it with an exception. A database that exists is left as it is.
        /// </summary>
        public bool RunScript(string database, string script)
        {
            string file = SqlEngine.FileOf(Folder, database);
            if (File.Exists(file))
            {
                return false;
            }
            File.WriteAllBytes(file, new byte[0]);
            using (SqlEngine engine = new SqlEngine(Folder))
            {
                engine.Open(database);
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    TokenWriter w = new TokenWriter();
                    if (batch.Trim().Length > 0 && engine.Execute(batch, new System.Collections.Generic.List<Microsoft.Data.Sqlite.SqliteParameter>(), w, TokenWriter.DoneToken) != 0)
                    {
                        throw new InvalidOperationException(w.LastError + " in: " + batch.Trim());
                    }
                }
            }
            return true;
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
            if ((args.Length != 2 && args.Length != 4) || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn <port> <datafolder> [<database> <script.sql>]");
                return 1;
            }
            TdsServer server = new TdsServer(args[1], port);
            if (args.Length == 4)
            {
                Console.WriteLine(server.RunScript(args[2], args[3]) ? $"Made database {args[2]} from {args[3]}" : $"Database {args[2]} exists");
            }
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on loopback port {server.Port}, databases in {Path.GetFullPath(args[1])}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
