/*
 * Basic reader commands for searching, selecting and reading the UID.
 */
namespace CardReader.Device
{
    public enum ReaderStdCommands_UID
    {
        IDDE,
        SEARCH_TXP,
        SELECT_TXP,
        GETUID,
    }
}
