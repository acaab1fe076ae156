/*
 * Common segment layouts: None or one named layout.
 */
namespace CardReader.Reader
{
    public enum CardReaderCommonSegment
    {
        None,
        SiemensCasinoCard
    }
}
