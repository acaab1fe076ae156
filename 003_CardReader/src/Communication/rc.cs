namespace CardReader.Communication
{
    /// <summary>
    /// PC/SC constants with the values of the SCard headers (pcsc-lite and WinSCard agree on
    /// these). Int constants, so they fit the int locals, uint keys and uint returns of
    /// WinSmartCard.
    /// </summary>
    public static class rc
    {
        public const int SCARD_S_SUCCESS = 0;

        public const int SCARD_SCOPE_USER = 0;

        public const int SCARD_STATE_UNAWARE = 0x0000;
        public const int SCARD_STATE_CHANGED = 0x0002;
        public const int SCARD_STATE_UNAVAILABLE = 0x0008;
        public const int SCARD_STATE_EMPTY = 0x0010;
        public const int SCARD_STATE_PRESENT = 0x0020;

        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_SHARE_DIRECT = 3;

        public const int SCARD_PROTOCOL_T0 = 1;
        public const int SCARD_PROTOCOL_T1 = 2;

        public const int SCARD_LEAVE_CARD = 0;
    }
}
