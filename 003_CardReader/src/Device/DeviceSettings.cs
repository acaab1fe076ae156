using System.IO.Ports;

namespace CardReader.Device
{
    /// <summary>
    /// Connection settings of one device. The defaults are a plain 9600 8N1 serial line with 100 ms
    /// read and write timeouts; readers that need more (SM4200: 115200) set it themselves.
    /// </summary>
    public class DeviceSettings
    {
        /// <summary>
        /// Serial port name or device path; for PC/SC readers the reader model (ACR122, ACR1222,
        /// ACR1281) or, with DeviceTyp "PCSC", the exact reader name.
        /// </summary>
        public string Port = string.Empty;

        /// <summary>
        /// Device family, e.g. "ACS", "Arygon" or "PCSC" for the PC/SC transport.
        /// </summary>
        public string DeviceTyp = string.Empty;

        /// <summary>
        /// Project whose settings file secure/daten_&lt;ProjectName&gt;.bin is used; empty takes
        /// secure/daten.bin.
        /// </summary>
        public string ProjectName = string.Empty;

        public int BaudRate = 9600;

        public int DataBits = 8;

        public Parity ParityByte = Parity.None;

        public StopBits StopBit = StopBits.One;

        /// <summary>
        /// Milliseconds; read and write timeout together also set the serial read window.
        /// </summary>
        public int ReadTimeout = 100;

        public int WriteTimeout = 100;
    }
}
