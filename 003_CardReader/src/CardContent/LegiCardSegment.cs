using System.Collections.Generic;

namespace CardReader.CardContent
{
    /// <summary>
    /// One Legic segment of a layout: its header, the stamps it may be found under and where its
    /// data starts in the memory image of the whole card.
    /// </summary>
    public class LegiCardSegment
    {
        public LegicCardSegmentInformation Info;

        /// <summary>
        /// Stamps tried in turn when the segment is searched on the card.
        /// </summary>
        public List<byte[]> Stamps;

        /// <summary>
        /// Stamp used for the next SEARCH_SEGMENT.
        /// </summary>
        public byte[] ActualStamp;

        public bool SearchForRead;

        /// <summary>
        /// Offset of the segment's first byte in the memory image.
        /// </summary>
        public int SegmentEntire_Start;
    }
}
