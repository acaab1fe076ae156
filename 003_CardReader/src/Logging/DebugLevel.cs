/*
 * Ordered verbosity levels from None (-1) up to Debug (10).
 */
namespace CardReader.Logging
{
    public enum DebugLevel
    {
        None = -1,
        Min = 0,
        Service = 1,
        Debug = 10
    }
}
