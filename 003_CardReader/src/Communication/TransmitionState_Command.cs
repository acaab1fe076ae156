/*
 * Static bit-flag values for the transmission state given to WriteCommand; Both (7), WithConnect
 * (3) and WithoutResponse (9) are OR-combinations of the first four flags.
 */
namespace CardReader.Communication
{
    public struct TransmitionState_Command
    {
        public static int OnlySend = 1;

        public static int Connect = 2;

        public static int Disconnect = 4;

        public static int ReaderControlCommand = 8;

        public static int PCSCDirekt = 14;

        public static int Both = 7;

        public static int WithoutResponse = 9;

        public static int WithConnect = 3;

        public static int With_t_Response = 8;
    }
}
