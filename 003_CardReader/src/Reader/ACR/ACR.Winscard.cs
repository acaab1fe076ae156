/*
 * Drives an ACS reader over the WinSmartCard link, with ACS_APDU_Helper building its frames. Setup
 * passes _settings.Port to the helper as the model name, and that name decides the key slot, the
 * PICC frames and whether a display exists. SearchandSelectCard reacts to the reader's status
 * change. When a card is present it reads the UID, then SelectTXP brings the reader's PICC setting
 * in line with the helper's. When the reader is empty it drops the cached key. Keys go to the
 * reader through ifInsertKeyToReader, which keeps the last sent key in _ActualKey so the same key
 * is not sent twice in a row.
 */
using System;
using CardReader.Communication;
using CardReader.Device;
using CardReader.Logging;

using CardReader.CardContent;
using CardReader.Extenstions;
using CardReader.Helper;
using CardReader.Base;
using CardReader.Transaction;
using CardReader.CardHandler;

using System.Diagnostics;

namespace CardReader.Reader.ACR

{
    public class ACS_WinScard : CardReaderBase, ICardReaderCreateCardDravotor
    {
        /// <summary>
        /// Holds the key last sent to the reader; null means the next key will be sent.
        /// </summary>
        protected byte[] _ActualKey;


        /// <summary>
        /// The settings are stored before Init_CardReader runs, because it reads them.
        /// </summary>
        public ACS_WinScard(DeviceSettings settings)
        {

            _settings = settings;
            Init_CardReader();
        }

        protected override void Init_CardReader()
        {
            base.Init_CardReader();
            InitializeDeviceValues(CommunicationTypes.WinSmartCard, _settings);
            // The port setting doubles as the model name the helper switches on. It must match one
            // of the names there to get a key slot other than 0 or a display.
            _commandHelper = new ACS_APDU_Helper( _settings.Port ,_InformationStruct);
        }

        /// <summary>
        /// For Mifare Classic, takes the read key from the root trailer block and loads it into the
        /// reader. Without root keys nothing is sent.
        /// </summary>
        protected override void KeyHandling()
        {
            if (crIInformation.CartType == CardReaderCardTypes.MifareClassic)
            {
                CardMemoryBase _Mif = _CardMemoryClass;
                if (_Mif != null)
                {
                    if (((CardMemoryBaseMifare_Classic)_Mif).RootDataBlockKeys != null)
                    {
                        Mifare_ClassicSectorBlocks tmpSectorData = new Mifare_ClassicSectorBlocks();
                        byte[] origKeys = ((CardMemoryBaseMifare_Classic)_Mif).RootDataBlockKeys;
                        byte[] access = new byte[6];
                        // The trailer bytes are parsed into a sector object only to obtain its
                        // ReadKey.
                        tmpSectorData.SetAccessFromTrailerBlock(origKeys);
                        AddKey(tmpSectorData.ReadKey);
                    }

                }
            }
        }

        protected override void InitializeDeviceSpecs()
        {
            _AvailableCards = 2;
            _CardPollingIntervall = 200;

        }

        /// <summary>
        /// Reads the reader's PICC setting and writes a new one only when the first data byte
        /// differs from the helper's PiccSetting, so a reader that already matches gets a single
        /// frame. Failures are only logged.
        /// </summary>
        protected override void SelectTXP()
        {
            _ResponseData = WriteCommand(ACS_APDU_Helper.PICCHandling.GetSetting, TransmitionState_Command.Both);
            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                Logger_Reader.WriteEntry("GetSetting", "GetSetting " + "", DebugLevel.Service, "");
            }
            else
            {
                if (_ResponseData.Data[0] != ((ACS_APDU_Helper)_commandHelper)._Readerspezifics.PiccSetting)
                {
                    _ResponseData = WriteCommand(ACS_APDU_Helper.PICCHandling.SetSetting, TransmitionState_Command.Both);
                    if (_ResponseData.CommandState != ResponseStates.OK)
                    {
                        Logger_Reader.WriteEntry("SetSetting", "SetSetting " + "", DebugLevel.Service, "");
                    }
                }
            }

        }

        protected override void SearchandSelectCard()
        {

            uint uchange = _communication.StatusChange();

            Logger_Reader.WriteEntry("SearchandSelectCard", " uchange=" + string.Format("{0:x2}", uchange).ToUpper(), DebugLevel.Service, "");
            // A present card marks the transponder selected and reads its UID. An empty reader
            // clears the cached key, so the next card's key is sent again, and resets the UID and
            // card information. Any other status value leaves all state as it is.
            if (uchange == (uint)rc.SCARD_STATE_PRESENT)
            {
                _Txp_Selected = true;
                _CollisionUID = getUID();
            }
            else if (uchange == (uint)rc.SCARD_STATE_EMPTY)
            {
                ifInsertKeyToReader(null);
                _Txp_Selected = false;
                _CollisionUID = "";
                _CristrCardReaderInformation.InitStruct();

            }

        }

        protected override void DisposeDeviceSpec()
        {

        }

