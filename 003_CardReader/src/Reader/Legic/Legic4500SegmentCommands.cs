/*
 * Commands to add, clear, get and set the timeout of master data, add or remove a segment, and
 * search.
 */
namespace CardReader.Reader.Legic
{
    public enum Legic4500SegmentCommands
    {
        MasterData_ADD,
        MasterData_CLEAR,
        MasterData_Get,
        MasterData_SETTIMEOUT,
        Segment_ADD,
        Segment_REMOVE,
        Search_XAM
    }
}
