/*
 * A version 1 reader of the binary property data that maps property names to their line positions.
 */
using System;


namespace CardReader.Helper
{
    public class CardReaderV1 : BinaryReaderBase
    {
        #region Attributes
        /// <summary>
        /// Positions 0 to 17, one per line, which is why the constructor asks for at least 18
        /// lines.
        /// </summary>
        protected enum CardReaderBinaryProperties
        {
            Version = 0,
            TxpType = 1,
            IdentityType = 2,
            Hersteller = 3,
            UserSegment = 4,
            CashSegment = 5,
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

        #endregion

        #region Construction / Destruction
        public CardReaderV1(string Project)
            : base(Project)
        {
            _binaryMinLength = 18;
        }
        #endregion Construction / Destruction

        #region Public Method

        public override string GetPropertie(string PropertieName)
        {

            CardReaderBinaryProperties PropId = (CardReaderBinaryProperties)Enum.Parse(typeof(CardReaderBinaryProperties), PropertieName);
            return getPropertie((int)PropId);

        }

        #endregion Public Method

    }
}
