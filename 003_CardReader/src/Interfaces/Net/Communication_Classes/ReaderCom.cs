/*
 * Carries one request to DravotorCardCodingSiemens and its results back: cType and the CC or PP
 * part go in, while GetCard fills UID, CardInfo and Coded.
 */
using CardReader.Device;

namespace CardReader.Interfaces.Net.Communication_Classes
{
    /// <summary>
    /// Request and result object passed between callers and DravotorCardCodingSiemens.
    /// </summary>
    public class ReaderCom
    {
        public CardReaderCardInformation CardInfo;
        public PP_CardSiemens PPCard;
        public CC_CardSiemens CCCard;

        public string UID;
        public CardTypes cType
        {
            get
            {
                return _cType;
            }
            set
            {
                _cType = value;
            }
        }
        /// <summary>
        /// None by default, for which WriteCard returns false.
        /// </summary>
        CardTypes _cType = CardTypes.None;
        public bool Coded;
    }
}
