/*
 * Extends the SM4200 serial reader for the SM4500 model with Legic master-token (XAM) handling and
 * writing one segment at a time. Setup fixes the serial line at 115200 baud and passes frames to
 * SM4500_AppduHelper. KeyExists scans the reader's ROM token slots and caches any match in
 * TokensInRom under the key's hex string. AddSegmentToCard looks up the segment's StampString in
 * that cache to fill its master token zone, then sends the add-segment frame and writes the data.
 * A segment can therefore be added only when TokensInRom holds an entry under its StampString.
 */
using System;
using System.IO.Ports;
using CardReader.Communication;
using CardReader.Device;
using CardReader.Logging;

using System.Collections.Generic;

using CardReader.CardContent;
using CardReader.Extenstions;
using CardReader.Helper;
using CardReader.Base;
using CardReader.Transaction;


using CardReader.CardHandler.Model;

namespace CardReader.Reader.Legic
{
    public class SM4500_SerialPort : SM4200_SerielPort, ICardReaderCreateCardDravotor, ILegicKeyHandling
    {
        /// <summary>
        /// The ROM token slots run for 10 slots from 0x80, that is 0x80 to 0x89. Only slots whose
        /// type byte is MasterToken_A_Advant are compared by KeyExists.
        /// </summary>
        public struct MemoryPositions
        {
            public const byte RomStartPosition = 0x80;
            public const byte RomLength = 10;
            public const byte RamStartPosition = 0x00;
            public const byte RamLength = 19;

            public const byte MasterToken_A_Advant = 0x02;
            public const byte MasterToken_Empty = 0x00;

        }
        

        public SM4500_SerialPort(DeviceSettings settings)
            : base(settings)
        {
        }

         /// <summary>
         /// The serial values are set after the base setup, so these are the values passed to
         /// InitializeDeviceValues below. Received bytes go to DataReceivedHandler.
         /// </summary>
         protected override void Init_CardReader()
        {
            base.Init_CardReader();
            _settings.BaudRate = 115200;
            _settings.ParityByte = Parity.None;
            _settings.StopBit = StopBits.One;
            ThreadMemberInfo _dInformation = new ThreadMemberInfo();
            _dInformation.ThreadGroup = 0;
            _dInformation.WorkInProgressSleep = 50;
            _dInformation.WaitingTimeSleep = 200;
            _dInformation.WaitingTimeout = 2000;
            _dInformation.Initialized = 1;
            InitializeDeviceValues(CommunicationTypes.SerialPortNew, _settings, _dInformation);
            _communication.BytereceivingHandler = new DelegateAnalyzeDataReceiving(DataReceivedHandler);
            _commandHelper = new SM4500_AppduHelper(_InformationStruct);
        }

        /// <summary>
        /// Answers from the cache first. Otherwise it reads each ROM slot in turn and stops at the
        /// first reply that is too short or at the first match.
        /// </summary>
        public bool KeyExists(byte[] key)
        {
            bool retVal = false;
            if (TokensInRom.ContainsKey(key.ByteArray_To_HexString_X2()))
            {
                return true;
            }

            byte pos = MemoryPositions.RomStartPosition;
            for (int i = 0; i < MemoryPositions.RomLength; i++)
            {
                 // Sends one MasterData_Get per slot, with the slot number as the payload.
                 _ResponseData = WriteCommand(Legic4500SegmentCommands.MasterData_Get, new byte[] { pos }, TransmitionState_Command.OnlySend);
                if (_ResponseData.Data == null)
                {
                    return false;
                }
                // A reply of two bytes or less ends the scan with false, even when later slots
                // remain.
                if (_ResponseData.Data.Length <= 2)
                {
                    return false;
                }
                // Byte 3 of the reply is the slot's token type, and the stored key starts at byte
                // 11.
                if (_ResponseData.Data[3] == MemoryPositions.MasterToken_A_Advant)
                {

                    byte[] segToken = new byte[key.Length];
                    Array.Copy(_ResponseData.Data, 11, segToken, 0, segToken.Length);
                    bool keysame = true;
                    for (int o = 0; o < key.Length; o++)
                    {
                        // The loop stops at the first differing byte, so keysame holds the result
                        // of the last comparison.
                        keysame = key[o] == segToken[o];
                        if (!keysame)
                        {
                            break;
                        }
                    }
                    if (keysame)
                    {
                        TokenInformation tI = new TokenInformation();
                        tI.Key = segToken;
                        // The two bytes at offsets 4 and 5 become KeyArt, which AddSegmentToCard
                        // later copies into the segment's master token zone.
                        byte[] art = new byte[2];
                        Array.Copy(_ResponseData.Data, 4, art, 0, 2);
                        tI.KeyArt = art;
                        retVal = keysame;
                        // Cached under the key's hex string, so a later call for the same key
                        // sends no frames.
                        TokensInRom.Add(key.ByteArray_To_HexString_X2(), tI);
                        break;
                    }
                }
                pos++;
            }

            return retVal;
        }

