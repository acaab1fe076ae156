/*
 * General device classes, with NONE as the zero default and one member for each device kind.
 */
namespace CardReader.Device
{
    //marks the general devices.
    public enum DeviceCategory
    {
        NONE,
        CARDDISPENSER,
        CARDREADER,
        CASHACCEPTOR,
        CASHDISPENSER,
        CREDITCARDREADER,
        OUTPUTDEVICE
    }
}
