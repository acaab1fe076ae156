/*
 * Talks to a contactless reader through the Windows PC/SC API. The constructor turns the device
 * type and model into a reader-name pattern or an exact name, Connect lists the readers and picks
 * the matching one, and StatusChange waits for a card to arrive or leave. WriteCommand connects a
 * card handle, sends data or a reader control command and disconnects as the base class transmit
 * flags say; AnalyzeCardType reads the ATR to classify the card. The context, reader name, card
 * handle and card-present flag are state these calls set up for each other, so Connect must run
 * before commands are sent.
 */
using CardReader.Device;
using System;

using CardReader.Logging;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CardReader.CardContent;

namespace CardReader.Communication
{

    /// <summary>
    /// Klasse für die Kommunikation mit dem WinSmartCard-Treiber
    /// </summary>
    /// <remarks>Communication using the Win Smart-card driver</remarks>
    public class WinSmartCard : DeviceCommunicationBase, ICardReaderCommunication
    {
        #region publiche member
        /// <summary>
        /// Liste gefundener Reader
        /// </summary>
        public List<string> ReadcdferList = new List<string>();
        /// <summary>
        /// Der Kartenleser mit dem verbunden werden soll
        /// </summary>
        /// <remarks>The desired card reader</remarks>
        public string SpecificReader = "";
        #endregion
        #region protected member

        /// <summary>
        /// Single-entry state array for GetStatusChange; Connect fills it for the chosen reader.
        /// </summary>
        protected PCSC_Wrapper.READERSTATE[] _RdrState = new PCSC_Wrapper.READERSTATE[1];
        protected String ReaderExpression;
        protected IntPtr _point_DrvContext = IntPtr.Zero;
        protected String _ReaderName = string.Empty;
        /// <summary>
        /// Set when StatusChange sees a card and cleared when the reader is empty. It chooses
        /// shared or direct mode in WriteCommand and gates AnalyzeCardType.
        /// </summary>
        protected bool _CardSelected = false;
        protected IntPtr _hCard;
        /// <summary>
        /// Rebuilt on every WriteCommand: maps a protocol value to the PCI structure address that
        /// Transmit needs.
        /// </summary>
        protected Dictionary<uint, IntPtr> ProtPointers;
        protected uint retCode;
        protected uint Protocol;
        protected uint operationControlCode;
        /// <summary>
        /// Raw multi-string from SCardListReaders: each name is ended by a zero byte, and the whole
        /// list by one more zero.
        /// </summary>
        private byte[] ReadersList = null;
        private Regex rx = null;
        private char[] _acreadername;
        protected bool _DeviceSelected;
        protected CardTypes _ActualCardType;
        #endregion
        #region public Methoden

        public WinSmartCard()
        {
        }

