/*
 * Lists the binary settings by name: version, type and manufacturer fields, three segments with an
 * A and a B key each, three registration keys, a registration date and a feature byte.
 */
namespace CardReader.Control
{
    public enum CardReaderBinaryProperties
    {
	    Version,
	    TxpType,
	    IdentityType,
	    Hersteller,
        UserSegment,
        CashSegment,
        CommonSegment,
        UserKeyA,
        UserKeyB,
        CashKeyA,
        CashKeyB,
        CommonKeyA,
        CommonKeyB,
        RegKey1,
        RegKey2,
        RegKey3,
        RegDate,
        FeatureByte
    }
}
