/*
 * Two display commands: Clear as 0 and Write as 1.
 */
namespace CardReader.Device
{
    public enum CardReaderDisplayCommands
    {
        Clear,
        Write
    }
}