        public WinSmartCard(DeviceSettings settings) : base()
        {
            Init_Communication(settings);

            // Example: DeviceTyp "ACS" with Port "ACR122" gives the pattern \bACS[
            // ]{1}ACR122.*0\b, which matches a listed name such as "ACS ACR122 0". An ACS model
            // other than the three listed, or a device type other than ACS, Arygon or PCSC, sets
            // neither a pattern nor a name, so Connect finds no reader. Only ACR1222 sets a
            // control code; the others keep 0.
            switch (settings.DeviceTyp)
            {
                case "ACS":
                    {
                        switch (settings.Port)
                        {
                            case "ACR1222":
                                ReaderExpression = @"\bACS[ ]{1}" + settings.Port + @".*Reader PICC 0\b";
                                operationControlCode = 3225264;
                                break;
                            case "ACR1281":
                                ReaderExpression = @"\bACS[ ]{1}" + settings.Port + @".*Reader.*0\b";
                                break;
                            case "ACR122":
                                ReaderExpression = @"\bACS[ ]{1}" + settings.Port + @".*0\b";
                                break;
                        }
                        break;
                    }
                case "Arygon":
                    ReaderExpression = @"\bARYGON CL Reader\b";
                    break;
                case "PCSC":
                    SpecificReader = settings.Port;
                    break;
            }
            if (ReaderExpression != null)
            {
                rx = new Regex(ReaderExpression);
            }
        }
        public override uint StatusChange()
        {
            try
            {

                // Connect returns at once while a connection is open, so this only reconnects
                // after a Disconnect or a failed connect.
                Connect();

                // uint.MaxValue as the timeout makes the call wait until the reader state changes,
                // blocking the calling thread. A failure sets ERROR, but the event state is still
                // examined.
                retCode = PCSC_Wrapper.GetStatusChange(_point_DrvContext, uint.MaxValue, _RdrState, 1);
                if (retCode != rc.SCARD_S_SUCCESS)
                {
                    Logger_Reader.WriteEntry("Winsmartcard", "SCardGetStatusChange" + PCSC_Wrapper.GetScardErrMsg(retCode), DebugLevel.None);
                    Status = DeviceStatus.ERROR;
                }
                // Present is checked before empty. An unavailable reader is reconnected and 0
                // returned, as for any other state or no change at all.
                if ((_RdrState[0].uiEventState & rc.SCARD_STATE_CHANGED) != 0)
                {
                    if ((_RdrState[0].uiEventState & rc.SCARD_STATE_PRESENT) != 0)
                    {
                        _CardSelected = true;
                        return rc.SCARD_STATE_PRESENT;
                    }
                    else
                    {
                        if ((_RdrState[0].uiEventState & rc.SCARD_STATE_EMPTY) != 0)
                        {
                            _ActualCardType = CardTypes.NoCard;
                            _CardSelected = false;
                            return rc.SCARD_STATE_EMPTY;
                        }
                        else
                        {
                            if ((_RdrState[0].uiEventState & rc.SCARD_STATE_UNAVAILABLE) != 0)
                            {
                                // Disconnect releases the context and clears the open flag, so
                                // Connect lists the readers again under a new context.
                                Disconnect();
                                Connect();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
            }
            return 0;
        }
        /// <summary>
        /// The readers PC/SC lists now, each once.
        /// </summary>
        public List<string> GetReaderList()
        {
            // FillReaderList opens a new context only when no connection is open; an open
            // connection lists with its own context.
            FillReaderList();
            ReadcdferList = new List<string>();
            String readername = "";
            int ptr = 0;
            if (ReadersList != null)
            {
                // The outer loop stops at the extra zero that ends the list: bytes 'A',0,'B',0,0
                // give "A" and "B". When listing failed, ReadersList is null and an empty list is
                // returned.
                while (ReadersList[ptr] != 0)
                {   // reader names are null terminated strings
                    while (ReadersList[ptr] != 0)
                    {   // put reader name into readername
                        readername += (((char)ReadersList[ptr]).ToString());
                        ptr++;
                    }

                    ReadcdferList.Add(readername);
                    readername = "";
                    ptr++;
                }
            }
            return ReadcdferList;
        }

        public override void Connect()
        {
            // An open connection is kept as is; Disconnect must run first to pick a reader again.
            if (_ConnectionOpen)
            {
                return;
            }
            FillReaderList();
            int ptr;
            String readername = "";
            ptr = 0;
            ReadcdferList = new List<string>();
            if (ReadersList == null)
            {
                Logger_Reader.WriteEntry("Winsmartcard", " Couldn´t Connect. No Reader available", DebugLevel.None);
                Status = DeviceStatus.NOTAVAILABLE;
                return;
            }
            // Every listed name is tested, and the loop goes on after a match, so when several
            // names match, the last one becomes the reader.
            while (ReadersList[ptr] != 0)
            {   // reader names are null terminated strings
                while (ReadersList[ptr] != 0)
                {   // put reader name into readername
                    readername += (((char)ReadersList[ptr]).ToString());
                    ptr++;
                }
                ReadcdferList.Add(readername);

                // A pattern takes precedence; SpecificReader is used only when the constructor
                // built no pattern, and its empty default matches nothing.
                if (rx != null)
                {
                    if (rx.IsMatch(readername) == true)
                    {
                        _ReaderName = readername;
                        _acreadername = readername.ToCharArray();
                        _ConnectionOpen = true;
                        _status = DeviceStatus.OK;
                        // The entry starts as UNAWARE, so the first GetStatusChange returns at
                        // once with the reader's current state.
                        _RdrState[0] = new PCSC_Wrapper.READERSTATE();
                        _RdrState[0].sReaderName = _ReaderName;
                        _RdrState[0].uiCurrentState = rc.SCARD_STATE_UNAWARE; ;
                        _RdrState[0].uiEventState = rc.SCARD_STATE_PRESENT;
                    }
                }
                else
                {
                    if (readername == SpecificReader && SpecificReader != "")
                    {
                        _ReaderName = readername;
                        _acreadername = readername.ToCharArray();
                        _ConnectionOpen = true;
                        _status = DeviceStatus.OK;
                        _RdrState[0] = new PCSC_Wrapper.READERSTATE();
                        _RdrState[0].sReaderName = _ReaderName;
                        _RdrState[0].uiCurrentState = rc.SCARD_STATE_UNAWARE; ;
                        _RdrState[0].uiEventState = rc.SCARD_STATE_PRESENT;
                    }
                }
                readername = "";
                ptr++;
            }
            // With no match the connection stays closed and NOTAVAILABLE is set. All listed names
            // are logged, each prefixed with "- ".
            if (_ConnectionOpen == false)
            {
                string result = String.Empty;
                foreach (var str in ReadcdferList)
                {
                    result += "- " + str;
                }
                Logger_Reader.WriteEntry("Winsmartcard", " Couldn´t Connect No Reader " + result, DebugLevel.None);
                Status = DeviceStatus.NOTAVAILABLE;
            }
        }

        public override void Disconnect()
        {
            if (_ConnectionOpen == false)
            {
                return;
            }
            // If ReleaseContext fails, the method returns with the connection still marked open
            // and the context pointer kept.
            if (_point_DrvContext != IntPtr.Zero)
            {
                retCode = PCSC_Wrapper.ReleaseContext(_point_DrvContext);
                if (retCode != rc.SCARD_S_SUCCESS)
                {
                    Logger_Reader.WriteEntry("Winsmartcard", "ReleaseContext", DebugLevel.None);
                    return;
                }
                _point_DrvContext = IntPtr.Zero;
            }
            _ConnectionOpen = false;
        }
        #endregion
        #region private und protected Methoden

        /// <summary>
        /// Without an open connection it establishes a new context in place of the previous one,
        /// which it releases, and clears _ReaderName so only a fresh match in Connect sets it; an
        /// open connection keeps its reader and context. ReadersList stays null when listing fails.
        /// </summary>
        private void FillReaderList()
        {
            ReadersList = null;
            string cString = Convert.ToChar(0).ToString() ?? "";
            uint Count = 0;


            int dwRet = 0;

            // With an open connection dwRet stays 0 and the existing context is used for listing.
            if (!_ConnectionOpen)
            {
                _ReaderName = string.Empty;
                if (_point_DrvContext != IntPtr.Zero)
                {
                    PCSC_Wrapper.ReleaseContext(_point_DrvContext);
                }
                dwRet = PCSC_Wrapper.SCardEstablishContext(rc.SCARD_SCOPE_USER, 0, 0, ref _point_DrvContext);
            }
            if (dwRet != 0)
            {
                Logger_Reader.WriteEntry("Winsmartcard", "SCardEstablishContext" + PCSC_Wrapper.GetScardErrMsg(dwRet), DebugLevel.None);
                Status = DeviceStatus.ERROR;
                return;
            }
            // The first call passes a null buffer and only asks for the needed size in Count; the
            // second call fills a buffer of that size.
            retCode = PCSC_Wrapper.ListReaders(_point_DrvContext, null, null, ref Count);
            if (retCode != rc.SCARD_S_SUCCESS)
            {
                Logger_Reader.WriteEntry("Winsmartcard", "ListReaders" + PCSC_Wrapper.GetScardErrMsg(retCode), DebugLevel.None);
                Status = DeviceStatus.ERROR;
                return;
            }
            ReadersList = new byte[Count];
            retCode = PCSC_Wrapper.SCardListReaders(_point_DrvContext, null, ReadersList, ref Count);
            if (retCode != rc.SCARD_S_SUCCESS)
            {
                Logger_Reader.WriteEntry("Winsmartcard", "SCardListReaders" + PCSC_Wrapper.GetScardErrMsg(retCode), DebugLevel.None);
                Status = DeviceStatus.ERROR;
            }

        }

        protected void FillProtocollPointers()
        {
            // Looks up the PCI structures exported by Winscard.dll for T0, T1 and raw, keyed by
            // protocol value, with raw under key 4. Transmit takes the entry for the protocol in
            // use.
            ProtPointers = new Dictionary<uint, IntPtr>();
            IntPtr Ptr_WinscardDLL = PCSC_Wrapper.LoadLibrary("Winscard.dll");
            ProtPointers[rc.SCARD_PROTOCOL_T0] = PCSC_Wrapper.GetProcAddress(Ptr_WinscardDLL, "g_rgSCardT0Pci");
            ProtPointers[rc.SCARD_PROTOCOL_T1] = PCSC_Wrapper.GetProcAddress(Ptr_WinscardDLL, "g_rgSCardT1Pci");
            ProtPointers[4] = PCSC_Wrapper.GetProcAddress(Ptr_WinscardDLL, "g_rgSCardRawPci");
            PCSC_Wrapper.FreeLibrary(Ptr_WinscardDLL);

        }

        protected override byte[] WriteCommand(byte[] Data)
        {
            Int32 Protocol = rc.SCARD_PROTOCOL_T0;

            // 255-byte response buffer. resCodeLen goes in as its capacity and comes back from
            // Transmit as the number of bytes received.
            uint resCodeLen = 255;
            byte[] ResponseCode = new byte[resCodeLen];
            byte[] RetRespCode = null;
            Int32 nBytesRet = 0;
            int lReturn = 0;

            FillProtocollPointers();

            if ((_transmittstate & TransmitionState_Command.WithConnect) != 0)
            {
                // With a card present the handle is shared and may negotiate T0 or T1. Without one
                // it is opened in direct mode with no protocol, which reaches the reader itself.
                Int32 lMode = _CardSelected ? rc.SCARD_SHARE_SHARED : rc.SCARD_SHARE_DIRECT;
                Int32 nPreferredProtocols = _CardSelected ? rc.SCARD_PROTOCOL_T0 | rc.SCARD_PROTOCOL_T1 : 0;
                // Every send connects anew, so the handle of the previous send is released first
                // (pcsc-lite refuses new handles once a reader holds 200).
                PCSC_Wrapper.SCardDisconnect(_hCard, rc.SCARD_LEAVE_CARD);
                lReturn = PCSC_Wrapper.SCardConnect(_point_DrvContext, _ReaderName, lMode, nPreferredProtocols, ref _hCard, ref Protocol);
                // A failed connect is logged, and the call goes on.
                if (lReturn != PCSC_Wrapper.SCARD_S_SUCCESS)
                {
                    uint x = (uint)lReturn;
                    Logger_Reader.WriteEntry("Winsmartcard", "SCardConnect" + PCSC_Wrapper.GetScardErrMsg(lReturn) + x, DebugLevel.None);

                }
            }
            if (Data != null && (_transmittstate & TransmitionState_Command.OnlySend) != 0)
            {
                // Protocol is only set by a connect in the same call; without WithConnect it stays
                // T0. A model without a command (ACR1222 has no PICC setting) sends nothing.
                retCode = PCSC_Wrapper.Transmit(_hCard, ProtPointers[(uint)Protocol], Data, (uint)Data.Length, IntPtr.Zero, ResponseCode, ref resCodeLen);
                if (retCode != rc.SCARD_S_SUCCESS)
                {
                    Logger_Reader.WriteEntry("Winsmartcard", "Transmit" + PCSC_Wrapper.GetScardErrMsg(retCode), DebugLevel.None);
                }
                else
                {
                    // Only the bytes received are copied, so a 2-byte reply gives a 2-element
                    // array. After a failed Transmit the reply stays null.
                    RetRespCode = new byte[resCodeLen];
                    for (int i = 0; i < resCodeLen; i++)
                    {
                        RetRespCode[i] = ResponseCode[i];
                    }
                }
            }
            else if ((_transmittstate & TransmitionState_Command.ReaderControlCommand) != 0)
            {
                // Uses the model's operationControlCode on the same handle; a failure returns null
                // at once, without the Disconnect step.
                retCode = (uint)PCSC_Wrapper.ReaderControl(_hCard, operationControlCode, Data, Data.Length, ResponseCode, (int)resCodeLen, ref nBytesRet);
                if (retCode != rc.SCARD_S_SUCCESS)
                {
                    Logger_Reader.WriteEntry("Winsmartcard", "ReaderControl" + PCSC_Wrapper.GetScardErrMsg(retCode), DebugLevel.None);
                    return null;
                }
            }

            // A failed disconnect returns null even when a reply was received, and the debug log
            // is skipped.
            if ((_transmittstate & TransmitionState_Command.Disconnect) != 0)
            {
                retCode = PCSC_Wrapper.SCardDisconnect(_hCard, rc.SCARD_LEAVE_CARD);
                if (retCode != rc.SCARD_S_SUCCESS)
                {
                    Logger_Reader.WriteEntry("Winsmartcard", "SCardDisconnect" + PCSC_Wrapper.GetScardErrMsg(retCode), DebugLevel.None);
                    return null;
                }
            }
            // Logs the sent data and the reply through the base class before returning the reply.
            DebugLoggingByteArray(Data, RetRespCode);
            return RetRespCode;
        }

        public bool AnalyzeCardType()
        {
            // This needs StatusChange to have reported a card; otherwise it returns false and the
            // card type is left unchanged.
            if (!_CardSelected)
                return false;

            int pcbAtrLen = 65535;
            int cch;
            Int32 status;
            Int32 state = 0;
            Int32 protocol;
            byte[] raw_msz_readername;
            byte[] bAtr;

            // Called with the Connect flag before SCardStatus and with the Disconnect flag at the
            // end, so _hCard refers to the current card for both status calls.
            WriteCommand(null, TransmitionState_Command.Connect);

            // The first SCardStatus passes null buffers and only reports the lengths of the reader
            // name and ATR into cch and pcbAtrLen, overwriting the starting values.
            cch = 10;
            protocol = 0;
            status = PCSC_Wrapper.SCardStatus(_hCard, null, ref cch, ref state, ref protocol, null, ref pcbAtrLen);
            if (status != rc.SCARD_S_SUCCESS)
            {
                // A failed length query sets ErrorIdentify and returns false.
                _ActualCardType = CardTypes.ErrorIdentify;
                return false;
            }

            raw_msz_readername = new byte[cch];
            bAtr = new byte[pcbAtrLen];

            status = PCSC_Wrapper.SCardStatus(_hCard, raw_msz_readername, ref cch, ref state, ref protocol, bAtr, ref pcbAtrLen);
            if (status == rc.SCARD_S_SUCCESS)
            {

                String dev_name = "";
                // The reader name is read up to the first zero byte.
                foreach (var ch in raw_msz_readername)
                    if (ch != 0)
                        dev_name += (char)ch;
                    else break;
                // A handle that reports another reader is only logged. The card type is set only
                // when the names agree, from the ATR through ISO14443_ATR.GetCardType.
                if (_ReaderName != dev_name)
                {
                    Logger_Reader.WriteEntry("Kartenstatus", "Falscher Leser", DebugLevel.Debug);
                }
                else
                {
                    _ActualCardType = ISO14443_ATR.GetCardType(bAtr);
                }
            }
            // True is returned even when the second SCardStatus failed or the reader differed, so
            // the outcome has to be read from ActualCartType.
            WriteCommand(null, TransmitionState_Command.Disconnect);
            return true;
        }

        public CardTypes ActualCartType
        {
            get { return _ActualCardType; }
            set { _ActualCardType = value; }
        }
        #endregion
    }
}
