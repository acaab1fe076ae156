/*
 * Sector commands: select, read and write.
 */
namespace CardReader.Device
{
    public enum MifareCardCommands
    {
        SELECT_SECTOR,
        READ,           //ohne SelectSector
        WRITE
    }
}
