using BrameTia.Events;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BrameTia.Communication
{
    /// <summary>
    /// Listens for terminals on a TCP port. Each connection gets its own thread that reads one
    /// request a line and raises RequestReady for it.
    /// </summary>
    public class MPECHostServer
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private TcpListener Listener;

        public event EventHandler RequestReady;
        public event EventHandler NewConnection;
        public event EventHandler<int> ConnectionLost;

        public MPECHostServer(int port)
        {
            Listener = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            Listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        private void AcceptClients()
        {
            while (true)
            {
                ClientConnection connection = new ClientConnection(Listener.AcceptTcpClient());
                // Each connection gets its own thread, so a slow or silent terminal blocks only
                // its own reader.
                new Thread(() => ServeClient(connection)) { IsBackground = true }.Start();
            }
        }

        private void ServeClient(ClientConnection connection)
        {
            int socketid = connection.SocketId();
            NetworkStream stream = connection.Client.GetStream();
            NewConnection?.Invoke(this, new MPECEventArgs { Stream = stream, SocketId = socketid });
            try
            {
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines of whitespace only are skipped without logging.
                        if (line.Trim().Length == 0) { continue; }
                        MPECRequest request;
                        try
                        {
                            request = new MPECRequest(line);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Invalid request @ socket {socketid}: {ex.Message}");
                            // A malformed line is logged and skipped; the connection stays open
                            // for the next line.
                            continue;
                        }
                        // Handlers run on this connection's thread, and the next line is not read
                        // until they return.
                        RequestReady?.Invoke(this, new MPECEventArgs { Request = request, Stream = stream, SocketId = socketid });
                    }
                }
            }
            catch (Exception ex)
            {
                // A socket error ends the loop like a normal close and is logged at debug level
                // only.
                Log.Debug($"Socket {socketid}: {ex.Message}");
            }
            finally
            {
                // Runs on every exit, clean close or error, and before the client is closed.
                ConnectionLost?.Invoke(this, socketid);
                connection.Client.Close();
            }
        }
    }
}
