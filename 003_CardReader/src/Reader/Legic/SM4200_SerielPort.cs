/*
 * Drives the reader module over a serial port and uses SM4200_AppduHelper to build frames and
 * parse replies. Init_CardReader sets 115200 baud, no parity and one stop bit, and installs
 * DataReceivedHandler so that a read stops once the byte count reaches the frame's length byte.
 * InitializeDeviceSpecs checks the module state and sets bits in _AvailableCards; KeyHandling
 * checks each Legic segment stamp against the module's entries through SearchSAM. Each polling
 * pass runs SearchandSelectCard, which idles the module, searches for a transponder, reads its UID
 * and then calls SelectTXP. _CollisionUID and _Txp_Selected carry state from one pass to the next.
 */
namespace CardReader.Reader.Legic
{
    using CardReader;
    using CardReader.CardContent;
    using CardReader.Communication;
    using CardReader.Device;
    using CardReader.Helper;
    using CardReader.Logging;
    using System;
    using System.IO.Ports;

    public class SM4200_SerielPort : CardReaderBase
    {

        /// <summary>
        /// The settings are stored and the polling interval set before Init_CardReader runs,
        /// because it writes the serial parameters into those same settings.
        /// </summary>
        public SM4200_SerielPort(DeviceSettings settings)
        {
            this._settings = settings;
            this._CardPollingIntervall = 100;
            this.Init_CardReader();
        }

        /// <summary>
        /// Called once per received byte, with bytecounter as the byte's index. The first byte
        /// gives the frame length minus one, so with a length byte of 6 the read stops after byte
        /// 6, which is 7 bytes in total.
        /// </summary>
        protected void DataReceivedHandler(byte actualreadingByte, int bytecounter)
        {
            switch (bytecounter)
            {
                case 0:
                    this._communication.LengthByte = actualreadingByte;
                    break;
            }
            if (bytecounter == this._communication.LengthByte)
            {
                this._communication.StopReadBytes = true;
            }
        }

        protected override void DisposeDeviceSpec()
        {
            // The module is put back to idle only if it came up correctly; the idle reply is not
            // checked.
            if (this.DeviceInfo.DeviceStatus == DeviceStatus.OK)
            {
                this._ResponseData = base.WriteCommand(Legic4200ChipCommands.APPL_STATE_IDLE, TransmitionState_Command.OnlySend);
            }
        }

        /// <summary>
        /// The reply holds the UID length in byte 4 and the UID from byte 5. The hex string keeps
        /// the received order. _ProtectingData keeps that order for Legic and reverses it for
        /// MifareClassic: the bytes 01 02 03 04 give "01020304", and Mifare stores them as
        /// [04,03,02,01].
        /// </summary>
        protected override string getUID()
        {
            byte[] buffer = new byte[this._Response[4]];
            int num = 0;
            switch (this._chipController.crIInformation.CartType)
            {
                case CardReaderCardTypes.LegicAdvant:
                    num = 0;
                    break;

                case CardReaderCardTypes.MifareClassic:
                    num = this._Response[4] - 1;
                    break;
            }
            string str = string.Empty;
            for (int i = 5; i <= (4 + this._Response[4]); i++)
            {
                buffer[num] = this._Response[i];
                switch (this._chipController.crIInformation.CartType)
                {
                    case CardReaderCardTypes.LegicAdvant:
                        num++;
                        break;

                    case CardReaderCardTypes.MifareClassic:
                        num--;
                        break;
                }
                str = str + string.Format("{0:x2}", this._Response[i]).ToUpper();
            }
            // The stored UID and card status are updated only when this UID differs from
            // _CollisionUID; WriteDataToCard and Search_XAM read the UID from the card information.
            if (str != this._CollisionUID)
            {
                // SearchandSelectCard stores the returned string in _CollisionUID. As a result,
                // these fields are written once per card and again only after an empty search
                // clears _CollisionUID.
                this._CristrCardReaderInformation.UID = str;
                this._CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.OK;
                this._ProtectingData = buffer;
            }
            return str;
        }

