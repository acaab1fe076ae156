/*
 * Describes one card data field by id, name, type code, length and string value. Two internal
 * enums give the field index positions for the PP and CC field sets.
 */
namespace CardReader.Interfaces.Wrapper
{
    public struct CardDataFieldInfo
    {
        public int nID;
        public string szName;
        public int nFieldType;
        public int nLength;
        public string Value;

    }

    enum DataFieldIndexPP
    {
        /// <summary>
        /// None is 99, outside the 0 to 17 range of the real indexes, so it cannot collide with a
        /// field.
        /// </summary>
        None = 99,
        Version = 0,
        KeyCard = 1,
        KCUseCounter = 2,
        Currency = 3,
        Credit = 4,
        Pricelist = 5,
        RebateDate = 6,
        RebateValue = 7,
        TurnoverLeftDate = 8,
        TurnoverLeftValue = 9,
        RevalueID = 10,
        Pincode = 11,
        Deposit = 12,
        Group = 13,
        SubGroup = 14,
        ValidFrom = 15,
        ValidThrough = 16,
        IdentCode = 17
    }

    enum DataFieldIndexCC
    {
        /// <summary>
        /// None is 99 here as well, far above the used indexes 0 to 2.
        /// </summary>
        None = 99,
        GID = 0,
        reserved = 1,
        Codierdatum = 2,
    }
}
