namespace CardReader.Device
{
    /// <summary>
    /// Explicit byte-sized values keep the codes fixed regardless of declaration order.
    /// </summary>
    public enum CardStatus
    {
        /// <summary>
        /// Empty Card /no Mastersegment found / new Card
        /// </summary>
        EMPTYCARD = 0x00,
        /// <summary>
        /// MasterSegment found but no Common or User Segment found
        /// </summary>
        INVALIDCARD = 0x01,
        /// <summary>
        /// Card have Common (or User) Segment
        /// </summary>
        VALIDCARD = 0x02,
        /// <summary>
        /// Values 0x03 to 0x05 carry no summary; they sit between VALIDCARD and NOTINDB.
        /// </summary>
        ADMINCARD = 0x03,
        GUESTCARD = 0x04,
        LOCKEDCARD = 0x05,
        /// <summary>
        /// Card have Common (or User) Segment but not found in DB as User.
        /// </summary>
        NOTINDB = 0x06//Karteninhaber nicht in der Datenbank gefunden
    }
}
