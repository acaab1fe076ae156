/*
 * Byte codes that select Mifare Classic key A (0) or key B (1).
 */
namespace CardReader.CardContent
{
    public struct SectorKeyArt
    {
        public const byte MifareKeyArtA = 0;
        public const byte MifareKeyArtB = 1;
    }
}
