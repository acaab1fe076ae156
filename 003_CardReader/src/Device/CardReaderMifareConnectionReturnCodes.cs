/*
 * Result codes of the other connection kind: SUCCESS is zero, and the rest mark authentication,
 * sector, read, write or no-data failures.
 */
namespace CardReader.Device
{
    public enum CardReaderMifareConnectionReturnCodes
    {
        SUCCESS,
        AUTHENTICATE_ERROR,
        SELECT_SECTOR_ERROR,
        READ_ERROR,
        CATCHINFUNCTION,
        WRITEERROR,
        NoDataToWrite
    }
}
