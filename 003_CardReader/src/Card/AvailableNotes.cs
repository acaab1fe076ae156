/*
 * Enums for five banknote values and for card check codes, where zero means valid.
 */
namespace CardReader.Card
{
    public enum AvailableNotes
    {
        _5EURO,
        _10EURO,
        _20EURO,
        _50EURO,
        _100EURO
    }

    public enum SPErrorCodes
    {
        ValidCard = 0,
        LockedCard = -2,
        NotInDB = -1
    }
}
