/*
 * Write errors become negative through bitwise complement: ~0 is -1, ~1 is -2 and ~2 is -3, while
 * NONE stays 0 and NOT_IMPLEMENTED is -99.
 */
namespace CardReader.Device
{
    public enum CardReaderWriteErrorCodes
    {
        NONE,
        OTHERCARD = ~0,
        NOTHINGCHANGED = ~1,
        SEGMENT_INTEGRITY_DESTROYED = ~2,
        NOT_IMPLEMENTED = -99
    }
}
