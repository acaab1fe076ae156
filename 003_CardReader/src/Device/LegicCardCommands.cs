/*
 * Segment commands: search, create or check CRC, read, write, add and remove.
 */
namespace CardReader.Device
{
    public enum LegicCardCommands
    {
        SEARCH_SEGMENT,
        CREATE_CRC,
        CHECK_CRC,
        READ_SEGMENT,
        WRITE_SEGMENT,
        ADDSegment,
        REMORVESEGMENT
    }
}
