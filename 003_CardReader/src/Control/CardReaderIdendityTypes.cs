/*
 * Each identity type is a distinct bit (1, 2, 4), so several can be combined into one int with
 * bitwise OR.
 */
namespace CardReader.Control
{
    public struct CardReaderIdendityTypes
    {
        public const int User = 0x01;
        public const int Cash = 0x02;
        public const int Miscellaneous = 0x04;
    }
}
