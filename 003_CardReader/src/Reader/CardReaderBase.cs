/*
 * Drives a card reader that polls for a contactless card, reads the card's memory definition,
 * fills a shared card-information object and writes balance, action and initialization changes
 * back for Legic segments and Mifare Classic sectors. StartCardAccepting runs a monitor thread
 * that calls GetCardID in a loop; GetCardID calls the derived SearchandSelectCard, and when the
 * UID changes it runs IdentifyCard, ReadData, FillActualSegmentToCardStruct and DoAction, then the
 * callback reports the card. Writes go through WriteDataToCard, which stops the monitor thread,
 * checks that the same UID is still present, writes through WriteData and restarts polling.
 * _CardMemoryClass (the current memory definition) and _CristrCardReaderInformation are the state
 * that every read, write and display path shares. Init_CardReader must run first because it
 * creates the chip controller that supplies card type, memory definition, action store and locking
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CardReader.Action;
using CardReader.Application;
using CardReader.Base;
using CardReader.CardContent;
using CardReader.CardHandler.Model;
using CardReader.Control;
using CardReader.Device;
using CardReader.Extenstions;
using CardReader.Files;
using CardReader.Logging;
using CardReader.OutputDevice;
using CardReader.Settings;
using CardReader.Communication;

namespace CardReader.Reader
{
    /// <summary>
    /// Abstract reader base: derived classes supply KeyHandling, SearchandSelectCard, SelectTXP and
    /// getUID, and may override ifInsertKeyToReader to load Mifare keys into the reader; everything
    /// else here builds on those hooks.
    /// </summary>
    [Guid("978ec0c0-fbcc-4c26-ba40-13dd677730c8")]
    public abstract class CardReaderBase : CardReader.Device.DeviceBase, ICardReader, IDisposable
    {
        /// <summary>
        /// Counts consecutive reading errors for the card in the field; GetCardID retries silently
        /// while it is below 3 and resets it to 0 once no card is present.
        /// </summary>
        protected int _ReadErrorCounter = 0;

        /// <summary>
        /// Scratch Mifare definition that GetCardID fills with each root key in turn to read the
        /// manufacturer block; it is reset after every use so no key carries over to the next card.
        /// </summary>
        private Base.CardMemoryMifareClassic_ManufactarerBlock _Classicmanufactar =
            new Base.CardMemoryMifareClassic_ManufactarerBlock();

        protected const int MaxReadingTry = 3;
        protected OutputDevice.SupportedDevices _OutputDeviceType = OutputDevice.SupportedDevices.None;
        /// <summary>
        /// Copied from the chip controller in Init_CardReader so callers can see whether controller
        /// setup failed.
        /// </summary>
        public bool InitError = false;
        protected object SaldoLockObjet = new object();
        /// <summary>
        /// Lock held for the whole body of GetCardID, so a poll from the monitor thread and a
        /// direct call never select and read the card at the same time.
        /// </summary>
        protected object TempHelper = new object();
        /// <summary>
        /// Ensures the welcome text is written only once per no-card period instead of on every
        /// poll; cleared whenever the UID changes.
        /// </summary>
        private bool NoCardOutputet = false;
        /// <summary>
        /// Result of the last Legic write as judged by IsWritingOK on the last value written;
        /// exposed through TransactionOK.
        /// </summary>
        protected bool _TransWritingOK = false;
        protected Random ran = new Random();
        /// <summary>
        /// Sector number the reader last selected; ReadMifareBlock skips the key load and
        /// SELECT_SECTOR while a block lies in this sector, and -1 forces a fresh selection.
        /// </summary>
        protected volatile int MifareSectorAuthenticatetd = -1;
        /// <summary>
        /// Sector whose SELECT_SECTOR failed; ReadMifareData skips all further blocks of that
        /// sector until ForceAuthentification sets it back to -1.
        /// </summary>
        protected volatile int MifareSectorError = -1;
        public bool NewCommands = true;
        /// <summary>
        /// Cleared by the GETCARDID reset so the transponder is selected again for the next card.
        /// </summary>
        protected volatile bool _Txp_Selected = false;
        /// <summary>
        /// Loop flag of the monitor thread; clearing it makes the thread finish its current poll
        /// and exit.
        /// </summary>
        protected volatile bool _StartCardAccepting_startet = false;
        /// <summary>
        /// Pause in milliseconds between polls for electronic-purse readers; 0 means the loop polls
        /// again without pausing.
        /// </summary>
        protected int _CardPollingIntervall = 0;
        /// <summary>
        /// Handshake flag: StopCardAccepting sets it and waits until the exiting monitor thread
        /// clears it, and while it is set StartCardAccepting does not start a new thread.
        /// </summary>
        protected volatile bool _dontStartCardAccepting = false;
        /// <summary>
        /// Taken from the chip controller; when false every public operation returns early, mostly
        /// with -99 or NOTAVAILABLE.
        /// </summary>
        protected bool _Activated = false;

        #region Class Members

        /// <summary>
        /// Set by GetCardID when a different UID appears and consumed by the monitor thread, which
        /// fires the callback once per change.
        /// </summary>
        protected bool _CardChanged = true;
        /// <summary>
        /// UID that GetCardID reads right after SearchandSelectCard; an empty string is treated as
        /// no card in the field.
        /// </summary>
        protected string _CollisionUID;
        /// <summary>
        /// In-memory copy of uids.txt, loaded in Init_CardReader, extended with each new
        /// raw;converted UID pair and written back in full by Dispose.
        /// </summary>
        private List<string> logginguids;
        public string actions;
        protected bool _ReadingError_Reset = false;
        /// <summary>
        /// Set by WriteDataToCard before a write; the next GETCARDID reset consumes it and keeps
        /// the card information instead of clearing it, so restarting polling after a write does
        /// not wipe the data just written.
        /// </summary>
        public bool CardNothingChangedSetBalance = false;

        protected OutputDevice.OutPutDevice_Base _outputDev;

        /// <summary>
        /// Last UID seen by GetCardID; setting it to an empty string makes the next poll treat the
        /// card in the field as a new card.
        /// </summary>
        protected string _oldUID = null;
        /// <summary>
        /// UID the caller expects, set by SetBalance(balance, UID) and consumed once by
        /// WriteDataToCard; when empty, the last UID read is used instead.
        /// </summary>
        protected string _UIDtoCompare = string.Empty;
        protected bool _WritingOK = false;
        /// <summary>
        /// Wait limit given to the communication layer for every SEARCH_SEGMENT command.
        /// </summary>
        protected int _SearchSegmentTimeOuts = 6;
        private const string UIDLoggingName = "uids.txt";
        /// <summary>
        /// Keys are segment stamp strings; AddLegicSegmentWithDefaults refuses with -9 to add a
        /// segment whose stamp has no entry here.
        /// </summary>
        protected Dictionary<string, TokenInformation> TokensInRom = new Dictionary<string, TokenInformation>();

        #endregion

        protected const int MaxWriteErrors = 1;

        #region Protected Function Parts

        protected abstract override void KeyHandling();

        protected abstract void SearchandSelectCard();

        protected abstract void SelectTXP();

        protected abstract string getUID();

        #endregion

        #region Private Members

        /// <summary>
        /// Current memory definition; ReadData, the Legic and Mifare write methods and
        /// FillActualSegmentToCardStruct all replace it, so after any of them it points at the
        /// memory that was just handled.
        /// </summary>
        protected CardMemoryBase _CardMemoryClass;

        protected int? _CashIndex;
        protected int? _commonIndex;
        protected int? _actionIndex;
        protected int _actualIndex;
        protected int? _writingindex;

        /// <summary>
        /// Callback given to StartCardAccepting and invoked by the monitor thread with the card
        /// information; WriteDataToCard reuses it when it restarts polling after a write.
        /// </summary>
        protected DelegateCarderNewCard _callbackDCardReaderStartCardAccepting;
        protected DelegateVoidNoParameter _ActionProgressStatus;
        protected DelegateVoidNoParameter _morethanoneCardDelegate;
        public string ErrorStringWriting;

        protected DelegatevoidInt _delegateCardActionReady;
        protected volatile bool _StopProgress = false;
        /// <summary>
        /// Non-null while polling runs; WriteDataToCard uses it to decide whether it must stop and
        /// later restart the monitor thread.
        /// </summary>
        protected Thread _monitorThread;
        /// <summary>
        /// Set to true when ReadMifareData starts and cleared by ReadMifareBlock once a sector has
        /// been selected; if still true when the read ends, no block reached the READ step and the
        /// read reports AUTHENTICATE_ERROR.
        /// </summary>
        protected bool _ReadingCreditPresent;
        /// <summary>
        /// Set by DoAction when writing an action fails and cleared by the SETBALANCE reset.
        /// </summary>
        protected bool _balanceError;
        /// <summary>
        /// Holds the last enum result of a read or write helper; callers cast it to the matching
        /// enum type, so the cast must fit the helper that set it.
        /// </summary>
        protected Enum _EmRetCode;
        protected int _IntRetCode;
        /// <summary>
        /// Result of WriteDataToCard; NONE means the write went through or there was nothing to
        /// write.
        /// </summary>
        protected CardReaderWriteErrorCodes _ErrorCode;

        #endregion

        #region Public Members

        public CardReaderMifareConnectionReturnCodes _MifareErrorCode;
        protected CardReaderLegicConnectionReturnCodes _LegicErrorCode;
        /// <summary>
        /// Target balance in cents set by SetBalance and rounded to a whole number in
        /// WriteDataToCard before it is written.
        /// </summary>
        protected double _amounttoWrite;

        /// <summary>
        /// Card information shared by all paths: GetCardID and FillActualSegmentToCardStruct fill
        /// it, the callback receives it, and the display and receipt code read from it.
        /// </summary>
        public CardReaderCardInformation _CristrCardReaderInformation;

        #endregion

        /// <summary>
        /// When true, values of type crc16 are written as two 0xFF bytes through WRITE_SEGMENT
        /// instead of asking the card to create the CRC.
        /// </summary>
        protected bool _WriteNoLegicCRCS = false;
        protected bool _AvailableToWriteCard = true;

        #region Readingstuct und CardTypeclass

        /// <summary>
        /// Stamp that matched the last successful SEARCH_SEGMENT during a read; WriteLEgicData
        /// reuses it for segments without a stamp, and RepairCRCs clears it.
        /// </summary>
        protected byte[] ActualReadingStamp;
        /// <summary>
        /// Created in Init_CardReader; provides card type, purse flag, memory definition, action
        /// store, locking helper and activation state.
        /// </summary>
        protected ChipControll_Base _chipController;
        protected bool _bactualCardSector;
        protected bool _bactualValue;
        /// <summary>
        /// Copy of the controller's reader information taken in InitCardHandling; crIInformation
        /// returns this copy.
        /// </summary>
        protected CardReaderInformation _InformationStruct;

        #endregion

        protected int _AvailableCards;
        /// <summary>
        /// Pause in milliseconds between polls for readers that are not electronic purses.
        /// </summary>
        protected const int _POLLINGINTERVALL = 350;

        #region MyRegion

        /// <summary>
        /// Set by WriteDataToCard just before restarting polling, so the restarted thread starts
        /// with _CardChanged false and does not report the card just written as a new card.
        /// </summary>
        protected bool InWriteProgress;

        #endregion

        /// <summary>
        /// Cast of the inherited communication object; if it does not implement
        /// ICardReaderCommunication, GetCardID's UID conversion throws InvalidCastException.
        /// </summary>
        private ICardReaderCommunication _ReaderCom => (ICardReaderCommunication) _communication;

        #region Protected Members

        /// <summary>
        /// Protection data handed to a memory definition through SetProtectedAr before each read
        /// and before RepairCRCs.
        /// </summary>
        protected byte[] _ProtectingData;
        /// <summary>
        /// Consulted by IsValidCard; when null, lock lists are not checked.
        /// </summary>
        protected LockingHelper _LockingHelper;

        #endregion

        /// <summary>
        /// Store of pending card actions; when null, GetCardID skips DoAction entirely.
        /// </summary>
        protected ActionDaoBase _ActionDao;

        /// <summary>
        /// Both shortcuts read the settings on every access, so changes to the reader settings take
        /// effect without reinitialising.
        /// </summary>
        private Settings_Output _Displaysettings => Application_Values_CardReader.ReaderSetting.DisplaySettings;
        private MemoryHandling _HandlingOptions => Application_Values_CardReader.ReaderSetting.MemoryHandling;

        /// <summary>
        /// Write-only; InitOutput overwrites the value from the display settings when it creates
        /// the device.
        /// </summary>
        public SupportedDevices SdOutPutType
        {
            set { _OutputDeviceType = value; }
        }

        #region InitCARDReader

        /// <summary>
        /// Order matters: the UID log is loaded first, then the controller is created and
        /// InitCardHandling pulls memory, action store and locking helper from it before the
        /// activation and error flags are copied, and the display is set up last.
        /// </summary>
        protected virtual void Init_CardReader()
        {
            logginguids = new List<string>();
            if (File.Exists(UIDLoggingName))
            {
                logginguids = File.ReadAllLines(UIDLoggingName).ToList();
            }

            // Resets the shared card information before the first poll.
            _CristrCardReaderInformation.InitStruct();

            _chipController = new ChipControll_Binary(_settings.ProjectName);
            InitCardHandling();
            _Activated = _chipController.Activated;
            // The ERROR check runs after this one, so a reader that is inactive and has a binary
            // error ends with status ERROR.
            if (!_Activated)
            {
                DeviceInfo.DeviceStatus = DeviceStatus.NOTAVAILABLE;
            }
            InitError = _chipController.intiError;
            if (_chipController.ErrorOnBinary)
            {
                DeviceInfo.DeviceStatus = DeviceStatus.ERROR;
            }

            actions = _ActionDao != null ? _ActionDao.GetType().ToString() : " keine ";
            Logger_Reader.WriteEntry("InitReader", Assembly.GetExecutingAssembly().GetName().Version.ToString(), DebugLevel.None);
            InitOutput();
            WriteToDisplay(_Displaysettings.WelcomeMessage);
        }

        /// <summary>
        /// Creates the output device only once; if initialisation fails the field stays null, so
        /// WriteToDisplay and ClearDisplay become no-ops that return false.
        /// </summary>
        protected void InitOutput()
        {

            if (_outputDev == null)
            {
                _OutputDeviceType = _Displaysettings.DisplayType;
                _outputDev = OutPutDevice_Base.getOutPutDevice(_OutputDeviceType, "");
                if (_outputDev != null)
                {
                    if (!_outputDev.InitializeDevice())
                    {
                        _outputDev = null;
                    }
                }
            }
        }

        /// <summary>
        /// Turns the display red and shows the do-not-remove text while a write runs; skipped when
        /// the text is empty.
        /// </summary>
        protected void DisplayWritingStart()
        {
            if (_outputDev != null && _Displaysettings.DontRemoveCard != "")
            {
                _outputDev.SetColor(Color.Red);
                WriteToDisplay(_Displaysettings.DontRemoveCard);
            }
        }

        /// <summary>
        /// Turns the display back to green; called at the end of WriteDataToCard on every path,
        /// including when no write took place.
        /// </summary>
        protected void DisplayWritingEnd()
        {
            if (_outputDev != null)
            {
                _outputDev.SetColor(Color.Green);
            }
        }

        /// <summary>
        /// A failure is only logged; fields assigned before the exception keep their new values and
        /// later ones keep their previous values, which are null on the first call.
        /// </summary>
        protected void InitCardHandling()
        {

            try
            {
                _InformationStruct = _chipController.crIInformation;
                _CardMemoryClass = _chipController.GetMemoryDefinition(true);
                _ActionDao = _chipController.GetActionDao();
                _LockingHelper = _chipController.GetLockingHelper();
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
            }
        }

        #endregion

        #region Set Of Members

        /// <summary>
        /// Only has an effect when the current memory definition is exactly LegicCYRETIX_Prime. Derived
        /// types are ignored because the check compares the type exactly.
        /// </summary>
        public void SetValue(string ValueString)
        {
            if (_CardMemoryClass != null)
            {
                if (_CardMemoryClass.GetType() == typeof(LegicCYRETIX_Prime))
                {
                    _CardMemoryClass.SetValue(ValueString);
                }
            }
        }

        #endregion

        #region ReadData

        /// <summary>
        /// Reads the given memory definition from the card and makes it the current one. It returns
        /// 0 when the read succeeded or for Legic CRC_FALSE. It returns 1 for other Legic failures
        /// and for Mifare authentication errors or exceptions, and -1 for a Mifare read error or an
        /// unsupported card type. IdentifyCard maps -1 to a reading error and 1 to an invalid card.
        /// </summary>
        public int ReadData(CardMemoryBase segment)
        {
            // Protection data is applied before reading so the memory definition can use it while
            // decoding.
            if (_ProtectingData != null)
            {
                segment.SetProtectedAr(_ProtectingData);
            }
            // Stays -1 for a card type that neither case handles.
            int iRetVal = -1;
            switch (_chipController.crIInformation.CartType)
            {
                case CardReaderCardTypes.LegicAdvant:
                    iRetVal = 0;
                    _EmRetCode = ReadLEgicData(segment);
                    if ((CardReaderLegicConnectionReturnCodes) _EmRetCode != CardReaderLegicConnectionReturnCodes.SUCCESS)
                    {
                        iRetVal = 1;
                        Logger_Reader.WriteEntry("ReadLegic", _EmRetCode.ToString(), DebugLevel.Service);
                        switch ((CardReaderLegicConnectionReturnCodes)_EmRetCode)
                        {
                            // This return skips the assignment below, but ReadLEgicData already
                            // made segment the current memory on entry.
                            case CardReaderLegicConnectionReturnCodes.CRC_FALSE:
                                return 0;
                        }

                    }

                    break;
                // Any Mifare code other than those listed (for example SELECT_SECTOR_ERROR) leaves
                // iRetVal at 0.
                case CardReaderCardTypes.MifareClassic:
                    iRetVal = 0;
                    _EmRetCode = ReadMifareData(segment);
                    _MifareErrorCode = (CardReaderMifareConnectionReturnCodes)_EmRetCode;
                    switch (_MifareErrorCode)
                    {
                        case CardReaderMifareConnectionReturnCodes.SUCCESS:
                            break;
                        case CardReaderMifareConnectionReturnCodes.AUTHENTICATE_ERROR:
                        case CardReaderMifareConnectionReturnCodes.CATCHINFUNCTION:
                            iRetVal = 1;
                            break;
                        case CardReaderMifareConnectionReturnCodes.READ_ERROR:
                            iRetVal = -1;
                            break;
                    }
                    break;
            }
            // The current memory is replaced even after a failed read, so later fills and writes
            // use the definition that was just read.
            _CardMemoryClass = segment;
            return iRetVal;
        }

        /// <summary>
        /// Tries each known stamp until SEARCH_SEGMENT succeeds, then reads the segment and checks
        /// every logical CRC on the card. The stamp that matched is kept in ActualReadingStamp so
        /// that writes address the same segment. Exceptions are logged and yield CATCHINFUNCTION.
        /// </summary>
        protected CardReaderLegicConnectionReturnCodes ReadLegicSegment(
            LegiCardSegment actualSegment)
        {
            // Casts the current memory, not the segment's owner, so _CardMemoryClass must already
            // be a CardMemoryLegic; ReadLEgicData sets it before calling here.
            CardMemoryLegic CardMemoryLegic = (CardMemoryLegic)_CardMemoryClass;
            object[] values = new[] { actualSegment };
            bool StampFound = false;

            if (actualSegment.Stamps == null)
                return CardReaderLegicConnectionReturnCodes.SEGMENT_NOT_FOUND;

            try
            {
                // Stamps are tried in list order; the first one the reader finds wins and the
                // remaining ones are not tried.
                for (int i = 0; i < actualSegment.Stamps.Count; i++)
                {
                    actualSegment.ActualStamp = actualSegment.Stamps[i];
                    // Every search gets the search wait limit, replacing whatever limit the
                    // previous command left.
                    _communication._WaitingMax = _SearchSegmentTimeOuts;
                    values = new object[] { actualSegment };
                    _ResponseData = WriteCommand(LegicCardCommands.SEARCH_SEGMENT, values,
                        TransmitionState_Command.WithConnect);
                    if (_ResponseData.CommandState == ResponseStates.OK)
                    {
                        StampFound = true;
                        ActualReadingStamp = actualSegment.ActualStamp;
                        break;
                    }

                }

                if (!StampFound)
                {
                    return CardReaderLegicConnectionReturnCodes.SEGMENT_NOT_FOUND;
                }
                values = new object[] { actualSegment };
                // Segments longer than 80 bytes get a wait limit of 15 for the read; a segment of
                // exactly 80 bytes keeps the current limit.
                if (actualSegment.Info.DataLength > 80)
                {
                    _communication._WaitingMax = 15;
                }
                _ResponseData = WriteCommand(LegicCardCommands.READ_SEGMENT, values,
                    TransmitionState_Command.OnlySend);
                // The standard wait is restored only when the long-read limit is still in place.
                if (_communication._WaitingMax == 15)
                {
                    _communication.SetWaitingStd();
                }
                if (_ResponseData.CommandState != ResponseStates.OK)
                {
                    return CardReaderLegicConnectionReturnCodes.READERROR;
                }
                CardMemoryLegic.FillActualReadingData(_ResponseData.Data);
                CardMemoryCrcBase CrcReadReheck;
                // Each pass takes the next logical CRC of the segment from the memory, lets the
                // card check it and stores the outcome through SetCrcs; the loop ends when the
                // memory has no CRC left to return.
                while ((CrcReadReheck = CardMemoryLegic.GetActualLegicLocicCrc()) != null)
                {
                    values = new object[] { actualSegment, CrcReadReheck };
                    _ResponseData = WriteCommand(LegicCardCommands.CHECK_CRC, values,
                        TransmitionState_Command.OnlySend);
                    CrcReadReheck.CRC_Ok = _ResponseData.CommandState == ResponseStates.OK;

                    CardMemoryLegic.SetCrcs(CrcReadReheck);
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
                return CardReaderLegicConnectionReturnCodes.CATCHINFUNCTION;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the Legic memory stays the
                // current definition.
                if (CardMemoryLegic != null)
                {
                    _CardMemoryClass = CardMemoryLegic;
                }
            }
            return CardReaderLegicConnectionReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Reads every segment the memory asks for, in its order; the first failing segment's code
        /// is returned at once, and a memory with no segments yields SUCCESS.
        /// </summary>
        protected Enum ReadLEgicData(CardMemoryBase memory)
        {
            CardMemoryLegic CardMemoryLegic = (CardMemoryLegic)memory;

            _CardMemoryClass = memory;
            _LegicErrorCode = CardReaderLegicConnectionReturnCodes.SUCCESS;

            try
            {
                _communication.Connect();
                LegiCardSegment actualSegment;
                // The first call to ReadingSegments gets true so the memory can begin its segment
                // list afresh; later calls get false.
                bool first = true;

                while ((actualSegment = CardMemoryLegic.ReadingSegments(first)) != null)
                {
                    first = false;
                    var retCodeSegment = ReadLegicSegment(actualSegment);
                    if (retCodeSegment != CardReaderLegicConnectionReturnCodes.SUCCESS)
                    {
                        return retCodeSegment;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception also marks the card invalid and appends its message to the CRC
                // error text shown to callers.
                Logger_Reader.WriteError(ex);
                _CristrCardReaderInformation.CRC_ErrorString += ex.Message;
                _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDINVALID;
                _LegicErrorCode = CardReaderLegicConnectionReturnCodes.CATCHINFUNCTION;
            }
            return _LegicErrorCode;
        }

        /// <summary>
        /// Writes each pending value of each writing segment; the outcome is decided by IsWritingOK
        /// on the last value attempted, so nothing to write at all yields CATCHINFUNCTION because
        /// _TransWritingOK stays false.
        /// </summary>
        protected Enum WriteLEgicData(CardMemoryBase memory)
        {
            string lastValueName = string.Empty;
            bool errorHandled = false;
            _TransWritingOK = false;
            int writtenValues = 0;
            CardMemoryLegic CardMemoryLegic = (CardMemoryLegic)memory;

            try
            {
                _communication.Connect();
                LegiCardSegment actualSegment;
                while ((actualSegment = CardMemoryLegic.GetWritingSegment()) != null)
                {
                    // Tells the segment that this search is made for writing, not for reading.
                    actualSegment.SearchForRead = false;
                    // Reuses the stamp found when the card was read, so the write targets the same
                    // segment: the segment's own, or the last one found for a segment not searched.
                    if (ActualReadingStamp != null && actualSegment.ActualStamp == null)
                    {
                        actualSegment.ActualStamp = ActualReadingStamp;
                    }
                    object[] values = new object[] { actualSegment };
                    // The search runs with the search wait limit, and the standard wait is
                    // restored right after so the writes use normal timing.
                    _communication._WaitingMax = _SearchSegmentTimeOuts;
                    _ResponseData = WriteCommand(LegicCardCommands.SEARCH_SEGMENT, values,
                        TransmitionState_Command.WithConnect);
                    if (_communication._WaitingMax == _SearchSegmentTimeOuts)
                    {
                        _communication.SetWaitingStd();
                    }
                    if (_ResponseData.CommandState != ResponseStates.OK)
                    {
                        return CardReaderLegicConnectionReturnCodes.SEGMENT_NOT_FOUND;
                    }

                    CardMemoryValueBase valueToWrite;
                    // writtenValues counts attempts, not successes, because it grows before each
                    // command is sent.
                    while ((valueToWrite = CardMemoryLegic.getActualWritingValue()) != null)
                    {
                        lastValueName = valueToWrite.ValueName;
                        Logger_Reader.WriteEntry("ADD LEGIC VALUE WRITING", "start " + valueToWrite.ValueName, DebugLevel.Debug);
                        writtenValues++;
                        values = new object[] { actualSegment, valueToWrite };
                        byte[] dataToWrite = null;
                        LegicCardCommands command = LegicCardCommands.WRITE_SEGMENT;
                        // For crc16 values dataToWrite stays null and the card computes the CRC
                        // itself through CREATE_CRC.
                        if (valueToWrite.Type == "crc16")
                        {
                            command = LegicCardCommands.CREATE_CRC;
                            if (_WriteNoLegicCRCS)
                            {
                                command = LegicCardCommands.WRITE_SEGMENT;
                                dataToWrite = new byte[] { 0xFF, 0xFF };
                            }
                        }
                        else
                        {
                            dataToWrite = valueToWrite.Values;
                        }

                        _ResponseData = WriteCommand(command, dataToWrite, values,
                            TransmitionState_Command.OnlySend);

                        // On a failed write with more than one attempt, IsWritingOK on the last
                        // value decides; for example the third of three values failing gives
                        // writtenValues 3, and a positive check turns the error into SUCCESS. A
                        // failure on the very first value always yields READERROR.
                        if (_ResponseData.CommandState != ResponseStates.OK)
                        {
                            Logger_Reader.WriteEntry("Write Data", "Error on Write Data", DebugLevel.Service);
                            // Marks the error as handled so the finally block does not evaluate
                            // and reset the writing values a second time.
                            errorHandled = true;
                            _CardMemoryClass = CardMemoryLegic;
                            if (writtenValues > 1)
                            {
                                _TransWritingOK = CardMemoryLegic.IsWritingOK(lastValueName);
                            }
                            _CardMemoryClass.ResetWritingValues();
                            if (_TransWritingOK)
                            {
                                return CardReaderLegicConnectionReturnCodes.SUCCESS;
                            }
                            return CardReaderLegicConnectionReturnCodes.READERROR;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
                _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDINVALID;
                return CardReaderLegicConnectionReturnCodes.CATCHINFUNCTION;
            }
            finally
            {
                // Also runs after the SEGMENT_NOT_FOUND return and after exceptions, so pending
                // writing values are reset on those paths as well.
                if (CardMemoryLegic != null && !errorHandled)
                {
                    _CardMemoryClass = CardMemoryLegic;
                    if (writtenValues >= 1)
                    {
                        _TransWritingOK = CardMemoryLegic.IsWritingOK(lastValueName);
                    }
                    _CardMemoryClass.ResetWritingValues();
                }
            }
            // Reached only after all values were sent without a failed response.
            return _TransWritingOK
                ? CardReaderLegicConnectionReturnCodes.SUCCESS
                : CardReaderLegicConnectionReturnCodes.CATCHINFUNCTION;
        }

        #region Writing Data

        /// <summary>
        /// Writing the actual initalised Data to the card
        /// </summary>
        /// <param name="Todo">WirteAction</param>
        /// <returns>0 if OK</returns>
        protected Enum WriteDataToCard(CardReaderWriteAction Todo)
        {
            _TransWritingOK = false;
            ErrorStringWriting = string.Empty;
            _ErrorCode = CardReaderWriteErrorCodes.NONE;
            // Cards without an electronic purse are never written; the call returns NONE.
            if (!_chipController.crIInformation.ElectronicPurse)
            {
                return _ErrorCode;
            }
            Logger_Reader.WriteEntry("WriteDataToCard", "WriteDataStart", DebugLevel.Service);
            bool stopedAccepting = false;
            // Polling is stopped so the monitor thread does not use the reader while this method
            // selects and writes the card.
            if (_monitorThread != null)
            {
                stopedAccepting = true;
                this.StopCardAccepting();
            }
            string emptyCardUniqueID;
            // An expected UID passed to SetBalance(balance, UID) is used once and cleared;
            // otherwise the UID from the last read is compared.
            if (_UIDtoCompare != string.Empty)
            {
                emptyCardUniqueID = _UIDtoCompare;
                _UIDtoCompare = string.Empty;
            }
            else
            {
                emptyCardUniqueID = _CristrCardReaderInformation.UID;
            }

            decimal oldAmount = GetBalance();

            // The card is selected again so the UID compared below is the one in the field right
            // now.
            SearchandSelectCard();
            string newCardUID = _CristrCardReaderInformation.UID;

            // A different card skips the write entirely; pending values are discarded and both
            // UIDs go into ErrorStringWriting.
            if (emptyCardUniqueID == newCardUID)
            {
                DisplayWritingStart();
                CardMemoryBase memoryTowrite = null;
                switch (Todo)
                {
                    case CardReaderWriteAction.SetBalance:
                        CardNothingChangedSetBalance = true;
                        // Math.Round on a double rounds halves to even, so 1250.5 becomes 1250 and
                        // 1251.5 becomes 1252.
                        _amounttoWrite = Math.Round(_amounttoWrite);
                        memoryTowrite = SetBalanceM((int)_amounttoWrite);

                        // Reads the balance back from the memory to confirm SetBalanceM took
                        // effect; a memory without ICashSegment reports 0, so any non-zero amount
                        // ends as NOTHINGCHANGED.
                        if ((int)_amounttoWrite != (int)GetBalance())
                        {
                            Logger_Reader.WriteEntry("WriteBalanceToCard", " ToWrite:" + _amounttoWrite
                                                    + " Balance in \"Segment\":" + GetBalance(), DebugLevel.Service);
                            _IntRetCode = -2;
                            _ErrorCode = CardReaderWriteErrorCodes.NOTHINGCHANGED;
                        }
                        break;

                    case CardReaderWriteAction.WriteAction:
                    case CardReaderWriteAction.InitCard:
                        CardNothingChangedSetBalance = true;
                        memoryTowrite = _CardMemoryClass;
                        break;

                    default:
                        _ErrorCode = CardReaderWriteErrorCodes.NOT_IMPLEMENTED;
                        break;
                }
                // Only NONE reaches the write; NOTHINGCHANGED and NOT_IMPLEMENTED skip it.
                if (_ErrorCode == CardReaderWriteErrorCodes.NONE)
                {
                        // A null memory, for example when the definition has no cash segment and
                        // the amount is 0, skips the write and still counts as success.
                        if (memoryTowrite != null)
                        {
                            _IntRetCode = WriteData(memoryTowrite);
                            // WriteData returns 0 on success; any other value discards the
                            // memory's data and reports SEGMENT_INTEGRITY_DESTROYED.
                            switch (_IntRetCode)
                            {
                                case 0:
                                    {
                                        FillActualSegmentToCardStruct(memoryTowrite);
                                        break;
                                    }
                                default:
                                    {                                       
                                        if ( memoryTowrite != null )  memoryTowrite.ResetData();                                        
                                        _ErrorCode = CardReaderWriteErrorCodes.SEGMENT_INTEGRITY_DESTROYED;
                                        break;
                                    }
                            }
                        }
                    if (_ErrorCode == CardReaderWriteErrorCodes.NONE)
                    {
                        // The beep only sounds on success and only when the configured beep mode
                        // matches.
                        Beep(Settings_Output.Beepmode._4);
                    }
                }
            }
            else
            {
                _ErrorCode = CardReaderWriteErrorCodes.OTHERCARD;
                ErrorStringWriting = "old: "+ emptyCardUniqueID +" new: " + newCardUID;
                if (_CardMemoryClass != null)
                {
                    _CardMemoryClass.ResetWritingValues();
                }
            }
            // Polling restarts only if it was running before; InWriteProgress keeps the restarted
            // thread from reporting this card as new.
            if (stopedAccepting)
            {
                InWriteProgress = true;
                StartCardAccepting(_callbackDCardReaderStartCardAccepting);
            }
            DisplayWritingEnd();
            Logger_Reader.WriteEntry("WriteDataToCard", "WriteDataStopp ErrorCode:" + _ErrorCode + " " + ErrorStringWriting, DebugLevel.Service);
            return _ErrorCode;
        }

        /// <summary>
        /// Does nothing unless the requested mode equals the configured mode, and only mode _4
        /// leads to an actual beep.
        /// </summary>
        private void Beep(Settings_Output.Beepmode mode)
        {
            if (mode == _Displaysettings.BeepMode)
            {
                switch (mode)
                {
                    case Settings_Output.Beepmode._4:
                        Beep(_Displaysettings.BeepLocation, _Displaysettings.BeepFrequenzy,
                            _Displaysettings.BeepTime);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns 0 on success, 1 on a failed write and -1 for a card type that neither case
        /// handles.
        /// </summary>
        protected int WriteData(CardMemoryBase segment)
        {
            int iRetVal = -1;
            // Values are ordered and merged before any command is sent, so both write paths see
            // the optimised list.
            segment.OrderAndOptimizeWritingValues();
            switch (_chipController.crIInformation.CartType)
            {
                case CardReaderCardTypes.LegicAdvant:
                    _EmRetCode = WriteLEgicData(segment);
                    iRetVal = 0;
                    if ((CardReaderLegicConnectionReturnCodes)_EmRetCode != CardReaderLegicConnectionReturnCodes.SUCCESS)
                    {
                        iRetVal = 1;
                        Logger_Reader.WriteEntry("WriteLegicData", _EmRetCode.ToString(), DebugLevel.Service);
                    }
                    break;
                case CardReaderCardTypes.MifareClassic:
                    _EmRetCode = WriteMifareData(segment);
                    iRetVal = 0;
                    if ((CardReaderMifareConnectionReturnCodes)_EmRetCode != CardReaderMifareConnectionReturnCodes.SUCCESS)
                    {
                        // After a failed Mifare write the card is selected again and the backup
                        // blocks are written; the result is still 1, whatever the backup write
                        // returns.
                        SearchandSelectCard();
                        WriteMifareDataBackup(segment);
                        iRetVal = 1;
                        Logger_Reader.WriteEntry("WriteMifareData", _EmRetCode.ToString(), DebugLevel.Service);
                    }
                    break;
            }
            return iRetVal;
        }

        #endregion

        /// <summary>
        /// For each original segment the segment is created, the callback is told the result code
        /// and may stop the process; for code 2 a refusing callback is answered with 5 and the
        /// segment is skipped, and code 6 is reported and skipped.
        /// </summary>
        protected bool AddSegmentToCard(CardMemoryLegic CardMemory_Legic, DefinitionPartAdded statusCallbalck)
        {
            for (int i = 0; i < CardMemory_Legic._origCardSegments.Count; i++)
            {
                // for easier readingcode
                var ActualSegment = CardMemory_Legic._origCardSegments[i];

                byte[] SegmenDataToWrite = CardMemory_Legic.GetSegmentData(ActualSegment.SegmentEntire_Start,
                    ActualSegment.Info.DataLength);
                // Other codes such as -9 or 3 do not stop the loop; the data write below is still
                // attempted.
                var hr = AddLegicSegmentWithDefaults(ActualSegment, SegmenDataToWrite, i);

                switch (hr)
                {
                    case 2: //repair CRCs needed
                        if (!statusCallbalck(hr))
                        {
                            statusCallbalck(5);
                            continue;
                        }
                        break;
                    case 6:
                        statusCallbalck(hr);
                        continue;
                    default:
                        break;
                }

                // The whole segment image is written and the result goes to the callback; a
                // callback returning false aborts, and the pending writing values are then left as
                // they are.
                hr = AllLegicSegmentDataToCard(ActualSegment, SegmenDataToWrite, i);

                if (!statusCallbalck(hr))
                {
                    return false;
                }
            }
            // Reached only after every segment was processed without an abort.
            _CardMemoryClass.ResetWritingValues();
            return true;
        }

        /// <summary>
        /// The reader's card type and the memory's card type must match, otherwise false is
        /// returned and nothing is written.
        /// </summary>
        public bool AddActualCardMemoryToCard(DefinitionPartAdded statusCallbalck)
        {
            if (_CardMemoryClass != null)
            {
                switch (crIInformation.CartType)
                {
                    case CardReaderCardTypes.LegicAdvant:
                        if (_CardMemoryClass.CardType == CardReaderCardTypes.LegicAdvant)
                        {
                            return AddSegmentToCard((CardMemoryLegic)_CardMemoryClass, statusCallbalck);
                        }
                        return false;
                    case CardReaderCardTypes.MifareClassic:
                        if (_CardMemoryClass.CardType == CardReaderCardTypes.MifareClassic)
                        {
                            return AddMifareSectors((CardMemoryBaseMifare_Classic)_CardMemoryClass, statusCallbalck);
                        }
                        return false;
                }
            }
            // A null memory or a card type that neither case handles counts as success and clears
            // the write flag.
            CardNothingChangedSetBalance = false;
            return true;
        }

        public void SetMoreThanOneCardDelegate(DelegateVoidNoParameter carddelegate)
        {
            _morethanoneCardDelegate = carddelegate;
        }

        /// <summary>
        /// GETCARDID clears UID memory and card information unless a preceding write set
        /// CardNothingChangedSetBalance; in that case the flag is consumed and the information is
        /// kept once.
        /// </summary>
        public void ResetValuesForAction(CardReaderAction action)
        {
            switch (action)
            {
                case CardReaderAction.GETCARDID:
                    if (!CardNothingChangedSetBalance)
                    {
                        _oldUID = string.Empty;
                        _CristrCardReaderInformation = new CardReaderCardInformation();
                        _CristrCardReaderInformation.InitStruct();
                        _Txp_Selected = false;
                    }
                    else
                    {
                        CardNothingChangedSetBalance = false;
                    }
                    break;
                // Clearing the UID makes the next write compare against an empty UID unless a new
                // read fills it first.
                case CardReaderAction.SETBALANCE:
                    _balanceError = false;
                    _CristrCardReaderInformation.UID = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// The callback is replaced on every call, even when a thread already runs, so the newest
        /// callback receives later card changes.
        /// </summary>
        public virtual void StartCardAccepting(DelegateCarderNewCard CardIDChangedcallback)
        {
            if (_Activated)
            {
                _callbackDCardReaderStartCardAccepting = CardIDChangedcallback;
                Logger_Reader.WriteEntry("StartCardAccepting",
                    "StartCardAccepting(DelegateCarderNewCard CardIDChangedcallback)" + _dontStartCardAccepting, DebugLevel.Debug);
                // At most one monitor thread exists; a stop still in progress also blocks the
                // start.
                if (_monitorThread == null && !_dontStartCardAccepting)
                {
                    ResetValuesForAction(CardReaderAction.GETCARDID);
                    _monitorThread = new Thread(StartCardAcceptingThread);
                    _monitorThread.Name = "CardReadMonitor";
                    _monitorThread.Start();
                }
            }
            else
            {
                DeviceInfo.DeviceStatus = DeviceStatus.NOTAVAILABLE;
            }
        }

        /// <summary>
        /// Loop of the monitor thread: each pass polls the card, reports a change once through the
        /// callback and then sleeps.
        /// </summary>
        protected void StartCardAcceptingThread()
        {
            Logger_Reader.WriteEntry("StartCardAccepting", "Thread started:" + _dontStartCardAccepting, DebugLevel.Debug);
            _StartCardAccepting_startet = true;
            // After a write restart the card in the field is not reported again; otherwise the
            // first poll always triggers the callback.
            if (InWriteProgress)
            {
                _CardChanged = false;
                InWriteProgress = false;
            }
            else
            {
                _CardChanged = true;
            }
            while (_StartCardAccepting_startet)
            {
                GetCardID();
                if (_callbackDCardReaderStartCardAccepting != null)
                {
                    if (_CardChanged)
                    {
                        _CardChanged = false;
                        Logger_Reader.WriteEntry("StartCardAccepting", "_cardId != _oldCardID " + GetCardProperties(), DebugLevel.Service);
                        if (_CardMemoryClass != null)
                        {
                            // Pending writing values left in the memory are written before the
                            // callback sees the card.
                            if (_CardMemoryClass.WritingValues != null && _CardMemoryClass.WritingValues.Count > 0)
                                _IntRetCode = WriteData(_CardMemoryClass);
                        }
                        _callbackDCardReaderStartCardAccepting(_CristrCardReaderInformation);
                    }
                }
                // Non-purse readers always sleep 350 ms; purse readers sleep only when a polling
                // interval greater than 0 is set.
                if (!_chipController.crIInformation.ElectronicPurse)
                {
                    StaticStdLib.SleepingIntervall(_POLLINGINTERVALL);
                }
                else if (_CardPollingIntervall > 0)
                {
                    StaticStdLib.SleepingIntervall(_CardPollingIntervall);
                }
            }
            // Clearing the handshake flag releases StopCardAccepting, which is waiting for this.
            _dontStartCardAccepting = false;
        }

        /// <summary>
        /// Blocks the caller until the monitor thread has finished its current poll and left the
        /// loop.
        /// </summary>
        public virtual void StopCardAccepting()
        {
            if (_Activated)
            {
                if (_StartCardAccepting_startet)
                {
                    _dontStartCardAccepting = true;
                    _StartCardAccepting_startet = false;
                    // Polls every 10 ms until the monitor thread clears the flag at its exit.
                    while (_dontStartCardAccepting)
                    {
                        Thread.Sleep(10);
                    }
                    _monitorThread = null;
                }
            }
        }

        /// <summary>
        /// The UID is checked once by WriteDataToCard, so the balance is written only if that card
        /// is still present.
        /// </summary>
        public int SetBalance(double balance, string UID)
        {
            _UIDtoCompare = UID;
            return SetBalance(balance);
        }

        /// <summary>
        /// Returns -99 when the reader is inactive, the write error code as an int on failure, or 0
        /// on success.
        /// </summary>
        public virtual int SetBalance(double amount)
        {
            if (!_Activated)
            {
                if (_DeviceStatusDelegate != null)
                {
                    _DeviceStatusDelegate(DeviceStatus.NOTAVAILABLE);
                }
                return -99;
            }
            Logger_Reader.WriteEntry("SetBalance", "amount:" + amount, DebugLevel.Service);
            // The balance before the write is kept so the display can show the difference
            // afterwards.
            decimal oldBalance = _CristrCardReaderInformation.Balance;
            _amounttoWrite = amount;
            _EmRetCode = WriteDataToCard(CardReaderWriteAction.SetBalance);
            if ((CardReaderWriteErrorCodes)_EmRetCode != CardReaderWriteErrorCodes.NONE)
            {
                Logger_Reader.WriteEntry("SetBalance", _EmRetCode.ToString(), DebugLevel.Service);
                return (int)(CardReaderWriteErrorCodes)_EmRetCode;
            }
            // Amounts are in cents: 1250 shows as 12.50 and, with an old balance of 1000, the
            // difference line shows 2.50.
            if (_InformationStruct.ElectronicPurse)
            {
                string saldoText = GetSaldoStringForDisplay((decimal)amount);
                string amountText = GetAmountStringForDisplay((decimal)amount, oldBalance);
                WriteToDisplay(saldoText + amountText);
            }
            return 0;
        }

        /// <summary>
        /// Formats the cent value with two decimals in the current culture and pads the line to 16
        /// characters by adding spaces after the label.
        /// </summary>
        public string GetSaldoStringForDisplay(decimal saldo)
        {
            string saldoText = _Displaysettings.SaldoText;
            string euroText = _Displaysettings.EuroText;
            string amount = string.Format("{0:f}", saldo / 100);
            string line = saldoText + amount + euroText;
            // With label "Saldo:", 1250 cents and " EUR" the line has 15 characters, so one space
            // goes after the label to reach 16. An empty label on a line shorter than 16 makes
            // String.Replace throw ArgumentException.
            while (line.Length < 16)
            {
                line = line.Replace(saldoText, saldoText + " ");
            }
            return line;
        }

        /// <summary>
        /// Builds the signed change line, for example 1000 to 750 cents gives -2.50, padded to 16
        /// characters the same way as the balance line.
        /// </summary>
        public string GetAmountStringForDisplay(decimal amount, decimal oldamount)
        {
            decimal difference = amount - oldamount;
            // With an old balance of 0 no change line is shown.
            if (oldamount == 0)
            {
                return string.Empty;
            }
            string amountText = _Displaysettings.AmountText;
            string euroText = _Displaysettings.EuroText;
            string value = string.Format("{0:f}", difference / 100);
            string line = amountText + value + euroText;
            while (line.Length < 16)
            {
                line = line.Replace(amountText, amountText + " ");
            }
            return line;
        }

        /// <summary>
        /// Clears the remembered UID so this poll treats the card in the field as new and reads it
        /// fully again.
        /// </summary>
        public string GetCardID(bool reread)
        {
            _oldUID = string.Empty;
            return GetCardID();
        }

        /// <summary>
        /// counter and cardtype are always present; groups and card status are added only for
        /// LEGICASM and OPENPAYMENT cards.
        /// </summary>
        protected Dictionary<string, object> GetActionParameters(CardReaderCardInformation cardinfo)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("counter", cardinfo.ActionCounter);
            parameters.Add("cardtype", cardinfo.StructType.ToString());
            switch (cardinfo.StructType)
            {
                case CardInformationType.LEGICASM:
                case CardInformationType.OPENPAYMENT:
                    parameters.Add("hgrp", cardinfo.MainGroup);
                    parameters.Add("ugrp", cardinfo.SubGroup);
                    parameters.Add("cardstatus", cardinfo.CardStatus.ToString());
                    break;
            }
            return parameters;
        }

        /// <summary>
        /// Books all pending actions of the card one after another, writing each to the card before
        /// it is marked booked; the loop stops at the first failed write.
        /// </summary>
        protected void DoAction(string Cardid)
        {
            if (CardProject == CardProjects.legic_CYRETIX)
            {
                ((DravotorActionDao)_ActionDao).ActionCounter = _CristrCardReaderInformation.ActionCounter;
            }
            // The ActionCounter set just above must be in place before this check for legic_CYRETIX
            // projects.
            if (!_ActionDao.HasCardAction(_CristrCardReaderInformation.CardId))
            {
                return;
            }
            Logger_Reader.WriteEntry("CardHas Action!!!!!", "loop", DebugLevel.Service);
            // ActionBooked tracks progress: 1 once an action is found, 2 after a successful write,
            // 99 when an action was not workable.
            _CristrCardReaderInformation.ActionBooked = 1;
            // The progress callback runs on its own thread so booking does not wait for it.
            CallActionInProgress();
            // The first query passes true; later queries in the loop use the store's default.
            CardAction action = _ActionDao.GetCardActions(_CristrCardReaderInformation.CardId, true);
            while (action != null)
            {
                Dictionary<string, object> parameters = GetActionParameters(_CristrCardReaderInformation);
                if (_ActionDao.IsActionWorkable(action, parameters))
                {
                    action.Status = 1;
                    // SetAction returns 1 only when it changed the memory, so only then is the
                    // card written.
                    if (SetAction(action) == 1)
                    {
                        CardMemoryBase memory = _CardMemoryClass;
                        if (memory != null)
                        {
                            _IntRetCode = WriteData(memory);
                            if (_IntRetCode == 0)
                            {
                                _CristrCardReaderInformation.ActionBooked = 2;
                                action.CustomValues = new Dictionary<string, object>();
                                action.CustomValues.Add("Cardid", _CristrCardReaderInformation.CardId);
                                action.CustomValues.Add("MainGroup", _CristrCardReaderInformation.MainGroup);
                                action.CustomValues.Add("Subgroup", _CristrCardReaderInformation.SubGroup);
                                action.CustomValues.Add("Pricelist", _CristrCardReaderInformation.PriceList);
                                // OldAmount is taken before FillActualSegmentToCardStruct
                                // refreshes the balance, so the receipt can compare old and new.
                                action.CustomValues.Add("OldAmount", _CristrCardReaderInformation.Balance);
                                action.CustomValues.Add("ValidTo", _CristrCardReaderInformation.ValidTo);
                                FillActualSegmentToCardStruct(memory);
                                // The balance is stored in cents and the action receives currency
                                // units, for example 1250 becomes 12.5.
                                action.ActualAmount = _CristrCardReaderInformation.Balance / 100;
                                action.HGrp = _CristrCardReaderInformation.MainGroup;
                                action.UGrp = _CristrCardReaderInformation.SubGroup;
                                action.PriceList = _CristrCardReaderInformation.PriceList;
                                action.ProgressCounter = _CristrCardReaderInformation.ProgressCounter;
                                action.GesperrtAb = _CristrCardReaderInformation.ValidTo;
                                if (Application_Values_CardReader.ReaderSetting.ReceiptSettings.PrintReceipt)
                                {
                                    try
                                    {
                                        WriteActionTxt(action);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger_Reader.WriteEntry("WriteActionTxt",
                                            "Die Aktion mit der ID: " + action.TabID + " konnte nicht in ein File geschrieben werden",
                                            DebugLevel.Debug);
                                        Logger_Reader.WriteError(ex);
                                    }
                                }
                            }
                            else
                            {
                                _balanceError = true;
                            }
                        }
                        if (_balanceError)
                        {
                            _ErrorCode = CardReaderWriteErrorCodes.SEGMENT_INTEGRITY_DESTROYED;
                        }
                        else
                        {
                            _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.OK;
                        }
                    }
                }
                else
                {
                    action.Status = 99;
                    _CristrCardReaderInformation.ActionBooked = 99;
                }
                // Converts the hex UID to a number for the booking record.
                action.KeyCardUID = StringExtenstions.HexString_To_Long(_CristrCardReaderInformation.UID);
                // When the action was not workable or SetAction returned 0, _IntRetCode still
                // holds the value from the last read or write, and that value decides whether the
                // action is booked.
                if (_IntRetCode == 0)
                {
                    _ActionDao.ActionBooked(action);
                    action = _ActionDao.GetCardActions(_CristrCardReaderInformation.CardId);
                }
                else
                {
                    Logger_Reader.WriteEntry("DoAction",
                        "Die Aktion mit der ID: " + action.TabID + " konnte nicht ausgeführt werden.", DebugLevel.Service);
                    // A failed write returns the action to the store and ends the loop, so later
                    // actions stay pending for the next read.
                    _ActionDao.ResetAction(action.TabID);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes a receipt job file; a template named after the action's SperrGrund is preferred,
        /// otherwise a text is built from the receipt settings.
        /// </summary>
        private void WriteActionTxt(CardAction ActionTodo)
        {
            Settings_Receipt receiptSettings = Application_Values_CardReader.ReaderSetting.ReceiptSettings;
            string jobFile = receiptSettings.ReceiptDestination;
            // The file name is the current time to the second, so two receipts within the same
            // second overwrite each other.
            jobFile = Path.Combine(jobFile, DateTime.Now.ToString("yyyyMMddHHmmss") + ".job");
            string templateFile = Path.Combine("actionreport", ActionTodo.SperrGrund + ".txt");
            // Placeholders [CARD], [AMOUNT], [DATUM] and [TIME] are replaced in the template text.
            if (File.Exists(templateFile))
            {
                string text = File.ReadAllText(templateFile);
                text = text.Replace("[CARD]", ActionTodo.CardId);
                text = text.Replace("[AMOUNT]", ActionTodo.AmountToBook.ToString("N"));
                text = text.Replace("[DATUM]", DateTime.Now.ToString("dd.MM.yyyy"));
                text = text.Replace("[TIME]", DateTime.Now.ToString("HH:mm:ss"));
                File.WriteAllText(jobFile, text);
                return;
            }

            using (StreamWriter writer = new StreamWriter(jobFile, false))
            {
                writer.WriteLine(receiptSettings.ReceiptTextStart);
                // The CustomValues keys read below are filled by DoAction; a missing key throws
                // KeyNotFoundException, which DoAction catches and logs.
                switch (ActionTodo.ActionType)
                {
                    case 0:
                    case 1:
                    case 2:
                        // A line is written only for what changed: groups, price list or validity.
                        int mainGroup = ObjectExtension.Get_Int(ActionTodo.CustomValues["MainGroup"]);
                        int subGroup = ObjectExtension.Get_Int(ActionTodo.CustomValues["Subgroup"]);
                        if (ActionTodo.HGrp != mainGroup || ActionTodo.UGrp != subGroup)
                        {
                            writer.WriteLine(receiptSettings.ReceiptTextNewGroup);
                        }
                        int priceList = ObjectExtension.Get_Int(ActionTodo.CustomValues["Pricelist"]);
                        if (ActionTodo.PriceList != priceList)
                        {
                            writer.WriteLine(receiptSettings.ReceiptTextNewPriceList + _CristrCardReaderInformation.PriceList);
                        }
                        if (ActionTodo.GesperrtAb.ToString() != ActionTodo.CustomValues["ValidTo"].ToString())
                        {
                            writer.WriteLine(receiptSettings.ReceiptTextNewValidTo + _CristrCardReaderInformation.ValidTo.ToString("dd.MM.yyyy"));
                        }
                        break;
                    // The old balance is stored in cents, so 1000 is shown as 10.00; a new amount
                    // of 12.5 is above it and gives the appreciation line.
                    case 3:
                    case 4:
                        writer.WriteLine(receiptSettings.ReceiptTextNewBalance + ActionTodo.ActualAmount);
                        int oldAmount = ObjectExtension.Get_Int(ActionTodo.CustomValues["OldAmount"]);
                        writer.WriteLine(receiptSettings.ReceiptTextOldBalance + (oldAmount / 100m));
                        if (ActionTodo.ActualAmount > oldAmount / 100m)
                        {
                            writer.WriteLine(receiptSettings.ReceiptTextApprecation + ActionTodo.AmountToBook);
                        }
                        else
                        {
                            writer.WriteLine(receiptSettings.ReceiptTextDeprecation + ActionTodo.AmountToBook);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Polls the reader once and returns the card id; all card detection, identification,
        /// action booking and display for a new card happen inside this call.
        /// </summary>
        public string GetCardID()
        {
            if (!_Activated)
            {
                if (_DeviceStatusDelegate != null)
                {
                    _DeviceStatusDelegate(DeviceStatus.NOTAVAILABLE);
                }
                DeviceInfo.DeviceStatus = DeviceStatus.NOTAVAILABLE;
                return string.Empty;
            }
            // An error status is reported to the status delegate, but the poll still runs.
            if (DeviceInfo.DeviceStatus == DeviceStatus.ERROR)
            {
                if (_DeviceStatusDelegate != null)
                {
                    _DeviceStatusDelegate(DeviceStatus.ERROR);
                }
            }
            DateTime start = DateTime.Now;
            // Selection, reading and booking run under the lock so concurrent callers cannot
            // interleave on the reader.
            lock (TempHelper)
            {
                Logger_Reader.WriteEntry("GetCardID", "StartGetCardIDLogic", DebugLevel.Debug);
                SearchandSelectCard();
                // A change is any difference between the last UID and the one just selected,
                // including a card being removed, which gives an empty UID.
                if (_oldUID != _CollisionUID)
                {
                    NoCardOutputet = false;
                    _oldUID = _CollisionUID;
                    _CristrCardReaderInformation.ResetCardValues();
                    _CardChanged = true;
                    if (_CollisionUID != string.Empty)
                    {
                        _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.OK;
                        _CristrCardReaderInformation.UID = _CollisionUID;
                        // The UID conversion runs only when the memory definition carries active
                        // UID settings; otherwise CCGID simply takes the raw UID.
                        if (_CardMemoryClass != null && _CardMemoryClass.UIDSettings != null && _CardMemoryClass.UIDSettings.Aktiv)
                        {
                            // The card type found here decides how the UID is converted and gates
                            // whether the converted UID is used at all.
                            bool cardTypeAnalyzed = _ReaderCom.AnalyzeCardType();
                            string convertedUID = _Classicmanufactar.GetUID(_ReaderCom.ActualCartType);
                            // For Mifare Classic the manufacturer block is tried with each root
                            // key until one read succeeds.
                            if (convertedUID != "" && _chipController.crIInformation.CartType == CardReaderCardTypes.MifareClassic)
                            {
                                bool manufacturerRead = false;
                                List<Mifare_ClassicSectorAccessBlocks> rootKeys = ((CardMemoryBaseMifare_Classic)_CardMemoryClass).RootKeys;
                                // The first root key that reads the block successfully ends the
                                // loop.
                                foreach (Mifare_ClassicSectorAccessBlocks rootKey in rootKeys)
                                {
                                    _Classicmanufactar.SetManufacterSector(rootKey.KeyA);
                                    Enum readResult = ReadMifareData(_Classicmanufactar);
                                    if ((CardReaderMifareConnectionReturnCodes)readResult == CardReaderMifareConnectionReturnCodes.SUCCESS)
                                    {
                                        manufacturerRead = true;
                                        break;
                                    }
                                }
                                // If no key worked, the first four characters of the preliminary
                                // conversion are followed by the raw UID padded to 12 characters
                                // with F; for example "ABCDEF12" and "1A2B3C4D" give
                                // "ABCD1A2B3C4DFFFF".
                                if (manufacturerRead)
                                {
                                    convertedUID = _Classicmanufactar.GetUID(_ReaderCom.ActualCartType);
                                }
                                else if (convertedUID != "")
                                {
                                    convertedUID = (convertedUID.Length > 4 ? convertedUID.Substring(0, 4) : convertedUID)
                                                   + _CollisionUID.PadRight(12, 'F');
                                }
                                _Classicmanufactar.ResetManufactar();
                            }
                            else if (_ReaderCom.ActualCartType == CardTypes.Legic14443)
                            {
                                // At this point _oldUID already equals _CollisionUID, so the raw
                                // UID gets a fixed prefix.
                                convertedUID = "FA00" + _oldUID;
                            }
                            else if (_ReaderCom.ActualCartType == CardTypes.Legic144437Byte)
                            {
                                convertedUID = "FE" + _oldUID;
                            }

                            // Each raw;converted pair is appended to uids.txt only once per run
                            // and kept in memory for Dispose.
                            if (_CardMemoryClass.UIDSettings.Logging)
                            {
                                string logLine = _CollisionUID + ";" + convertedUID;
                                if (!logginguids.Contains(logLine))
                                {
                                    logginguids.Add(logLine);
                                    using (StreamWriter writer = new StreamWriter(UIDLoggingName, true))
                                    {
                                        writer.WriteLine(logLine);
                                    }
                                }
                            }
                            // The converted UID replaces the raw one only when UseUID is set and
                            // the card type was analysed.
                            if (_CardMemoryClass.UIDSettings.UseUID & cardTypeAnalyzed)
                            {
                                _CristrCardReaderInformation.UID = convertedUID;
                            }
                            // CCGID defaults to the raw UID and takes the converted value only
                            // when UseCGID is set without UseUID.
                            _CristrCardReaderInformation.CCGID = _CollisionUID;
                            if (_CardMemoryClass.UIDSettings.UseCGID & cardTypeAnalyzed && !_CardMemoryClass.UIDSettings.UseUID)
                            {
                                _CristrCardReaderInformation.CCGID = convertedUID;
                            }
                        }
                        else
                        {
                            _CristrCardReaderInformation.CCGID = _CollisionUID;
                        }

                        // An empty card id marks the card invalid; a reading error is retried
                        // silently up to three times.
                        _CristrCardReaderInformation.CardId = IdentifyCard();
                        if (_CristrCardReaderInformation.CardId == string.Empty)
                        {
                            _CristrCardReaderInformation.CardStatus = CardStatus.INVALIDCARD;
                            if (_CristrCardReaderInformation.CardReaderCardStatus != CardReaderCardStatus.CARDREADINGERROR)
                            {
                                _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDINVALID;
                            }
                            else
                            {
                                // Clearing _oldUID makes the next poll treat the card as new and
                                // read it again, while _CardChanged false suppresses the callback
                                // for this pass; with the counter at 0, 1 and 2 the read is
                                // retried, and from 3 on the invalid card is reported.
                                if (_ReadErrorCounter < 3)
                                {
                                    _oldUID = string.Empty;
                                    _CardChanged = false;
                                    Thread.Sleep(50);
                                }
                                _ReadErrorCounter++;
                            }
                        }
                        // Actions run even when the card id is empty.
                        if (_ActionDao != null)
                        {
                            DoAction(_CristrCardReaderInformation.CardId);
                        }
                        // A valid purse card shows its balance, or the cost-center text for
                        // cost-center cards; any other card on a purse reader shows the
                        // invalid-card text.
                        if (_CristrCardReaderInformation.CardStatus == CardStatus.VALIDCARD)
                        {
                            if (_InformationStruct.ElectronicPurse)
                            {
                                if (_CristrCardReaderInformation.CardCategory == CardReaderCardCategory.COSTCENTERCARD)
                                    WriteToDisplay(_Displaysettings.CostCenterCard);
                                else
                                    WriteToDisplay(GetSaldoStringForDisplay(_CristrCardReaderInformation.Balance));
                            }
                        }
                        else if (_InformationStruct.ElectronicPurse)
                        {
                            WriteToDisplay(_Displaysettings.InvalidCard);
                        }
                    }
                    else
                    {
                        // No card in the field: error counter and booking state are reset and the
                        // welcome text is shown.
                        _ReadErrorCounter = 0;
                        _CristrCardReaderInformation.ActionBooked = 0;
                        WriteToDisplay(_Displaysettings.WelcomeMessage);
                    }
                }
                else if (_CristrCardReaderInformation.UID == null || _CristrCardReaderInformation.UID == string.Empty)
                {
                    // Same empty UID as before: the welcome text is written only on the first such
                    // poll.
                    if (!NoCardOutputet)
                    {
                        WriteToDisplay(_Displaysettings.WelcomeMessage);
                    }
                    NoCardOutputet = true;
                }
            }
            TimeSpan elapsed = DateTime.Now - start;
            Logger_Reader.WriteEntry("GetCardID",
                "StoptGetCardIDLogic - elapsed time:" + elapsed + "Info:" + _CristrCardReaderInformation.ToString(),
                DebugLevel.Debug);
            return _CristrCardReaderInformation.CardId;
        }

        /// <summary>
        /// Without a memory definition the card id is derived from the UID alone, with the
        /// controller deciding the conversion flag.
        /// </summary>
        protected virtual string IdentifyCard()
        {
            CardMemoryBase memory = _CardMemoryClass;
            if (memory == null)
            {
                return CardReaderFun.ConvertUID(_CristrCardReaderInformation.UID, _chipController.ConvertCardID() ? "1" : "0");
            }
            // ReadData results map to card state: 0 fills the information, -1 is a reading error
            // that GetCardID may retry, anything else is an invalid card.
            _IntRetCode = ReadData(memory);
            switch (_IntRetCode)
            {
                case 0:
                    FillActualSegmentToCardStruct(memory);
                    break;
                case -1:
                    _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDREADINGERROR;
                    _CristrCardReaderInformation.CardInvalidStatus = CardInvalidStatus.USERSEGMENTFAILED;
                    break;
                default:
                    _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDINVALID;
                    _CristrCardReaderInformation.CardInvalidStatus = CardInvalidStatus.USERSEGMENTFAILED;
                    break;
            }
            return _CristrCardReaderInformation.CardId;
        }

        /// <summary>
        /// Runs the progress callback on a new thread so the caller does not wait for it.
        /// </summary>
        protected void CallActionInProgress()
        {
            Thread actionThread = new Thread(CallActionInProgressThread);
            actionThread.Start();
        }

        /// <summary>
        /// The delegate is read on the new thread, so a delegate replaced in between is the one
        /// that runs.
        /// </summary>
        protected void CallActionInProgressThread()
        {
            if (_ActionProgressStatus != null)
            {
                _ActionProgressStatus();
            }
        }

        public void SetActionPRogressStatusCaller(DelegateVoidNoParameter ActionProgressStatus)
        {
            _ActionProgressStatus = ActionProgressStatus;
        }

        /// <summary>
        /// Public entry that refuses with -99 when the reader is inactive and otherwise applies the
        /// action to the memory without writing it.
        /// </summary>
        public int setAction(CardAction ActionTodo)
        {
            if (!_Activated)
            {
                return -99;
            }
            return SetAction(ActionTodo);
        }

        public void BlockUndBlockCard(SperrFlags flag)
        {
            BlockUndBlockCard(flag, new CardReaderCardInformation());
        }

        /// <summary>
        /// Applies a block or unblock action to the memory and writes it; non-purse readers are
        /// ignored and other flag values do nothing.
        /// </summary>
        public void BlockUndBlockCard(SperrFlags flag, CardReaderCardInformation cardinformation)
        {
            if (!_Activated)
            {
                return;
            }
            if (!_chipController.crIInformation.ElectronicPurse)
            {
                return;
            }
            CardAction action = new CardAction { gesperrt = flag };
            // The memory definition must not be null here, or GetType throws
            // NullReferenceException.
            if (_CardMemoryClass.GetType() == typeof(LegicCYRETIX_Prime))
            {
                ((LegicCYRETIX_Prime)_CardMemoryClass).ProgressCounterSetted = true;
            }
            switch (flag)
            {
                case SperrFlags.Nicht_gesperrt:
                    // A validity year earlier than the current year is replaced by the fixed date
                    // in the code before unblocking.
                    if (cardinformation.ValidTo.Year < DateTime.Now.Year)
                    {
                        cardinformation.ValidTo = new DateTime(2034, 12, 31);
                    }
                    action.GesperrtAb = cardinformation.ValidTo;
                    action.GueltigAb = cardinformation.ValidFrom;
                    SetAction(action);
                    WriteAction();
                    break;
                // Blocking sets the blocked-from date to yesterday so the block applies
                // immediately; the results of SetAction and WriteAction are not checked.
                case SperrFlags.Komplett_gesperrt:
                    action.GesperrtAb = DateTime.Now.AddDays(-1);
                    action.gesperrt = flag;
                    SetAction(action);
                    WriteAction();
                    break;
            }
        }

        /// <summary>
        /// Runs WriteAction on a new thread; the result reaches ActionReady, and a second call
        /// before the first finishes replaces the delegate both threads will use.
        /// </summary>
        public void DoActionCard(DelegatevoidInt ActionReady)
        {
            if (!_Activated)
            {
                return;
            }
            _delegateCardActionReady = ActionReady;
            Thread writeThread = new Thread(WriteActionThread);
            writeThread.Name = "WriteActionThread";
            writeThread.Start();
        }

        /// <summary>
        /// Reports the WriteAction result through the stored delegate when one is set.
        /// </summary>
        public void WriteActionThread()
        {
            if (!_Activated)
            {
                return;
            }
            int result = WriteAction();
            if (_delegateCardActionReady != null)
            {
                _delegateCardActionReady(result);
            }
        }

        /// <summary>
        /// Writes the current memory and then updates the display from the card information;
        /// returns -99 when inactive or the write error code on failure.
        /// </summary>
        public int WriteAction()
        {
            if (!_Activated)
            {
                return -99;
            }
            _EmRetCode = WriteDataToCard(CardReaderWriteAction.WriteAction);
            if ((CardReaderWriteErrorCodes)_EmRetCode != CardReaderWriteErrorCodes.NONE)
            {
                Logger_Reader.WriteEntry("Write Action", _EmRetCode.ToString(), DebugLevel.Service);
                return (int)(CardReaderWriteErrorCodes)_EmRetCode;
            }
            if (_CristrCardReaderInformation.CardStatus == CardStatus.VALIDCARD)
            {
                if (_InformationStruct.ElectronicPurse)
                {
                    if (_CristrCardReaderInformation.CardCategory == CardReaderCardCategory.COSTCENTERCARD)
                        WriteToDisplay(_Displaysettings.CostCenterCard);
                    else
                        WriteToDisplay(GetSaldoStringForDisplay(_CristrCardReaderInformation.Balance));
                }
            }
            else if (_CristrCardReaderInformation.UID != string.Empty)
            {
                // A card that is present but not valid shows the invalid-card text on purse
                // readers; with no UID the welcome text is shown.
                if (_InformationStruct.ElectronicPurse)
                {
                    WriteToDisplay(_Displaysettings.InvalidCard);
                }
            }
            else
            {
                WriteToDisplay(_Displaysettings.WelcomeMessage);
            }
            return 0;
        }

        /// <summary>
        /// Initialises the cash segment with balance 0 and progress counter 0 by reusing
        /// Repair_Cash.
        /// </summary>
        public int Init_CashSegment()
        {
            if (!_Activated)
            {
                return -99;
            }
            return Repair_Cash(0, 0);
        }

        /// <summary>
        /// Sets balance and progress counter in the memory when it has a cash segment, then writes
        /// it as an init; without a cash segment the memory is still written.
        /// </summary>
        public int Repair_Cash(decimal balance, int Progresscount)
        {
            if (!_Activated)
            {
                return -99;
            }
            // The balance is in currency units and is truncated to cents, so 12.345 becomes 1234.
            int balanceCents = (int)(balance * 100);
            if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(ICashSegment)))
            {
                ICashSegment cashSegment = (ICashSegment)_CardMemoryClass;
                cashSegment.SetBalance(balanceCents);
                cashSegment.SetProgressCounter(Progresscount);
            }
            // The result is the WriteDataToCard error code as an int, 0 for NONE.
            return (int)(CardReaderWriteErrorCodes)WriteDataToCard(CardReaderWriteAction.InitCard);
        }

        public int VirginateCard()
        {
            return -99;
        }

        /// <summary>
        /// Returns false when there is no output device or the device throws.
        /// </summary>
        public virtual bool ClearDisplay()
        {
            try
            {
                if (_outputDev != null)
                {
                    return _outputDev.ClearDisplay();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns false when there is no output device or the device throws; otherwise the
        /// device's own result.
        /// </summary>
        public virtual bool WriteToDisplay(string text)
        {
            try
            {
                if (_outputDev != null)
                {
                    return _outputDev.WriteToDisplay(text);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Init_CardReader must have run, because it creates logginguids.
        /// </summary>
        public void Dispose()
        {
            // Rewrites uids.txt with all pairs, the loaded ones and those added in this run.
            File.WriteAllLines(UIDLoggingName, logginguids.ToArray());
            WriteToDisplay(string.Empty);
            if (_outputDev != null)
            {
                _outputDev = null;
            }
        }

        /// <summary>
        /// Set by WriteLEgicData and writable by callers, for example to clear it before a new
        /// transaction.
        /// </summary>
        public bool TransactionOK
        {
            get { return _TransWritingOK; }
            set { _TransWritingOK = value; }
        }

        /// <summary>
        /// Initialising segment, adding and set defaulting
        /// </summary>
        /// <param name="actualSegment">Segment to write to card</param>
        /// <param name="SegmentDataToWrite">byte array with eData to write</param>
        /// <returns></returns>
        protected int AddLegicSegmentWithDefaults(LegiCardSegment actualSegment, byte[] SegmentDataToWrite,int index)
        {
            // Searches the segment with its first stamp, so Stamps must hold at least one entry. A
            // found segment yields 2 and is not added again; otherwise the segment is created with
            // the key zone of its stamp's token, and the result is -9 for an unknown stamp, 3 for
            // a failed add and 1 for success.
            Logger_Reader.WriteEntry("AddLegicSegmentWithDefaults", "start", DebugLevel.Service);
            
            // The first stamp stays set as ActualStamp, so AllLegicSegmentDataToCard searches with
            // it afterwards.
            actualSegment.ActualStamp = actualSegment.Stamps[0];
            object[] values = new object[] { actualSegment };
            _ResponseData = WriteCommand(LegicCardCommands.SEARCH_SEGMENT, values,
                TransmitionState_Command.WithConnect);


            // AddSegmentToCard treats the returned 2 as a request to repair CRCs and asks the
            // callback before going on.
            if ((_ResponseData.CommandState == ResponseStates.OK))
            {
                #region Deleting Segment

                LegicCardCommands command =
                    LegicCardCommands.ADDSegment;
                byte[] bCommand = null;

                string message = string.Empty;
                if (message != null)
                {
                    if (message.ToString() == "1")
                    {
                        command = LegicCardCommands.REMORVESEGMENT;
                        bCommand = new[] { _Response[3] };

                        _ResponseData = WriteCommand(command, bCommand, null,
                            TransmitionState_Command.OnlySend);

                        if (_ResponseData.CommandState == ResponseStates.OK)
                        {
                            return 6;
                        }
                    }
                }

                return 2; //crcs needed
                #endregion
            }

            #region Adding segment

            // Segment creation needs the token's key type, looked up by the segment's stamp
            // string.
            LegicCardSegmentInformation segmentToWrite = actualSegment.Info;
            TokenInformation keyInfo;
            if (!TokensInRom.TryGetValue(segmentToWrite.StampString,
                out keyInfo))
            {
                return -9;
            }

            // The token's key type becomes the segment's master token zone before the add command
            // is sent.
            segmentToWrite.MasterTokenZone = keyInfo.KeyArt;
            _ResponseData = WriteCommand(LegicCardCommands.ADDSegment,
                new object[] { segmentToWrite }, TransmitionState_Command.OnlySend);
            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                return 3;
            }
            Logger_Reader.WriteEntry("AddLegicSegmentWithDefaults", "end", DebugLevel.Service);
            return 1;
            #endregion

        }


        /// <summary>
        /// Adding the Data to the Segment
        /// </summary>
        /// <param name="actualSegment">legic segment witch prerequisited</param>
        /// <param name="SegmentDataToWrite">byte overview with data</param>
        /// <returns></returns>
        protected int AllLegicSegmentDataToCard(LegiCardSegment actualSegment, byte[] SegmentDataToWrite,int index)
        {
            // Writes the whole segment image from position 0 over DataLength bytes, then asks the
            // card to create each crc16 of that segment; returns -8 if the segment is not found, 4
            // if the write fails and 1 otherwise.
            Logger_Reader.WriteEntry("AllLegicSegmentDataToCard", "startet ", DebugLevel.Service);
            
            object[] values = new object[] { actualSegment };

            LegicCardSegmentInformation segmentToWrite = actualSegment.Info;

            values = new object[] { actualSegment };

            // The search uses whatever stamp is set on the segment, which
            // AddLegicSegmentWithDefaults set to the first one.
            _ResponseData = WriteCommand(LegicCardCommands.SEARCH_SEGMENT, values,
                TransmitionState_Command.WithConnect);
            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                return -8;
            }
            // A synthetic value covering the full segment length lets WRITE_SEGMENT send the
            // entire image in one command.
            CardMemoryValueBase valueString = new CardMemoryValueBase()
                                                  {
                                                      StartPosition = 0,
                                                      ValueLength = segmentToWrite.DataLength
                                                  };
            values = new object[] { actualSegment,  valueString };

            LegicCardCommands command =
                LegicCardCommands.WRITE_SEGMENT;

            _ResponseData = WriteCommand(command, SegmentDataToWrite, values,
                TransmitionState_Command.OnlySend);
            // After a failed write the method waits 50 ms before returning 4.
            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                Thread.Sleep(50);
                Logger_Reader.WriteEntry("AddLegicSegmentWithDefaults",
                    "Error on Write Data", DebugLevel.Service);
                return 4;

            }
            // index must be the segment's position in _origCardSegments so the matching CRC list
            // is used; CRC creation responses are not checked.
            foreach (CardMemoryCrcBase crc16 in _CardMemoryClass.OrigCardCRCs[index] )
            {

                if (crc16.Type == "crc16")
                {
                    Logger_Reader.WriteEntry("AddLegicSegmentWithDefaults",
                        "crc_create response " + crc16.ValueName, DebugLevel.Service);

                    values = new object[] { actualSegment, crc16 };

                    _ResponseData = WriteCommand(LegicCardCommands.CREATE_CRC, values,
                        TransmitionState_Command.OnlySend);
                }
            }

            return 1;
        }

        /// <summary>
        /// Reader beeps turn the LED red with a beep and then back to green; PC beeps use
        /// Console.Beep with the given frequency and duration in milliseconds.
        /// </summary>
        public void Beep(Settings_Output.Beeplocation beeplocation, int frequency, int time)
        {
            switch (beeplocation)
            {
                case Settings_Output.Beeplocation.Reader:
                    StartBeep();
                    StopBeep();
                    break;
                case Settings_Output.Beeplocation.PC:
                    Console.Beep(frequency, time);
                    break;
            }
        }

        /// <summary>
        /// Sends red before the beep so the light and the sound start together.
        /// </summary>
        public void StartBeep()
        {
            WriteCommand(CardReaderGPIOCommands.Red, TransmitionState_Command.OnlySend);
            WriteCommand(CardReaderGPIOCommands.Beep, TransmitionState_Command.OnlySend);
        }

        /// <summary>
        /// Ends the beep and switches the light back to green.
        /// </summary>
        public void StopBeep()
        {
            WriteCommand(CardReaderGPIOCommands.GreenNoBeep, TransmitionState_Command.OnlySend);
        }

        #endregion

        /// <summary>
        /// Direct access to the current memory definition; setting it changes what the next read,
        /// write or fill uses.
        /// </summary>
        public CardMemoryBase CardMemoryClss
        {
            get { return _CardMemoryClass; }
            set { _CardMemoryClass = value; }
        }

        #region ResetMemory

        /// <summary>
        /// Replaces the current memory with a fresh definition from the controller and queues its
        /// default values for writing.
        /// </summary>
        public void ResetMemory()
        {
            _CardMemoryClass = _chipController.GetMemoryDefinition(NewCommands);
            if (_CardMemoryClass != null)
                _CardMemoryClass.SetDefaultValuesToWrite();
        }

        #endregion

        /// <summary>
        /// Applies guest-service values only to memories that implement IActionsSegment; other
        /// memories are left unchanged.
        /// </summary>
        public void SetGuestHospitality(Gusthospitality Hospitality)
        {
            if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(IActionsSegment)))
            {
                ((IActionsSegment)_CardMemoryClass).SetGuestServiceValues(Hospitality);
            }
        }

        #region SetBalance

        /// <summary>
        /// Sets the balance in cents on the current memory and returns it for writing, or returns
        /// null when the memory has no cash segment.
        /// </summary>
        public CardMemoryBase SetBalanceM(int amount)
        {

            if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(ICashSegment)))
            {
                ((ICashSegment)_CardMemoryClass).SetBalance(amount);
                return _CardMemoryClass;
            }
            return null;
        }

        /// <summary>
        /// Balance in cents from the cash segment, or 0 when the memory has none.
        /// </summary>
        public decimal GetBalance()
        {
            return StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(ICashSegment)) ? ((ICashSegment)_CardMemoryClass).GetBalance() : 0;
        }

        /// <summary>
        /// Acts only on the exact LegicCYRETIX_Prime type; a null memory throws
        /// NullReferenceException.
        /// </summary>
        public void ResetGuestCard(bool setreset)
        {
            if (_CardMemoryClass.GetType() == typeof(LegicCYRETIX_Prime))
            {
                ((LegicCYRETIX_Prime)_CardMemoryClass).ResetGuestCard(setreset);
            }
        }


        /// <summary>
        /// Recomputes the memory's CRCs with the protection data; clearing the stamp makes the next
        /// Legic write use each segment's own stamp.
        /// </summary>
        public void RepairCRCs()
        {
            _CardMemoryClass.SetProtectedAr(_ProtectingData);
            ActualReadingStamp = null;
            _CardMemoryClass.RepairCRCs();
        }

        #endregion

        #region IsValidMethods


        /// <summary>
        /// Passes the named value straight to the current memory; the memory must not be null.
        /// </summary>
        public void SetValue(string name, string Value)
        {
            _CardMemoryClass.SetValue(name,Value);
        }


        /// <summary>
        /// True only when the memory has a user segment that reports a valid card and, if a locking
        /// helper exists, its card id is not locked.
        /// </summary>
        public bool IsValidCard()
        {

            bool ret = false;
            if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(IUserSegment)))
            {
                if (((IUserSegment)_CardMemoryClass).IsValidCard())
                {
                    if (_LockingHelper != null)
                    {
                        return ! _LockingHelper.IsCardLocked(((IUserSegment)_CardMemoryClass).GetCardID());
                    }
                    ret = true;
                }

            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Makes FilledMemory the current memory and copies its values into the card information,
        /// choosing fields by exact memory type; returns false if an exception interrupts the copy,
        /// leaving the information partly filled.
        /// </summary>
        public bool FillActualSegmentToCardStruct(CardMemoryBase FilledMemory)
        {
            _CardMemoryClass = FilledMemory;
            // Repair data is prepared only while polling runs.
            if (_StartCardAccepting_startet)
            {
                FilledMemory.PrepareRepairDataForCard();
            }
            bool ret = true;
            try
            {
                // Type checks compare exact types, so a subclass of a listed type falls through to
                // the IUserSegment check or to NONE.
                if (FilledMemory.GetType() == typeof(OpenPayment_MifareClassic) || FilledMemory.GetType() == typeof(OpenPaymentGIDMifareClassic))
                {
                    FilledMemory.FillStruct(ref _CristrCardReaderInformation);
                }
                else
                    if (FilledMemory.GetType() == typeof(LegicStdCommonAndCash))
                {
                    LegicStdCommonAndCash CommonAndCashOperator = (LegicStdCommonAndCash)FilledMemory;

                    _CristrCardReaderInformation.StructType = CardInformationType.LEGICCOMMON;

                    _CristrCardReaderInformation.CardId = CommonAndCashOperator.GetCardID();
                    _CristrCardReaderInformation.CardCategory = CommonAndCashOperator.getCategory();
                    _CristrCardReaderInformation.Balance = CommonAndCashOperator.GetBalance();

                    _CristrCardReaderInformation.ProgressCounter = CommonAndCashOperator.GetProgressCounter();
                    _CristrCardReaderInformation.ShadowBalance = CommonAndCashOperator.GetShadowBalance();


                    // A balance of all 0xFF bytes together with progress counter 0xFF marks the
                    // card as virgin.
                    if (_CristrCardReaderInformation.Balance == ByteArrayExtension.ByteArray_To_Int(new byte[] { 0xFF, 0xFF, 0xFF })
                        && _CristrCardReaderInformation.ProgressCounter == 0xFF )
                    {
                        _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDVIRGIN;
                    }
                }
                else
                    if (FilledMemory.GetType() == typeof(LegicCYRETIX_Prime))
                {


                    LegicCYRETIX_Prime lasp = (LegicCYRETIX_Prime)FilledMemory;

                    _CristrCardReaderInformation.StructType = CardInformationType.LEGICASM;
                    _CristrCardReaderInformation.CardId = lasp.GetCardID();
                    _CristrCardReaderInformation.Balance = lasp.GetBalance();
                    _CristrCardReaderInformation.CCGID = lasp.GetCostCenterField();
                    _CristrCardReaderInformation.ShadowBalance = lasp.getShadowBalance();
                    _CristrCardReaderInformation.ShadowProgressCounter = lasp.getShadowProgressCounter();

                    _CristrCardReaderInformation.ProgressCounter = lasp.GetProgressCounter();
                    _CristrCardReaderInformation.KSActiv = lasp.IsKSAktiv();

                    _CristrCardReaderInformation.ActionCounter = lasp.GetActionCounter();
                    _CristrCardReaderInformation.MainGroup = lasp.GetMainGroup();
                    _CristrCardReaderInformation.SubGroup = lasp.GetSubGroup();
                    _CristrCardReaderInformation.ValidTo = lasp.getValidTo();
                    _CristrCardReaderInformation.PriceList = lasp.GetPRiceLevel();

                    _CristrCardReaderInformation.SubventionDate1 = lasp.getSubvent1();
                    _CristrCardReaderInformation.SubventionDate2 = lasp.getSubvent2();
                    _CristrCardReaderInformation.AGZ1 = lasp.GetAGZ1();

                    _CristrCardReaderInformation.AGZ2 = lasp.GetAGZ2();

                    _CristrCardReaderInformation.CardCategory = lasp.getCategory();
                }
                else

                if (FilledMemory.GetType()==typeof(Kaba_user_256k))
                {
                    Kaba_user_256k kaba = (Kaba_user_256k)FilledMemory;
                    _CristrCardReaderInformation.CardId = kaba.GetCardID();
                }
                else
                    if (FilledMemory.GetType() == typeof(Gantner))
                {
                    Gantner gantneraMem = (Gantner)FilledMemory;
                    _CristrCardReaderInformation.CardId = gantneraMem.GetCardID();
                }
                else
                        if (FilledMemory.GetType() == typeof(Interflex))
                {
                    Interflex inter = (Interflex)FilledMemory;
                    _CristrCardReaderInformation.CardId = inter.GetCardID();
                }
                else
                if (typeof(IUserSegment).IsAssignableFrom(FilledMemory.GetType()))
                {
                    // Any other user-segment memory fills the information itself.
                    FilledMemory.FillStruct(ref _CristrCardReaderInformation);
                }
                else
                {
                    _CristrCardReaderInformation.StructType = CardInformationType.NONE;
                }

                // For user-segment memories validity decides status: an invalid card not yet
                // marked CARDINVALID becomes LOCKEDCARD and CARDINVALID, an invalid card with a
                // booked action becomes LOCKEDCARD, and a valid card becomes VALIDCARD with status
                // OK.
                if ( StaticStdLib.IsInterfaceImplemented(FilledMemory,typeof(IUserSegment)))
                {
                    if (!IsValidCard() && _CristrCardReaderInformation.CardReaderCardStatus != CardReaderCardStatus.CARDINVALID)
                    {
                        _CristrCardReaderInformation.CardStatus = CardStatus.LOCKEDCARD;
                        _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDINVALID;
                    }
                    else
                        if ( !IsValidCard() && _CristrCardReaderInformation.ActionBooked == 2)
                    {
                        _CristrCardReaderInformation.CardStatus = CardStatus.LOCKEDCARD;
                    }
                    else
                    {
                        _CristrCardReaderInformation.CardStatus = CardStatus.VALIDCARD;
                        _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.OK;
                    }

                    _CristrCardReaderInformation.CRC_ErrorString = FilledMemory.CRC_ErrorString;
                                                                  
                }


                // The byte dump of the memory is kept for logging and diagnosis.
                _CristrCardReaderInformation.MemoryValueString = FilledMemory.LogByteValues();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported only through the false return.
                Logger_Reader.WriteError(ex);
                ret = false;
            }

            return ret;
        }

        #region SetAction

        /// <summary>
        /// Applies an action to the memory without writing it; returns 1 when the memory was
        /// changed and 0 when not.
        /// </summary>
        public int SetAction(CardAction ActionTodo)
        {
            int iRetval = 0;

            // Without a memory definition nothing is applied and 0 is returned.
            if (_CardMemoryClass == null)
            {
                return 0;
            }

            // Types 0 to 2 change card data, 3 and 4 book money; any other type returns 0.
            switch (ActionTodo.ActionType)
            {
                case 0:
                case 1:
                case 2:
                    // Types 0 to 2 return 1 even when the memory has no actions segment and
                    // nothing was transliterated.
                    if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(IActionsSegment)))
                    {
                        ((IActionsSegment)_CardMemoryClass).CardTransliterate(ActionTodo);
                    }
                    iRetval = 1;
                    break;
                case 3:
                case 4:
                    if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(ICashSegment)))
                    {

                        decimal accountVal = ((ICashSegment)_CardMemoryClass).GetBalance();
                        // The amount is in currency units and is truncated to cents: with a
                        // balance of 1000 and AmountToBook 2.5 the new balance is 1250, and -1.999
                        // books -199.
                        int AmountToBook = (int)(ActionTodo.AmountToBook * 100);

                        int valueToBook = (int)(accountVal + AmountToBook);
                        ((ICashSegment)_CardMemoryClass).SetBalance(valueToBook);


                        // Only the exact LegicCYRETIX_Prime type also records the action counter.
                        if (_CardMemoryClass.GetType() == typeof(LegicCYRETIX_Prime)) ((LegicCYRETIX_Prime)_CardMemoryClass).SetActionCounter(ActionTodo.Zaehler);

                        iRetval = 1;
                    }

                    break;

            }


            // Memories with an actions segment are told that an action was applied.
            if (iRetval == 1)
            {
                if (StaticStdLib.IsInterfaceImplemented(_CardMemoryClass, typeof(IActionsSegment)))
                {
                    ((IActionsSegment)_CardMemoryClass).ActionIsSetted();
                }

            }


            return iRetval;
        }

        #endregion

        /// <summary>
        /// Selects the block's sector only when it differs from the last one and then tries READ up
        /// to three times; the read data is left in _ResponseData for the caller.
        /// </summary>
        protected CardReaderMifareConnectionReturnCodes ReadMifareBlock(Mifare_ClassicSectorBlocks blocktoread)
        {
            object[] values = new object[] { blocktoread };

            if (MifareSectorAuthenticatetd != blocktoread.MifareSectorNr)
            {
                if (!(ifInsertKeyToReader(blocktoread.ReadKey)))
                {
                    return CardReaderMifareConnectionReturnCodes.AUTHENTICATE_ERROR;
                }
                // The sector is recorded before SELECT_SECTOR, and a failed select also records it
                // in MifareSectorError so ReadMifareData skips the rest of that sector.
                MifareSectorAuthenticatetd = blocktoread.MifareSectorNr;
                _ResponseData = WriteCommand(MifareCardCommands.SELECT_SECTOR, values, TransmitionState_Command.OnlySend);

                if (_ResponseData.CommandState != ResponseStates.OK)
                {
                    MifareSectorError = blocktoread.MifareSectorNr;
                    return CardReaderMifareConnectionReturnCodes.SELECT_SECTOR_ERROR;
                }
            }

            this._ReadingCreditPresent = false;
            bool OK = false;
            // Three attempts: the first OK response ends the loop, three failures give READ_ERROR.
            for (int i = 0; i < 3; i++)
            {
                _ResponseData = WriteCommand(MifareCardCommands.READ, values, TransmitionState_Command.OnlySend);
                if (_ResponseData.CommandState == ResponseStates.OK)
                {
                    OK = true;
                    break;
                }
                
            }

            return (OK) ? CardReaderMifareConnectionReturnCodes.SUCCESS : CardReaderMifareConnectionReturnCodes.READ_ERROR;
        }

        /// <summary>
        /// Reads every block the memory asks for and stores successful reads in it; the finally
        /// block decides the final code from how far the reads got.
        /// </summary>
        protected Enum ReadMifareData(CardMemoryBase TempMemory)
        {
            // Stays true unless at least one block reaches the READ step in ReadMifareBlock.
            _ReadingCreditPresent = true;

            _MifareErrorCode = CardReaderMifareConnectionReturnCodes.SUCCESS;
            CardMemoryBaseMifare_Classic MifareMemory = (CardMemoryBaseMifare_Classic)TempMemory;
            try
            {
                var first = true;
                Mifare_ClassicSectorBlocks blockToRead;

                // Block numbering is reset so GetSetorToRead begins again from the first block.
                MifareMemory.Reset_CardBlox_numbers_ToRead();
                while ((blockToRead = MifareMemory.GetSetorToRead(first)) != null)
                {
                    if (first)
                    {

                        // Authentication state is reset before the first block, so no sector
                        // selection from an earlier card is reused.
                        ForceAuthentification();
                        first = false;
                    }
                    // Blocks whose key cannot be loaded, and blocks of a sector that failed to
                    // select, are skipped without setting ReadError.
                    if (!(ifInsertKeyToReader(blockToRead.ReadKey)))
                    {
                        continue;
                    }
                    blockToRead.ReadMode = true;
                    if (blockToRead.MifareSectorNr == MifareSectorError)
                    {
                        continue;
                    }
                    var readResult = ReadMifareBlock(blockToRead);

                    if (readResult != CardReaderMifareConnectionReturnCodes.SUCCESS)
                    {
                        blockToRead.ReadError = true;
                    }
                    else
                    {
                        MifareMemory.FillActualReadedSector(_ResponseData.Data);
                        blockToRead.ReadError = false;
                    }
                }
                // The reader disconnects after the last block.
                _Response = _communication.WriteCommand(null, TransmitionState_Command.Disconnect);
            }
            catch (Exception Ex)
            {
                Logger_Reader.WriteError(Ex);
                _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDINVALID;
                _MifareErrorCode = CardReaderMifareConnectionReturnCodes.CATCHINFUNCTION;
            }
            finally
            {
                // These checks run after any return or exception: no block reaching READ gives
                // AUTHENTICATE_ERROR even after an exception, and otherwise any block with a read
                // error gives READ_ERROR.
                if (MifareMemory != null)
                {
                    if (_ReadingCreditPresent)
                        _MifareErrorCode = CardReaderMifareConnectionReturnCodes.AUTHENTICATE_ERROR;
                    else
                        if (MifareMemory.ReadErrorExists())
                            _MifareErrorCode = CardReaderMifareConnectionReturnCodes.READ_ERROR;
                }
            }
            return _MifareErrorCode;
        }


        /// <summary>
        /// Writes each pending block and marks it written; the first failure returns its code at
        /// once, and the memory becomes the current definition on every exit.
        /// </summary>
        protected Enum WriteMifareData(CardMemoryBase TempMemory)
        {
            CardMemoryBaseMifare_Classic MifareMemory = (CardMemoryBaseMifare_Classic)TempMemory;
            try
            {
                _communication.Connect();
                Mifare_ClassicSectorBlocks blockToWrite;
                MifareSectorAuthenticatetd = 0;
                // Blocks come from the memory until it has none left; a block marked written is
                // not returned again by the memory.
                while ((blockToWrite = MifareMemory.GetBlockToWrite()) != null)
                {
                    blockToWrite.ReadMode = false;
                    var result = WriteMifareDataBlock(blockToWrite);

                    if (result != CardReaderMifareConnectionReturnCodes.SUCCESS)
                    {
                        return result;
                    }
                    // Only successfully written blocks are marked, so a retry writes the failed
                    // block and everything after it.
                    MifareMemory.SetBlockWritten(blockToWrite.BlockNumber);
                }
                _Response = _communication.WriteCommand(null, TransmitionState_Command.Disconnect);
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
                return CardReaderMifareConnectionReturnCodes.CATCHINFUNCTION;
            }
            finally
            {
                if (MifareMemory != null)
                {
                    _CardMemoryClass = MifareMemory;
                }
            }
            return CardReaderMifareConnectionReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Writes the memory's backup blocks after a failed primary write; blocks are not marked
        /// written here.
        /// </summary>
        protected Enum WriteMifareDataBackup(CardMemoryBase TempMemory)
        {
            CardMemoryBaseMifare_Classic MifareMemory = (CardMemoryBaseMifare_Classic)TempMemory;
            try
            {
                _communication.Connect();
                Mifare_ClassicSectorBlocks blockToWrite;
                MifareSectorAuthenticatetd = 0;
                // The first failing backup block returns its code and the rest are skipped.
                while ((blockToWrite = MifareMemory.GetBackupBlockToWrite()) != null)
                {

                    blockToWrite.ReadMode = false;
                    var result = WriteMifareDataBlock(blockToWrite);


                    if (result != CardReaderMifareConnectionReturnCodes.SUCCESS)
                    {
                        return result;
                    }

                }
                _Response = _communication.WriteCommand(null, TransmitionState_Command.Disconnect);

            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
                return CardReaderMifareConnectionReturnCodes.CATCHINFUNCTION;
            }
            finally
            {
                if (MifareMemory != null)
                {
                    _CardMemoryClass = MifareMemory;
                }
            }
            return CardReaderMifareConnectionReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Writes one block, selecting its sector first when it differs from the last one; returns
        /// NoDataToWrite for an empty block.
        /// </summary>
        protected CardReaderMifareConnectionReturnCodes WriteMifareDataBlock(
            Mifare_ClassicSectorBlocks blockToWrite)
        {
            object[] values;

            // A block without data is refused before any command is sent.
            if (blockToWrite.BlockData == null)
            {
                return CardReaderMifareConnectionReturnCodes.NoDataToWrite;
            }
            values = new object[] { blockToWrite };

            // The write key is loaded and the sector selected with a connect, so this also works
            // after the connection was dropped.
            if (MifareSectorAuthenticatetd != blockToWrite.MifareSectorNr)
            {
                if (!(ifInsertKeyToReader(blockToWrite.WriteKey)))
                {
                    return CardReaderMifareConnectionReturnCodes.AUTHENTICATE_ERROR;
                }
                _ResponseData = WriteCommand(MifareCardCommands.SELECT_SECTOR, values, TransmitionState_Command.WithConnect);
                if (_ResponseData.CommandState != ResponseStates.OK)
                {
                    return CardReaderMifareConnectionReturnCodes.SELECT_SECTOR_ERROR;
                }
            }

            _ResponseData = WriteCommand(MifareCardCommands.WRITE, blockToWrite.BlockData, values,
                TransmitionState_Command.OnlySend);
            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                return CardReaderMifareConnectionReturnCodes.WRITEERROR;
            }

            return CardReaderMifareConnectionReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Forgets the selected sector and the failed sector, so the next block access selects
        /// again and no sector is skipped.
        /// </summary>
        protected void ForceAuthentification()
        {
            MifareSectorAuthenticatetd = -1;
            MifareSectorError = -1;
        }

        /// <summary>
        /// Writes the data blocks of one sector using its configured access keys and stores what
        /// was written as read data; returns 4 on the first failure and 1 otherwise.
        /// </summary>
        protected int AddMifareSectorDataToCard(CardMemoryBaseMifare_Classic DefinitionToAdd, int SectorNumber)
        {
            // Sector N covers blocks 4N to 4N+3 with the trailer at 4N+3; for sector 2 that is
            // blocks 8 to 10 plus trailer 11. The byte casts wrap for sectors above 63.
            byte endmif = (byte)(((byte)(SectorNumber << 2)) + 3);

            Mifare_ClassicSectorAccessBlocks AccessBlock = DefinitionToAdd._accessBlocks[SectorNumber];
            ForceAuthentification();

            // The trailer block is excluded; only the three data blocks are written.
            for (byte segNum = (byte)(SectorNumber << 2); segNum < endmif; segNum++)
            {
                if (DefinitionToAdd._CardBlocks.ContainsKey(segNum))
                {
                    Mifare_ClassicSectorBlocks blockToWrite = DefinitionToAdd.GetBlockDataToWrite(segNum, false);
                    if (blockToWrite.BlockData != null)
                    {
                        // Each block authenticates with the sector's configured trailer keys,
                        // which AddMifareSectorToCard just wrote.
                        blockToWrite.SetAccessFromTrailerBlock(AccessBlock.TrailerBlock_Settings_PCMC);

                        blockToWrite.ReadMode = false;
                        CardReaderMifareConnectionReturnCodes Result = WriteMifareDataBlock(blockToWrite);
                        if (Result != CardReaderMifareConnectionReturnCodes.SUCCESS)
                        {
                            return 4;
                        }
                        // The written bytes become the memory's read data, so the definition
                        // matches the card without a read.
                        DefinitionToAdd.FillActualReadedSector(segNum, blockToWrite.BlockData);

                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Prepares every configured sector's trailer and then its data, reporting each step to the
        /// callback; if any sector was processed, CRCs are repaired and the memory is written.
        /// </summary>
        protected bool AddMifareSectors(CardMemoryBaseMifare_Classic CardMemeoryMifareClassic, DefinitionPartAdded statusCallbalck)
        {

            Dictionary<int, Mifare_ClassicSectorAccessBlocks> AccessEntries = CardMemeoryMifareClassic._accessBlocks;
            if (AccessEntries != null)
            {
                bool CardFilled = false;


                foreach (KeyValuePair<int, Mifare_ClassicSectorAccessBlocks> entry in AccessEntries)
                {
                    // Code 2 asks the callback, which may skip the sector with code 5; code 6,
                    // returned after DeleteMemory, is reported and the sector skipped; code 3
                    // retries the trailer with each root key as access block until one gives 1.
                    int addedsegment_values = AddMifareSectorToCard(CardMemeoryMifareClassic, entry.Key, null);
                    if (addedsegment_values == 2)
                    {
                        if (!statusCallbalck(addedsegment_values))
                        {
                            statusCallbalck(5);
                            continue;
                        }
                    }
                    else if (addedsegment_values == 6)
                    {
                        statusCallbalck(addedsegment_values);
                        continue;
                    }
                    else if (addedsegment_values == 3 )
                    {
                        //Trying rootkey for writing segment
                        if (CardMemeoryMifareClassic.RootKeys !=null
                            && CardMemeoryMifareClassic.RootKeys.Count > 0)
                        {
                            // The root key retry stops at the first key that returns 1; if none
                            // does, the data write is still attempted.
                            foreach (Mifare_ClassicSectorAccessBlocks root_key in CardMemeoryMifareClassic.RootKeys)
                            {
                                               addedsegment_values = AddMifareSectorToCard(CardMemeoryMifareClassic, entry.Key, root_key);
                                               if (addedsegment_values == 1)
                                               {
                                                   break;
                                               }
                            }
                        }
                    }


                    // The data result goes to the callback; false aborts without the CRC repair
                    // and final write.
                    addedsegment_values = AddMifareSectorDataToCard(CardMemeoryMifareClassic, entry.Key);
                    if (!statusCallbalck(addedsegment_values))
                    {
                        return false;
                    }
                    CardFilled = true;
                }
                // The CRC repair and write run once after all sectors, so the card ends with
                // consistent CRCs.
                if (CardFilled)
                {
                    RepairCRCs();
                    //per default save repairing of card
                    WriteAction();
                }
            }
            return true;
        }


        /// <summary>
        /// Writes the trailer of one sector so its access keys match the definition, trying the
        /// delete trailer and then each root key as current key; returns -1 or -2 when the sector
        /// is not defined and 6 after DeleteMemory, otherwise the cast result of the attempts.
        /// </summary>
        protected int AddMifareSectorToCard(CardMemoryBaseMifare_Classic DefinitionToAdd, int SectorNumber, Mifare_ClassicSectorAccessBlocks AccessBlock = null)
        {
            // The trailer sits in the last block of the sector, for example block 23 for sector 5.
            byte endmif = (byte)(((byte)(SectorNumber << 2)) + 3);

            Logger_Reader.WriteEntry("AddMifareSectorToCard", "startsector" + SectorNumber, DebugLevel.Service);
            if (DefinitionToAdd._accessBlocks == null)
            {
                Logger_Reader.WriteEntry("AddMifareSectorToCard", "No AccessBlocks ", DebugLevel.Service);
                return -1;
            }

            // A sector missing from the definition is refused with -2 before any card access.
            if (!DefinitionToAdd._accessBlocks.ContainsKey(SectorNumber))
            {
                Logger_Reader.WriteEntry("AddMifareSectorToCard", "Definition don´t contain Sector", DebugLevel.Service);               
                return -2;
            }
            if (AccessBlock == null)
            { 
                AccessBlock = DefinitionToAdd._accessBlocks[SectorNumber];
            }
            
            ForceAuthentification();
            Mifare_ClassicSectorBlocks accessBlockToWrite = new Mifare_ClassicSectorBlocks { BlockNumber = endmif, ReadMode = false };

            Mifare_ClassicSectorAccess actualKey = new Mifare_ClassicSectorAccess();

            Mifare_ClassicSectorAccess rootKey = new Mifare_ClassicSectorAccess();


            bool rootkeyexists = DefinitionToAdd.RootKeys != null && DefinitionToAdd.RootKeys.Count > 0;



            // The current key comes from the delete trailer of the access block; when that trailer
            // is not filled, the definition's resource trailer is used instead.
            actualKey.AccessTrailerBlock = AccessBlock.TrailerBlock_GetDeleteTrailer_PCMC();
            //if not existing  in xml take default 
            if (!actualKey.Filled)
            {
                // The definition's resource trailer is the fallback when the access block provides
                // none.
                actualKey.AccessTrailerBlock = DefinitionToAdd.TrailerBlock_Ressources;
            }

            // The target trailer written to the card is the access block's settings trailer.
            rootKey.AccessTrailerBlock = AccessBlock.TrailerBlock_Settings_PCMC;

            // In delete mode the sector is reset to the delete trailer, authenticated with the
            // target keys, and 6 is returned whatever the write result.
            if (_HandlingOptions.DeleteMemory)
            {
                accessBlockToWrite.SetAccessFromTrailerBlock(rootKey.AccessTrailerBlock);
                accessBlockToWrite.BlockData = actualKey.AccessTrailerBlock;
                WriteMifareDataBlock(accessBlockToWrite);
                return 6;
            }
            // The candidate list starts with the current key and then adds every root key in
            // definition order.
            List<Mifare_ClassicSectorAccess> Keys = new List<Mifare_ClassicSectorAccess>();
            Keys.Add(actualKey);

            Mifare_ClassicSectorAccess tmpKey = new Mifare_ClassicSectorAccess();
            if (DefinitionToAdd.RootKeys != null)
            {
                foreach (Mifare_ClassicSectorAccessBlocks EntrySegment2 in DefinitionToAdd.RootKeys)
                {
                    tmpKey = new Mifare_ClassicSectorAccess();
                    tmpKey.AC = EntrySegment2.AccessConditions;
                    tmpKey.KeyA = EntrySegment2.KeyA;
                    tmpKey.KeyB = EntrySegment2.KeyB;
                    Keys.Add(tmpKey);
                }
            }


            CreatingCardElements createCardelem = CreatingCardElements.None;
            // Each candidate authenticates against the trailer and writes the target trailer; the
            // first success gives OK and ends the loop.
            foreach (Mifare_ClassicSectorAccess ActKey in Keys)
            {

                ForceAuthentification();

                accessBlockToWrite.SetAccessFromTrailerBlock(ActKey.AccessTrailerBlock);
                accessBlockToWrite.BlockData = rootKey.AccessTrailerBlock;
                CardReaderMifareConnectionReturnCodes Result = WriteMifareDataBlock(accessBlockToWrite);

                // After a failed write the card is selected again and the trailer is read with the
                // target keys; if that works, the sector already has the target keys and the loop
                // stops with ElementExist.
                if (Result != CardReaderMifareConnectionReturnCodes.SUCCESS)
                {
                    SearchandSelectCard();
                    accessBlockToWrite = new Mifare_ClassicSectorBlocks { BlockNumber = endmif, ReadMode = true };
                    accessBlockToWrite.SetAccessFromTrailerBlock(rootKey.AccessTrailerBlock);

                    ForceAuthentification();

                    // A failed read after a failed write records Error_OnCreating and tries the
                    // next candidate key.
                    Result = ReadMifareBlock(accessBlockToWrite);
                    if (Result != CardReaderMifareConnectionReturnCodes.SUCCESS)
                    {
                        createCardelem = CreatingCardElements.Error_OnCreating;
                    }
                    else
                    {
                        createCardelem = CreatingCardElements.ElementExist;
                        break;
                    }
                }
                else
                {
                    createCardelem = CreatingCardElements.OK;
                    break;
                }
            }
            Logger_Reader.WriteEntry("AddMifareSectorToCard",
                                     "sector added" + SectorNumber, DebugLevel.Service);
            // The enum value is returned as an int, and AddMifareSectors compares it with fixed
            // codes.
            return (int)createCardelem;
        }

        /// <summary>
        /// Taken from the chip controller on every access.
        /// </summary>
        public CardProjects CardProject
        {
            get { return _chipController.CardProject; }
        }

        /// <summary>
        /// True while the monitor thread's loop is running.
        /// </summary>
        public bool isStartCardAccepting
        {
            get { return _StartCardAccepting_startet; }
        }

        /// <summary>
        /// Default accepts every key; a derived reader can load the key into hardware and return
        /// false to make reads skip the block or writes fail with AUTHENTICATE_ERROR.
        /// </summary>
        protected virtual bool ifInsertKeyToReader(byte[] key)
        {
            return true;
        }

        public CardReaderActivationStatus ActivationStatus
        {
            get { return _chipController.ActivationStatus; }
        }

        /// <summary>
        /// Exposed for callers; no method here reads it.
        /// </summary>
        public bool StopProgress
        {
            get { return _StopProgress; }
            set { _StopProgress = value; }
        }

        /// <summary>
        /// Replacing the controller does not refresh _InformationStruct, _CardMemoryClass or
        /// _ActionDao, which InitCardHandling took from the previous controller.
        /// </summary>
        public ChipControll_Base ChipControl
        {
            get { return _chipController; }
            set { _chipController = value; }
        }

        /// <summary>
        /// Returns the copy taken in InitCardHandling, while several methods read the controller's
        /// own value directly.
        /// </summary>
        public CardReaderInformation crIInformation
        {
            get { return _InformationStruct; }
        }

        /// <summary>
        /// Returns a German status text for invalid, OK and empty reader; any other status gives an
        /// empty string.
        /// </summary>
        public string StatusText
        {
            get
            {
                string statusText = string.Empty;
                switch (_CristrCardReaderInformation.CardReaderCardStatus)
                {
                    case CardReaderCardStatus.CARDINVALID:
                        statusText = "Karte ungültig";
                        break;
                    case CardReaderCardStatus.OK:
                        statusText = "OK";
                        break;
                    case CardReaderCardStatus.READEREMPTY:
                        statusText = "Leser leer";
                        break;
                }
                return statusText;
            }
        }

        public bool AvailableToWriteCard
        {
            get { return _AvailableToWriteCard; }
        }

        public int AvailableCards
        {
            get { return _AvailableCards; }
        }

        public bool ErrorOnBinary
        {
            get { return _chipController.ErrorOnBinary; }
        }

        /// <summary>
        /// Builds a log line from the card information: common fields first, then extra fields by
        /// information type.
        /// </summary>
        protected string GetCardProperties()
        {
            string properties = _CristrCardReaderInformation.StructType.ToString() + " ";
            // Each enum property adds its own entry, and properties without a case add an empty
            // entry but still their separator.
            foreach (EnumCardProperties property in Enum.GetValues(typeof(EnumCardProperties)))
            {
                string entry = property.ToString() + " = ";
                switch (property)
                {
                    case EnumCardProperties.UID:
                        entry += _CristrCardReaderInformation.UID;
                        break;
                    case EnumCardProperties.CardID:
                        entry += _CristrCardReaderInformation.CardId;
                        break;
                    case EnumCardProperties.CardReaderCardstatus:
                        entry += _CristrCardReaderInformation.CardReaderCardStatus;
                        break;
                    case EnumCardProperties.CardStatus:
                        entry += _CristrCardReaderInformation.CardStatus;
                        break;
                    case EnumCardProperties.Balance:
                        entry += _CristrCardReaderInformation.Balance;
                        break;
                    case EnumCardProperties.ProgressCounter:
                        entry += _CristrCardReaderInformation.ProgressCounter;
                        break;
                    // Clearing the entry drops the property's name from the line as well.
                    default:
                        entry = string.Empty;
                        break;
                }
                properties = properties + entry + " | ";
            }

            // Extra fields for LEGICCOMMON, ONLYUID and OPENPAYMENT; other types add nothing, and
            // properties without a case are written as "not set".
            switch (_CristrCardReaderInformation.StructType)
            {
                case CardInformationType.LEGICCOMMON:
                    foreach (EnumCardProperties property in Enum.GetValues(typeof(EnumCardProperties)))
                    {
                        properties = properties + property.ToString() + " = ";
                        switch (property)
                        {
                            case EnumCardProperties.ShadowBalance:
                                properties += _CristrCardReaderInformation.ShadowBalance;
                                break;
                            case EnumCardProperties.CardCategory:
                                properties += _CristrCardReaderInformation.CardCategory.ToString();
                                break;
                            default:
                                properties += "not set";
                                break;
                        }
                        properties += " | ";
                    }
                    break;
                case CardInformationType.ONLYUID:
                    properties = properties + EnumCardProperties.UID.ToString() + "=" + _CristrCardReaderInformation.UID;
                    break;
                case CardInformationType.OPENPAYMENT:
                    foreach (EnumCardProperties property in Enum.GetValues(typeof(EnumCardProperties)))
                    {
                        properties = properties + property.ToString() + " = ";
                        switch (property)
                        {
                            case EnumCardProperties.ValidFrom:
                                properties += _CristrCardReaderInformation.ValidFrom;
                                break;
                            case EnumCardProperties.ValidTo:
                                properties += _CristrCardReaderInformation.ValidTo;
                                break;
                            case EnumCardProperties.MainGroup:
                                properties += _CristrCardReaderInformation.MainGroup;
                                break;
                            case EnumCardProperties.SubGroub:
                                properties += _CristrCardReaderInformation.SubGroup;
                                break;
                            case EnumCardProperties.ShadowBalance:
                                properties += _CristrCardReaderInformation.ShadowBalance;
                                break;
                            case EnumCardProperties.ShadowProgressCounter:
                                properties += _CristrCardReaderInformation.ShadowProgressCounter;
                                break;
                            default:
                                properties += "not set";
                                break;
                        }
                        properties += " | ";
                    }
                    break;
            }
            return properties;
        }

        /// <summary>
        /// 0 for readers that are not electronic purses.
        /// </summary>
        public virtual int Progresscounter
        {
            get
            {
                return _chipController.crIInformation.ElectronicPurse ? _CristrCardReaderInformation.ProgressCounter : 0;
            }
        }

        /// <summary>
        /// Balance in cents, or 0 for readers that are not electronic purses.
        /// </summary>
        public virtual decimal Balance
        {
            get
            {
                return _chipController.crIInformation.ElectronicPurse ? _CristrCardReaderInformation.Balance : 0;
            }
        }

        /// <summary>
        /// Protected so only derived readers can be constructed; setup happens in Init_CardReader.
        /// </summary>
        protected CardReaderBase()
        {
        }
    }

}
