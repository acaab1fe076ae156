/*
 * Chip commands: set the idle state, query the state, and GETIDB.
 */
namespace CardReader.Reader.Legic
{
    public enum Legic4200ChipCommands
    {
        APPL_STATE_IDLE,
        APPL_STATE_GETSTATE,
        GETIDB
    }
}
