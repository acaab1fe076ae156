/*
 * Wraps an optional TcpClient and exposes its socket handle as an integer id, or 0 when no client
 * is set.
 */
using System.Net.Sockets;

namespace BrameTia.Communication
{
    public class ClientConnection
    {
        public TcpClient Client { get; set; }

        public ClientConnection(TcpClient client = null)
        {
            Client = client;
        }

        public int SocketId()
        {
            if (Client == null) { return 0; }
            return Client.Client.Handle.ToInt32();
        }

    }
}