        protected override void Init_CardReader()
        {
            base.Init_CardReader();
            // 0x1c200 is 115200 baud.
            this._settings.BaudRate = 0x1c200;
            this._settings.ParityByte = Parity.None;
            this._settings.StopBit = StopBits.One;
            // The timeout 0x5dc is 1500, in whatever unit the communication layer uses.
            ThreadMemberInfo info = new ThreadMemberInfo {
                ThreadGroup = 0,
                WorkInProgressSleep = 150,
                WaitingTimeSleep = 200,
                WaitingTimeout = 0x5dc,
                Initialized = 1
            };
            this.InitializeDeviceValues(CommunicationTypes.SerialPortNew, this._settings, info);
            this._communication.BytereceivingHandler = new DelegateAnalyzeDataReceiving(this.DataReceivedHandler);
            // The helper is created last, from _InformationStruct, whose card type decides the
            // SELECT_TXP mode and speed and the Mifare authentication type.
            this._commandHelper = new SM4200_AppduHelper(this._InformationStruct);
        }

        /// <summary>
        /// Sends GETSTATE, then two GETIDB queries, and stops at the first failure with
        /// DeviceStatus ERROR. Only the first query is also checked for a non-OK CommandState; the
        /// later ones are checked only for bit 2 of ResponseState.
        /// </summary>
        protected override void InitializeDeviceSpecs()
        {
            this._ResponseData = base.WriteCommand(Legic4200ChipCommands.APPL_STATE_GETSTATE, TransmitionState_Command.OnlySend);
            // No reply at all (e.g. a port that could not be opened) is an error as well.
            if ((this._ResponseData.ResponseState & 2) != 0 || this._ResponseData.CommandState != ResponseStates.OK)
            {
                this.DeviceInfo.DeviceStatus = DeviceStatus.ERROR;
                Logger_Reader.WriteEntry("InitializeDeviceSpecs", "Error on APPL_STATE_IDLE", DebugLevel.Service, "");
            }
            else
            {
                // GETIDB replies come back unparsed, so Data[5] is byte 5 of the raw frame.
                this._ResponseData = base.WriteCommand(Legic4200ChipCommands.GETIDB, new byte[1], TransmitionState_Command.OnlySend);
                if ((this._ResponseData.ResponseState & 2) != 0)
                {
                    this.DeviceInfo.DeviceStatus = DeviceStatus.ERROR;
                    Logger_Reader.WriteEntry("InitializeDeviceSpecs", "Error on APPL_STATE_IDLE", DebugLevel.Service, "");
                }
                else
                {
                    // A value of 1 adds only bit 1 to _AvailableCards. Any other value adds bits 1
                    // and 4 (value 5).
                    if (this._ResponseData.Data[5] == 1)
                    {
                        this._AvailableCards |= 1;
                    }
                    else
                    {
                        this._AvailableCards |= 5;
                    }
                    // The second query uses parameter 0x1f; bit 0 of its byte 5 adds value 2 to
                    // _AvailableCards.
                    this._ResponseData = base.WriteCommand(Legic4200ChipCommands.GETIDB, new byte[] { 0x1f }, TransmitionState_Command.OnlySend);
                    if ((this._ResponseData.ResponseState & 2) != 0)
                    {
                        this.DeviceInfo.DeviceStatus = DeviceStatus.ERROR;
                        Logger_Reader.WriteEntry("InitializeDeviceSpecs", "Error on APPL_STATE_IDLE", DebugLevel.Service, "");
                    }
                    else if ((this._ResponseData.Data[5] & 1) != 0)
                    {
                        this._AvailableCards |= 2;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only for LegicAdvant with a loaded memory class. Every segment is visited, so one
        /// missing stamp does not stop the loop, but it leaves the device NOTAVAILABLE and card
        /// writing disabled.
        /// </summary>
        protected override void KeyHandling()
        {
            LegiCardSegment info;
            if (crIInformation.CartType == CardReaderCardTypes.LegicAdvant && this._CardMemoryClass != null)
            {
                // The segment list is first called with true and its result discarded; the loop
                // then calls it with false until it returns null.
                info = ((CardMemoryLegic)this._CardMemoryClass).ReadingSegments(true);
                while ((info = ((CardMemoryLegic)this._CardMemoryClass).ReadingSegments(false)) != null)
                {
                    if (info.Info.Stamp != null && !this.SearchSAM(info.Info.Stamp))
                    {
                        Logger_Reader.WriteError("User Stamp not found", DebugLevel.None);
                        this.DeviceInfo.DeviceStatus = DeviceStatus.NOTAVAILABLE;
                        this._AvailableToWriteCard = false;
                    }
                }
            }
        }

        /// <summary>
        /// Queries GETIDB with parameters 10 to 24 (15 entries) and returns true at the first entry
        /// whose stamp equals the given one. A transport error sets DeviceStatus ERROR and returns
        /// false, and an exception also returns false.
        /// </summary>
        protected bool SearchSAM(byte[] stamp)
        {
            int num = 9;
            bool flag1 = false;
            int num1 = 0;
            try
            {
                for (int num2 = 0; num2 < 15; num2++)
                {
                    this._ResponseData = base.WriteCommand(Legic4200ChipCommands.GETIDB, new byte[] { (byte)(10 + num2) }, TransmitionState_Command.OnlySend);
                    if ((this._ResponseData.ResponseState & 2) != 0)
                    {
                        this.DeviceInfo.DeviceStatus = DeviceStatus.ERROR;
                        Logger_Reader.WriteEntry("searchandSelect", "Error on APPL_STATE_IDLE", DebugLevel.Service, "");
                        return false;
                    }
                    // Reply status byte 2 must be 0. The stamp length sits at byte 8 and the stamp
                    // bytes from byte 9, so a 3-byte stamp is compared with Data[9..11], stopping
                    // at the first differing byte.
                    if (this._ResponseData.Data != null && this._ResponseData.Data[2] == 0)
                    {
                        num1 = this._ResponseData.Data[num - 1];
                        if (num1 == stamp.Length)
                        {
                            bool flag2 = true;
                            for (int i = 0; i < num1; i++)
                            {
                                if (!flag2)
                                {
                                    break;
                                }
                                flag2 = stamp[i] == this._ResponseData.Data[num + i];
                            }
                            flag1 = flag2;
                        }
                    }
                    if (flag1)
                    {
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger_Reader.WriteError(exception, DebugLevel.None);
                return false;
            }
            return flag1;
        }

        protected override void SearchandSelectCard()
        {
            try
            {
                // The module is idled before every search. If this fails, only a log entry is
                // written and the card state is left unchanged.
                this._ResponseData = base.WriteCommand(Legic4200ChipCommands.APPL_STATE_IDLE, TransmitionState_Command.OnlySend);
                if (this._ResponseData.CommandState == ResponseStates.OK)
                {
                    // Cleared before each search so that SelectTXP always sends a fresh SELECT_TXP
                    // when a card is found.
                    this._Txp_Selected = false;
                    this._ResponseData = base.WriteCommand(CardReader.Device.ReaderStdCommands_UID.SEARCH_TXP, TransmitionState_Command.OnlySend);
                    if (this._ResponseData.CommandState == ResponseStates.OK)
                    {
                        int num = 0;
                        if (this._Response != null)
                        {
                            // Byte 3 of the SEARCH_TXP reply decides the case below. If it is 0
                            // and an alternative type is configured, the flag is flipped and a
                            // second search is sent in the same pass. Starting from false, the
                            // first search asks for _iOtherTXP and the second for SearchTxpType.
                            // The next pass then starts with the type searched last, so each empty
                            // pass tries both types.
                            num = this._Response[3];
                            if (num == 0 && this._chipController.crIInformation.SearchMoreTXPType != null)
                            {
                                if (((SM4200_AppduHelper)this._commandHelper).OtherTXTSearchFired)
                                {
                                    ((SM4200_AppduHelper)this._commandHelper).OtherTXTSearchFired = false;
                                }
                                else
                                {
                                    ((SM4200_AppduHelper)this._commandHelper).OtherTXTSearchFired = true;
                                }
                                this._ResponseData = base.WriteCommand(CardReader.Device.ReaderStdCommands_UID.SEARCH_TXP, TransmitionState_Command.OnlySend);
                                if (this._ResponseData.CommandState != ResponseStates.OK)
                                {
                                    Logger_Reader.WriteEntry("searchandSelect", "Error on SEARCH_TXP", DebugLevel.Service, "");
                                    return;
                                }
                            }
                        }
                        // No reply data at all clears the card information.
                        if (this._Response == null)
                        {
                            this._CristrCardReaderInformation.InitStruct();
                        }
                        if (this._Response != null)
                        {
                            num = this._Response[3];
                            switch (num)
                            {
                                // 0 means an empty field: the selection and _CollisionUID are
                                // cleared, so the next card found is read again as new.
                                case 0:
                                    this._Txp_Selected = false;
                                    this._CollisionUID = string.Empty;
                                    this._CristrCardReaderInformation.InitStruct();
                                    this._CristrCardReaderInformation.CardReaderCardStatus = CardReader.Device.CardReaderCardStatus.READEREMPTY;
                                    break;
                                case 1:
                                    // Exactly one transponder: its UID is read, the card is marked
                                    // present and it is selected.
                                    this._CollisionUID = this.getUID();
                                    this._CristrCardReaderInformation.CardReaderCardStatus = CardReader.Device.CardReaderCardStatus.CARDPRESENT;
                                    this.SelectTXP();
                                    break;
                                // Any other value clears the card information, marks the card
                                // INVALIDCARD and fires the callback, if one is registered.
                                default:
                                    this._CristrCardReaderInformation.InitStruct();
                                    this._CristrCardReaderInformation.CardStatus = CardReader.Device.CardStatus.INVALIDCARD;
                                    if (this._morethanoneCardDelegate != null)
                                    {
                                        this._morethanoneCardDelegate();
                                    }
                                    break;
                            }
                        }
                    }
                    else
                    {
                        Logger_Reader.WriteEntry("searchandSelect", "Error on SEARCH_TXP", DebugLevel.Service, "");
                    }
                }
                else
                {
                    Logger_Reader.WriteEntry("searchandSelect", "ERROR APPL_STATE_IDLE", DebugLevel.Service, "");
                }
            }
            catch (Exception exception)
            {
                Logger_Reader.WriteError(exception, DebugLevel.None);
            }
        }

        /// <summary>
        /// Sends SELECT_TXP only when nothing is selected yet. Because status errors are tolerated
        /// for this reply, success is judged by CommandState OK together with Commandbyte 0.
        /// </summary>
        protected override void SelectTXP()
        {
            if (!this._Txp_Selected)
            {
                this._ResponseData = base.WriteCommand(CardReader.Device.ReaderStdCommands_UID.SELECT_TXP, TransmitionState_Command.OnlySend);
                if (this._ResponseData.CommandState != ResponseStates.OK)
                {
                    Logger_Reader.WriteEntry("SelectTXP", "Error on SELECT_TXP", DebugLevel.Service, "");
                    this._Txp_Selected = false;
                }
                else if (this._ResponseData.Commandbyte == 0)
                {
                    this._Txp_Selected = true;
                }
                // A failed selection clears the card information and reports an empty reader, even
                // though a UID was just read.
                if (!this._Txp_Selected)
                {
                    this._CristrCardReaderInformation.InitStruct();
                    this._CristrCardReaderInformation.CardReaderCardStatus = CardReader.Device.CardReaderCardStatus.READEREMPTY;
                }
            }
        }
    }
}
