/*
 * Result codes of one connection kind; SUCCESS is zero and the others mark failures.
 */
namespace CardReader.Device
{
    public enum CardReaderLegicConnectionReturnCodes
    {
        SUCCESS,
        SEGMENT_NOT_FOUND,
        READERROR,
        CRC_FALSE,
        CATCHINFUNCTION
    }
}
