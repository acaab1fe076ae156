using NLog;
using System;
using System.Net.Sockets;

namespace BrameTia.POS
{
    /// <summary>
    /// A logged-on terminal and the connection that it uses.
    /// </summary>
    public abstract class POSDevice
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        public enum DeviceTypes
        {
            Unknown,
            CashRegister,
            Dispenser,
            Mobile,
            Backoffice
        }

        public string SerialNumber { get; set; }

        public int SocketId { get; set; }

        public NetworkStream Stream { get; set; }

        public void SendEvent(byte[] data)
        {
            try
            {
                // A Stream that was never set throws here and lands in the catch below.
                Stream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the caller gets no exception and the stream stays
                // set.
                Log.Error($"Event to {SerialNumber} not sent: {ex.Message}");
            }
        }
    }
}
