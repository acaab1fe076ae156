/*
 * Carries one received request together with the stream and socket id it arrived on.
 */
using BrameTia.Communication;
using System;
using System.Net.Sockets;

namespace BrameTia.Events
{
    public class MPECEventArgs : EventArgs
    {
        public MPECRequest Request { get; set; }

        public NetworkStream Stream { get; set; }

        public int SocketId { get; set; }

    }

}
