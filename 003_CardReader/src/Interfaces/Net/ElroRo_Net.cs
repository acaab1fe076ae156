/*
 * Wraps one CardReaderBase and forwards most calls to it. InitReader creates that reader from a
 * type name and port and initialises the device. It then copies the device details into
 * DeviceInformationCollection and, when a derived class has set a supported card project, marks
 * the device NOTAVAILABLE for a reader with another project. Many members dereference _cardReader
 * directly, so InitReader must run before them. A few members check for null and return defaults
 * such as false, ERROR or 99. DoActionCard routes the reader's completion through the virtual
 * CallBackCardReaderAction before it reaches the caller's delegate.
 */
using System;
using System.Diagnostics;
using CardReader.Application;
using CardReader.Base;
using CardReader.Control;
using CardReader.Device;
using CardReader.Files;
using CardReader.Reader;
using CardReader.CardContent;
using CardReader.Logging;
using CardReader.Action;
using CardReader.CardHandler.Model;
using CardReader.Communication;

namespace CardReader.Interfaces.Net
{
    public class ElroRo_Net
    {
        protected CardReaderBase _cardReader;
        protected ElroRoDeviceInformation _DeviceInformationCollection;
        /// <summary>
        /// NotDefined turns off the project check at the end of InitReader.
        /// </summary>
        protected CardReader.Control.CardProjects _SupporteCardProject = CardProjects.NotDefined;

        /// <summary>
        /// DoActionCard sets this and CallBackCardReaderAction calls it; a later DoActionCard
        /// replaces it.
        /// </summary>
        protected DelegatevoidInt _delegateCardActionReady;
        /// <summary>
        /// ErrorText maps this code to a message.
        /// </summary>
        protected CardReaderWriteErrorCodes _ErrorCode;

        public ElroRo_Net()
        {
            // Initialize(false) runs here and again in InitReader on the port path.
            Application_Values_CardReader.Initialize(false);
        }

