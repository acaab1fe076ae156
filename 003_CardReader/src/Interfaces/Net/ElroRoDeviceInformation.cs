/*
 * Reader description for the network interface: mostly text fields, plus a count of available
 * cards and flags for writing and for binary errors.
 */
namespace CardReader.Interfaces.Net
{
    public struct ElroRoDeviceInformation
    {
        public string CardReaderType;
        public string Status;
        public string Activation;
        public int AvailableCards;
        public string CardProject;
        public bool WriteingPossible;
        public bool ErrorOnBinary;
        public string Actions_Type;
    }
}