        /// <summary>
        /// Blocks until a card UID is seen or _StopProgress is set, then asks the reader to search
        /// for the token with the given key. A status byte of 0 counts as found. If the loop was
        /// stopped, the search frame is still sent.
        /// </summary>
        public bool Search_XAM(byte[] key)
        {
            _CristrCardReaderInformation.InitStruct();
            this._StopProgress = false;
            while ((_CristrCardReaderInformation.UID == null || _CristrCardReaderInformation.UID == String.Empty) && !this._StopProgress)
            {
                SearchandSelectCard();
                // The search keeps the UID it found in _CollisionUID, as GetCardID takes it.
                _CristrCardReaderInformation.UID = _CollisionUID;
            }

            _ResponseData= WriteCommand(Legic4500SegmentCommands.Search_XAM, key, TransmitionState_Command.OnlySend);
            if (_ResponseData.Commandbyte != 0x00)
            {
                Logger_Reader.WriteEntry("Search_XAM", "XAM not found", DebugLevel.Service, "");
                return false;
            }
            return true;
        }

        public bool Add_XAM_ToReader(byte[] key)
        {

            // The timeout must be set before the add. If either step returns a non-zero status
            // byte, the method returns false.
            _ResponseData = WriteCommand(Legic4500SegmentCommands.MasterData_SETTIMEOUT, new byte[] { 0x5a }, TransmitionState_Command.OnlySend);
            if (_ResponseData.Commandbyte != 0x00)
            {
                Logger_Reader.WriteEntry("ADD_XAM", "timeout set error", DebugLevel.Service, "");
                return false;
            }

            _ResponseData = WriteCommand(Legic4500SegmentCommands.MasterData_ADD, TransmitionState_Command.OnlySend);
            if (_ResponseData.Commandbyte != 0x00)
            {
                Logger_Reader.WriteEntry("ADD_XAM", "error on add token", DebugLevel.Service, "");
                return false;
            }
            return true;

        }

        #region NewStuf

