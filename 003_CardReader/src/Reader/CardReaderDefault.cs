/*
 * A reader that talks to no device. The constructor reports an empty reader, an OK card state and
 * a NOTAVAILABLE device, and every device-specific hook does nothing.
 */
namespace CardReader.Reader
{
    using CardReader;
    using CardReader.Communication;
    using CardReader.Device;
    using CardReader.Helper;
    using CardReader.Logging;
    using System.IO.Ports;

    public class CardReaderDefault : CardReaderBase
    {
        public CardReaderDefault()
        {
            this._CristrCardReaderInformation.CardReaderCardStatus = CardReader.Device.CardReaderCardStatus.READEREMPTY;
            this._CristrCardReaderInformation.CardInvalidStatus = CardInvalidStatus.OK;
            this.SetDeviceStatus(DeviceStatus.NOTAVAILABLE);
        }

        protected override void DisposeDeviceSpec()
        {
        }

        protected override string getUID()
        {
            // No card UID is ever read, so callers always receive an empty string.
            return string.Empty;
        }

        protected override void InitializeDeviceSpecs()
        {
        }

        protected override void KeyHandling()
        {
        }

        protected override void SearchandSelectCard()
        {
        }

        protected override void SelectTXP()
        {
        }
    }
}
