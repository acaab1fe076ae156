/*
 * Holds a device's status, communication type, ID string and a common information word; ResetTrys
 * is a constant 3 shared by all instances.
 */
using CardReader.Communication;

namespace CardReader.Device
{
    public struct DeviceInformation
    {
        public DeviceStatus DeviceStatus;
        public CommunicationTypes CommunicationType;
        public string DeviceID;
        public const int ResetTrys = 3;
        public uint CommonInformation;
    }
}