        /// <summary>
        /// Behaves the same as AddSegmentToCard.
        /// </summary>
        public int AddMemoryIndexToCard(int index)
        {
            return AddSegmentToCard( index);
        }
        /// <summary>
        /// Returns -1 when no token is cached for the segment's stamp, 1 when the reader rejects
        /// the add-segment frame, and otherwise the code from WriteLEgicData. index must be a key
        /// of both WritingValues and the original segments, or the lookups throw.
        /// </summary>
        public int AddSegmentToCard(int index)
        {
            // The value lists are copied so that the card memory can be narrowed to the one
            // segment being written without changing the caller's lists; the other segments'
            // values are put back afterwards.
            Dictionary<int, List<CardMemoryValueBase>> localWritingValues = new Dictionary<int,List<CardMemoryValueBase>>();
            CardMemoryLegic cml = (CardMemoryLegic)_CardMemoryClass;



            foreach (KeyValuePair<int, List<CardMemoryValueBase>> wval in _CardMemoryClass.WritingValues)
            {
                localWritingValues.Add(wval.Key, new List<CardMemoryValueBase>(wval.Value));
            }



            Dictionary<int, List<CardMemoryValueBase>> newVal = new Dictionary<int, List<CardMemoryValueBase>>();
            newVal.Add(index, new List<CardMemoryValueBase>(localWritingValues[index]));
            // From here until the values are put back, the card memory holds only this segment's
            // values, so WriteLEgicData writes just this segment.
            cml.WritingValues = newVal;

            LegiCardSegment lcs = cml._origCardSegments[index];
            LegicCardSegmentInformation cmi = lcs.Info;
            TokenInformation info;

            // The stamp string must equal a key that was cached in TokensInRom, as KeyExists does
            // for a found key.
            if (!TokensInRom.TryGetValue(cmi.StampString, out info))
            {
                cml.WritingValues = localWritingValues;
                return -1;
            }
            // Supplies the two bytes that the helper copies into bytes 5 and 6 of the add-segment
            // frame.
            cmi.MasterTokenZone = info.KeyArt;
            _ResponseData = WriteCommand(Legic4500SegmentCommands.Segment_ADD, new Object[] { cmi },TransmitionState_Command.OnlySend);

            if (_ResponseData.CommandState != ResponseStates.OK)
            {
                cml.WritingValues = localWritingValues;
                return 1;
            }

            CardReaderLegicConnectionReturnCodes retVal = (CardReaderLegicConnectionReturnCodes)WriteLEgicData(cml);
            // After the write the written segment is dropped, so the card memory keeps only the
            // segments still pending. On the early returns all segments are put back.
            localWritingValues.Remove(index);
            cml.WritingValues = localWritingValues;

            return (int)retVal;
        }

        #endregion


        public void ReadLegicSegment(CardMemoryBase segment)
        {
            ReadLEgicData(segment);
        }

        public CardReaderLegicConnectionReturnCodes ReadSegment(CardMemoryBase segment)
        {
            return (CardReaderLegicConnectionReturnCodes)ReadLEgicData(segment);
        }

        public CardMemoryBase GetReadedSegment()
        {
            return _CardMemoryClass;
        }

        /// <summary>
        /// Reads into _CardMemoryClass and hands it back through segment. Returns true only when
        /// ReadData returned 0.
        /// </summary>
        public bool ReadSegment(ref CardMemoryBase segment)
        {
            int retVal = ReadData(segment);
            segment = _CardMemoryClass;
            return (retVal == 0);

        }

        /// <summary>
        /// Only Legic cards send anything, loading the token through Add_XAM_ToReader. Mifare types
        /// and any other type return true at once.
        /// </summary>
        public bool AddKey(byte[] key)
        {
            CardReaderCardTypes cType = crIInformation.CartType;
            switch (cType)
            {
                case CardReaderCardTypes.Mifare:
                case CardReaderCardTypes.MifareClassic:
                case CardReaderCardTypes.MifareClassic10X:
                case CardReaderCardTypes.MifareDesfiro:
                case CardReaderCardTypes.MifareUltralight:
                    break;
                case CardReaderCardTypes.Legic:
                    return Add_XAM_ToReader(key);
            }
            return true;

        }

        /// <summary>
        /// Uses the same split: Legic searches for the token on a card, and every other type
        /// returns true.
        /// </summary>
        public bool SearchKeyCard(byte[] key)
        {
            CardReaderCardTypes cType = crIInformation.CartType;
            switch (cType)
            {
                case CardReaderCardTypes.Mifare:
                case CardReaderCardTypes.MifareClassic:
                case CardReaderCardTypes.MifareClassic10X:
                case CardReaderCardTypes.MifareDesfiro:
                case CardReaderCardTypes.MifareUltralight:
                    break;
                case CardReaderCardTypes.Legic:
                    return Search_XAM(key);

            }
            return true;

        }
    }



}