        protected override string getUID()
        {
            // This local hides the field of the same name; the caller stores the returned value.
            string _CollisionUID = string.Empty;
            try
            {


                _ResponseData = WriteCommand(ReaderStdCommands_UID.GETUID, TransmitionState_Command.Both);
                int length = 0;
                byte[] response = new byte[0];
                if (_ResponseData.Data != null)
                {
                    // length is the index of the last data byte, so a single byte of data counts
                    // as no card.
                    length = _ResponseData.Data.Length - 1;
                }

                if (length > 0)
                {
                    // Bytes are read from last to first, so data 04 A1 B2 gives "B2A104".
                    for (int b = length; b >= 0; b--)
                    {
                        _CollisionUID += string.Format("{0:x2}", _ResponseData.Data[b]).ToUpper();
                    }
                    response = _ResponseData.Data;
                    _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.CARDPRESENT;
                    // The PICC check runs only after a card has answered with a UID.
                    SelectTXP();

                }
                else
                {
                    _CollisionUID = string.Empty;
                    _CristrCardReaderInformation.InitStruct();
                    _CristrCardReaderInformation.CardReaderCardStatus = CardReaderCardStatus.READEREMPTY;
                    _CristrCardReaderInformation.CardStatus = CardStatus.EMPTYCARD;
                }


                // Stays empty when no UID was read.
                _ProtectingData = response;
            }
            catch (Exception x)
            {
                // On an exception the protecting data is cleared and the empty UID is returned.
                _ProtectingData = null;
                Logger_Reader.WriteError(x);
            }
            Logger_Reader.WriteEntry("getUID", "uid=" + _CollisionUID, DebugLevel.Debug, "");
            return _CollisionUID;
        }


        public bool KeyExists(byte[] key)
        {

            return true;
        }

        /// <summary>
        /// Sends a key only when it differs from the cached one. A null key just empties the cache
        /// and returns true.
        /// </summary>
        protected override bool ifInsertKeyToReader(byte[] key)
        {


            if (key == null)
            {
                _ActualKey = null;
                return true;
            }

            // The keys are compared by the values MemoryValueConverter.GetInt returns, not byte by
            // byte.
            if (MemoryValueConverter.GetInt(key) == MemoryValueConverter.GetInt(_ActualKey))
            {
                // Key ist aktuell im Reader gespeichert
                return true;
            }
            // The cache is updated before sending and reset to null on failure, so a rejected key
            // is sent again on the next call.
            _ActualKey = key;

            // key ist nicht im Reader gespeichert
            _ResponseData = WriteCommand(ACS_APDU_Helper.KeyHandling.Add_Volatile_Key, key, TransmitionState_Command.Both);

            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                _ActualKey = null;
                Logger_Reader.WriteEntry("Can´t add keys", "key add error ", DebugLevel.Service, "");

                return false;
            }
            return true;
        }

        /// <summary>
        /// KeyHandling also calls this, so both paths share the cache logic above.
        /// </summary>
        public bool AddKey(byte[] key)
        {
            return ifInsertKeyToReader(key);
        }

        public bool SearchKeyCard(byte[] key)
        {
            return true;
        }

        /// <summary>
        /// True only when the helper exists and its model set DisplayAvailable, which
        /// FillReaderSpezifics does for ACR1222 alone.
        /// </summary>
        private bool DisplayAvilable
        {
            get
            {
                if (_commandHelper == null)
                {
                    return false;
                }
                return ((ACS_APDU_Helper)_commandHelper)._Readerspezifics.DisplayAvailable;
            }
        }

        /// <summary>
        /// Readers without a display fall back to the base class behaviour.
        /// </summary>
        public override bool ClearDisplay()
        {
            if (!DisplayAvilable)
            {
                return base.ClearDisplay();
            }
            try
            {
                // Only an exception makes this method return false.
                _ResponseData = base.WriteCommand(CardReaderDisplayCommands.Clear, TransmitionState_Command.PCSCDirekt);
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Clearing first resets the helper's row counter, so the writes below go to the first row
        /// and then the second.
        /// </summary>
        public override bool WriteToDisplay(string text)
        {
            if (!DisplayAvilable)
            {
                return base.WriteToDisplay(text);
            }
            ClearDisplay();
            byte[] data = null;
            try
            {
                // Splits only at 32 characters or more, since 32/16 is 2: the first 16 characters
                // go to the first row and the rest to the second. A 20-character text is sent in
                // one write.
                if (text.Length / 16 > 1)
                {
                    string l1 = text.Substring(0, 16);
                    string l2 = text.Substring(16);
                    data = l1.String_To_ASSCII_ARRAY();

                    _ResponseData = WriteCommand(CardReaderDisplayCommands.Write, data, TransmitionState_Command.PCSCDirekt);
                    data = l2.String_To_ASSCII_ARRAY();
                    _ResponseData = WriteCommand(CardReaderDisplayCommands.Write, data, TransmitionState_Command.PCSCDirekt);

                }
                else
                {
                    data = text.String_To_ASSCII_ARRAY();
                    _ResponseData = WriteCommand(CardReaderDisplayCommands.Write, data, TransmitionState_Command.PCSCDirekt);
                }

            }
            catch (Exception ex)
            {
                // A null text throws at text.Length and ends up here, giving false.
                Logger_Reader.WriteError(ex);
                return false;
            }
            return true;
        }

    }
}
