/*
 * Card validity results: OK is zero, and each other member names a failed segment, CRC or balance
 * check.
 */
namespace CardReader.Device
{
    public enum CardInvalidStatus
    {
        OK,
        USERSEGMENTFAILED,
        CASHSEGMENTFAILED,
        BALANCECRCNOK,
        SHADOWCRCNOK,
        BALANCEDIFERENT,
        USERSEGMENTCRC,
        CASHSEGMENTCRC,
    }
}
