namespace CardReader.CardContent
{
    /// <summary>
    /// Header of one Legic segment as the [S_INFOn] part of a layout definition gives it, and as
    /// the reader needs it to search, read and create the segment.
    /// </summary>
    public struct LegicCardSegmentInformation
    {
        public string SegmentName;

        /// <summary>
        /// Segment type; 0x40 is a data segment.
        /// </summary>
        public byte Type;

        public byte DataLength;

        public byte Cryption;

        public byte Data_WRP;

        public byte ReadProtection;

        public byte WRC_Level;

        /// <summary>
        /// Stamp that identifies the segment on the card.
        /// </summary>
        public byte[] Stamp;

        /// <summary>
        /// Stamp in hex, the key of the reader's stored master tokens.
        /// </summary>
        public string StampString;

        /// <summary>
        /// Two bytes from the master token the segment is created with.
        /// </summary>
        public byte[] MasterTokenZone;
    }
}