        public ElroRoDeviceInformation DeviceInformationCollection
        {
            get
            {
                return _DeviceInformationCollection;
            }
        }
        public CardReaderCardInformation ActualInfo
        {
            get
            {
                // Returns the reader's own information object, which GetCard and GetCardID
                // refresh.
                return _cardReader._CristrCardReaderInformation;
            }
        }
        public bool AllowShowCardReaderForm
        {
            get
            {
                // Reads false when there is no reader or chip control, as AllowAutoCode and
                // ElectronicPurse also do.
                if (_cardReader != null && _cardReader.ChipControl != null)
                {
                    return _cardReader.ChipControl.CardReaderShowForm;
                }
                else
                {
                    return false;
                }
            }
        }
        public bool AllowAutoCode
        {
            get
            {
                if (_cardReader != null && _cardReader.ChipControl != null)
                {
                    return _cardReader.ChipControl.AutoCoding;
                }
                else
                {
                    return false;
                }
            }
        }
        public bool ElectronicPurse
        {
            get
            {
                if (_cardReader != null && _cardReader.ChipControl != null)
                {
                    return _cardReader.ChipControl.crIInformation.ElectronicPurse;
                }
                else
                    return false;
            }
        }
        public bool TransactionWritingOK
        {
            get
            {
                if (_cardReader != null)
                {
                    return _cardReader.TransactionOK;
                }
                else return false;
            }
        }
        public void DoActionCard(DelegatevoidInt ActionReady)
        {
            _delegateCardActionReady = ActionReady;
            // When it is done, the reader calls CallBackCardReaderAction, which derived classes
            // can override before the stored delegate is reached.
            _cardReader.DoActionCard(new DelegatevoidInt(CallBackCardReaderAction));
        }
        protected virtual void CallBackCardReaderAction(int errorCode)
        {
            // A null delegate is skipped.
            if (_delegateCardActionReady != null) _delegateCardActionReady(errorCode);
        }
        public CardProjects CardProject
        {
            get
            {
                return _cardReader.CardProject;
            }
        }
        public DeviceStatus DeviceStatus
        {
            get
            {
                // No reader reads as ERROR.
                if (_cardReader == null)
                    return DeviceStatus.ERROR;
                else return _cardReader.DeviceInfo.DeviceStatus;
            }
        }
        public void RepairCRCs() 
        {
            _cardReader.RepairCRCs();
        }
        public void SetValue(string name, string Value)
        {
            _cardReader.SetValue(name, Value);
        }
        public void SetValue(string ValueString)
        {
            _cardReader.SetValue(ValueString);
        }
        public string GetVersion()
        {
            // Returns the reader's full type name; for example, after InitReader with type "ACS"
            // it is CardReader.Reader.ACR.ACS_WinScard.
            Type use = _cardReader.GetType();
            string ret = use.ToString();
            return ret;
        }
        public void Dispose() 
        {
            // Accepting stops before the device and then the reader are disposed; without a reader
            // nothing happens.
            if (_cardReader != null)
            {
                _cardReader.StopCardAccepting();
                _cardReader.DisposeDevice();
                _cardReader.Dispose();
            }
        }
        public void ResetGuestCard(bool reset)
        {
            _cardReader.ResetGuestCard(reset);
        } 
        public virtual void StartCardAccepting(DelegateCarderNewCard CardIDChangedcallback)
        {
            // The call is dropped unless the device status is OK, and in that case the callback
            // never fires.
            if (_cardReader != null)
                if (_cardReader.DeviceInfo.DeviceStatus == CardReader.Device.DeviceStatus.OK)
                    _cardReader.StartCardAccepting(CardIDChangedcallback); 
        }
        public virtual void StopCardAccepting() 
        {
            if (_cardReader != null)
                _cardReader.StopCardAccepting(); 
        }
        public CardReaderCardInformation GetCard()
        {
            // Without a reader a new information object with StructType NONE is returned.
            // Otherwise a forced read refreshes the reader's information and that same object is
            // returned.
            if (_cardReader == null)
            {
                CardReaderCardInformation info = new CardReaderCardInformation();
                info.StructType = CardInformationType.NONE;
                return info;
            }
            _cardReader.GetCardID(true);
            return _cardReader._CristrCardReaderInformation;
        } 
        public string GetCardID(bool forceread)
        {
            return _cardReader.GetCardID(forceread);
        }
        public int SetBalance(decimal newSaldo, string UID)
        {
            // 99 means there is no reader. The amount is converted from decimal to double before
            // the reader gets it.
            if (_cardReader == null)
            {
                return 99;
            }
            return _cardReader.SetBalance((double)newSaldo, UID); 
        }
        public int SetBalance(decimal newSaldo)
        {
            if (_cardReader == null)
            {
                return 99;
            }
            return _cardReader.SetBalance((double) newSaldo);
        }
        public void InitReader(string type, string port, bool logging)
        {
            // A null or empty port yields CardReaderDefault and returns without device setup,
            // saved settings, DeviceInformationCollection or the project check.
            if (port == string.Empty || port == null)
            {
                _cardReader = new CardReader.Reader.CardReaderDefault();
            }
            else
            {
                CardReader.Device.DeviceSettings dset = new CardReader.Device.DeviceSettings();
                Application_Values_CardReader.Initialize(false);
                // The debug level is raised only when logging is requested, and this happens after
                // the Initialize call above.
                if (logging)
                {
                    Application_Values_CardReader.ReaderSetting.LoggerSettings.DebugLevel = DebugLevel.Debug;
                }
                dset.Port = port;
                // ACS and ACS_Writer build the same reader class, both with DeviceTyp "ACS". An
                // unknown type falls back to CardReaderDefault and returns before device setup.
                switch (type)
                {
                    case "LegicSM4200":
                        _cardReader = new CardReader.Reader.Legic.SM4200_SerielPort(dset);
                        break;
                    case "LegicSM4500":
                        _cardReader = new CardReader.Reader.Legic.SM4500_SerialPort(dset);
                        break;
                    case "ACS":
                    case "ACS_Writer":
                        dset.DeviceTyp = type.Replace("_Writer", "");
                        _cardReader = new CardReader.Reader.ACR.ACS_WinScard(dset); 
                        break;
                    default:
                        _cardReader = new CardReader.Reader.CardReaderDefault();
                        return;
                }
                // The device is initialised only when construction reported no error and the
                // status is OK; otherwise the status is forced to ERROR.
                if (!_cardReader.InitError && _cardReader.DeviceInfo.DeviceStatus == DeviceStatus.OK)
                    _cardReader.InitializeDevice();
                else
                    _cardReader.DeviceInfo.DeviceStatus = DeviceStatus.ERROR;
                // Port and type are kept in the global reader settings.
                Application_Values_CardReader.ReaderSetting.ReaderSettings.Port = dset.Port;
                Application_Values_CardReader.ReaderSetting.ReaderSettings.Type = type;
                _DeviceInformationCollection = new ElroRoDeviceInformation();
                _DeviceInformationCollection.CardReaderType = _cardReader.GetType().ToString();
                _DeviceInformationCollection.Status = _cardReader.DeviceInfo.DeviceStatus.ToString();
                _DeviceInformationCollection.Activation = _cardReader.ActivationStatus.ToString();
                _DeviceInformationCollection.CardProject = _cardReader.CardProject.ToString();
                _DeviceInformationCollection.AvailableCards = _cardReader.AvailableCards;
                _DeviceInformationCollection.WriteingPossible = _cardReader.AvailableToWriteCard;
                _DeviceInformationCollection.ErrorOnBinary = _cardReader.ErrorOnBinary;
                _DeviceInformationCollection.Actions_Type = _cardReader.actions;
                // This check runs after InitializeDevice. A reader with another project, such as
                // mifare_openPaymentGID for the Siemens coder, is therefore initialised first and
                // then marked NOTAVAILABLE.
                if (_SupporteCardProject != CardProjects.NotDefined)
                {
                    if (_cardReader.CardProject != _SupporteCardProject)
                    {
                        _cardReader.DeviceInfo.DeviceStatus = CardReader.Device.DeviceStatus.NOTAVAILABLE;
                        Logger_Reader.WriteEntry("Init Reader", "CardProject not supportet for this type- get other daten.bin", DebugLevel.None, "");
                    }
                }
            }
        }
        public void SetActionPRogressStatusCaller(DelegateVoidNoParameter ActionProgressStatus)
        {
            _cardReader.SetActionPRogressStatusCaller(ActionProgressStatus);
        }
        public int setAction(CardAction ActionTodo)
        {
            return _cardReader.setAction(ActionTodo);
        }
        public void SetGuestHospitality(Gusthospitality hospitality)
        {
            _cardReader.SetGuestHospitality(hospitality);
        }
        public void BlockUndBlockCard(SperrFlags flag)
        {
            _cardReader.BlockUndBlockCard(flag);
        }
        public void BlockUndBlockCard(SperrFlags flag, CardReaderCardInformation cardInformation)
        {
            _cardReader.BlockUndBlockCard(flag, cardInformation);
        }
        public void WriteActionThread()
        {
            _cardReader.WriteActionThread();
        }
        /// <summary>
        /// Returns the reader's write result code, and the Siemens coder treats 0 as success.
        /// </summary>
        public int WriteAction()
        {
            return _cardReader.WriteAction();
        }
        public void SetDeviceStatusDelegate(DelegateVoidDeviceStatus deviceStatus)
        {
            // Without a reader the delegate is not registered.
            if (_cardReader != null)
            {
                _cardReader.Set_DeviceStatusDelegate(deviceStatus); 
            }
        }
        public string ErrorText
        {
            get
            {
                string ret = string.Empty;
                // Unmapped codes give "". OTHERCARD appends the reader's writing error text with
                // no separator.
                switch (_ErrorCode)
                {
                    case CardReaderWriteErrorCodes.NOT_IMPLEMENTED:
                        ret = "Progress not implemented";
                        break;
                    case CardReaderWriteErrorCodes.NOTHINGCHANGED:
                        ret = "Nothing Changed";
                        break;
                    case CardReaderWriteErrorCodes.OTHERCARD:
                        ret = "No or other card, writting not allowed"+_cardReader.ErrorStringWriting;
                        break;
                    case CardReaderWriteErrorCodes.SEGMENT_INTEGRITY_DESTROYED:
                        ret = "Error while writting process, segment integrity probably 'destroyed'";
                        break;
                    default:
                        break;
                }
                return ret;
            }
        }
        public string InvalidStatusText
        {
            get
            {
                string Invalidstg = string.Empty;
                // Any status not listed gives "".
                switch (_cardReader._CristrCardReaderInformation.CardInvalidStatus)
                {
                    case CardInvalidStatus.OK:
                        Invalidstg = "OK";
                        break;
                    case CardInvalidStatus.USERSEGMENTFAILED:
                        Invalidstg = "UserSegmentFailed";
                        break;
                    case CardInvalidStatus.BALANCEDIFERENT:
                        Invalidstg = "Saldo und Schattensaldo unterschiedlich";
                        break;
                    case CardInvalidStatus.CASHSEGMENTFAILED:
                        Invalidstg = "CashSegment Fehlt";
                        break;
                    case CardInvalidStatus.BALANCECRCNOK:
                        Invalidstg = "CashSpeicherCRC falsch";
                        break;
                    case CardInvalidStatus.SHADOWCRCNOK:
                        Invalidstg = "SchattenSpeicherCRC falsch";
                        break;
                }
                return Invalidstg;
            }
        }
        /// <summary>
        /// Only customer "CYRETIX" with a LegicCYRETIX_Prime memory gives the matrix string; that
        /// customer with any other memory gives "".
        /// </summary>
        public string GetStructTextCustomerFormatet(string customer)
        {
            // The comparison is ordinal and case-sensitive, so any other value, including
            // "cyretix" and null, gives ActualInfo.ToString().
            if (customer != "CYRETIX")
                return ActualInfo.ToString();
            else
            {
                if (_cardReader.CardMemoryClss != null && _cardReader.CardMemoryClss.GetType() == typeof(LegicCYRETIX_Prime))
                {
                    LegicCYRETIX_Prime temp = (LegicCYRETIX_Prime)_cardReader.CardMemoryClss;
                    if (temp != null)
                        return temp.GetMatrixString();
                    return string.Empty;
                }
                return string.Empty;
            }
        }
        public bool SetGuestCardSpecificValues(bool shouldCardBeActive)
        {
            // Without an electronic purse or a layout nothing is set and true is returned;
            // otherwise the layout's own result is returned.
            if (!_cardReader.ChipControl.crIInformation.ElectronicPurse)
                return true;
            if (_cardReader.CardMemoryClss == null)
                return true;
            bool ret = _cardReader.CardMemoryClss.SetGuestCardSpecificValues(shouldCardBeActive);
            return ret;
        }
    }
}
