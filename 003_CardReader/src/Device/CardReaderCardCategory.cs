/*
 * Card categories with explicit codes; GUESTCARD is 2 even though it is listed last.
 */
namespace CardReader.Device
{
    public enum CardReaderCardCategory
    {
        EMPLOYEECARD = 1,
        COSTCENTERCARD = 3,
        GUESTCARD = 2
    }
}
