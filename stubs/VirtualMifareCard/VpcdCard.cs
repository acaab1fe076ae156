// Stand-in for a Mifare Classic 1K card in an ACS ACR122 reader: puts the card into the virtual
// reader of vsmartcard-vpcd (the pcscd driver) by connecting to the driver's TCP port.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VirtualMifareCard
{
    /// <summary>
    /// vpcd's protocol: each message is a 2-byte big-endian length and its bytes. A 1-byte message
    /// is a control code (0 power off, 1 power on, 2 reset, 4 send the ATR, answered with the ATR);
    /// any longer one is an APDU, answered with the response. The card is in the reader while the
    /// connection is open: Insert connects, Remove closes it.
    /// </summary>
    public class VpcdCard : IDisposable
    {
        private readonly MifareCard Card;
        private readonly int Port;
        private readonly object Lock = new object();
        private TcpClient Client;
        private Thread Worker;

        public VpcdCard(MifareCard card, int port)
        {
            Card = card;
            Port = port;
        }

        public bool Inserted
        {
            get { lock (Lock) { return Client != null; } }
        }

        public void Insert()
        {
            lock (Lock)
            {
                if (Client != null)
                {
                    return;
                }
                Card.Reset();
                TcpClient client = new TcpClient();
                client.NoDelay = true;
                client.Connect("127.0.0.1", Port);
                Client = client;
                Socket socket = client.Client;
                NetworkStream stream = client.GetStream();
                Worker = new Thread(() => Serve(client, socket, stream));
                Worker.IsBackground = true;
                Worker.Start();
            }
        }

        public void Remove()
        {
            Thread worker;
            lock (Lock)
            {
                if (Client == null)
                {
                    return;
                }
                Client.Close();
                Client = null;
                worker = Worker;
            }
            worker.Join();
            Card.Reset();
        }

        private void Serve(TcpClient client, Socket socket, NetworkStream stream)
        {
            try
            {
                byte[] message;
                while ((message = Receive(socket, stream)) != null)
                {
                    byte[] answer = null;
                    lock (Card)
                    {
                        if (message.Length == 1)
                        {
                            if (message[0] == 4)
                            {
                                answer = MifareCard.Atr;
                            }
                            else
                            {
                                Card.Reset();
                            }
                        }
                        else
                        {
                            answer = Card.Process(message);
                        }
                    }
                    if (answer != null)
                    {
                        byte[] frame = new byte[answer.Length + 2];
                        frame[0] = (byte)(answer.Length >> 8);
                        frame[1] = (byte)answer.Length;
                        answer.CopyTo(frame, 2);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // vpcd closed the connection (pcscd stopped): the card is out
            lock (Lock)
            {
                if (Client == client)
                {
                    Client.Close();
                    Client = null;
                }
            }
        }

        /// <summary>
        /// vpcd writes the length and the message separately; acknowledging at once (Linux
        /// TCP_QUICKACK, which the kernel clears again) keeps its second write from waiting for a
        /// delayed acknowledgement, some 40 ms a command.
        /// </summary>
        private static byte[] Receive(Socket socket, NetworkStream stream)
        {
            socket.SetRawSocketOption(6, 12, BitConverter.GetBytes(1));
            byte[] length = ReadExactly(stream, 2);
            return length == null ? null : ReadExactly(stream, (length[0] << 8) | length[1]);
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buffer, got, count - got);
                if (n <= 0)
                {
                    return null;
                }
                got += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            Remove();
        }
    }
}
