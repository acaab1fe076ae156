/*
 * Builds the byte frames sent to the reader module and turns its replies into ResponseData. Each
 * protocol builder fills an array in which byte 0 holds the frame length minus one, byte 1 holds
 * the command code (see KOMMANDCODES), and the parameters and data follow. It leaves the last two
 * bytes free and passes the frame through setCommandArrayLength and SetCRC, which write the length
 * and a CRC-16 into them. The constructor takes file-system mode, transponder speed and
 * authentication type from the card type, plus an optional second transponder type that SEARCH_TXP
 * can alternate with. The builders share _APDU, _LastTXPType and _ignoreErrorTxpSelect; SELECT_TXP
 * sets the last of these so that GetResponseData tolerates a non-zero status byte in its reply.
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
    using System.Runtime.InteropServices.ComTypes;

    public class SM4200_AppduHelper : CardReaderCommandHelperBase
    {
        protected const byte AUTHENTIFICATION_MODE = 12;
        /// <summary>
        /// Written to byte 2 of SELECT_SECTOR. The constructor sets it to 1
        /// (MifareAuthenticateMethod.CLASSICAUTH) for MifareClassic and leaves it at 0 for every
        /// other card type.
        /// </summary>
        protected byte _AuthentificationType;
        /// <summary>
        /// True only while the frame just built is SELECT_TXP. GetResponseData then does not turn a
        /// non-zero status byte into ERROR. The Legic, Mifare and UID builders clear it at their
        /// start.
        /// </summary>
        protected bool _ignoreErrorTxpSelect = false;
        /// <summary>
        /// Set back to 0 whenever a READ_SEGMENT frame is built.
        /// </summary>
        protected int ActualStampSearchIndex = 0;
        /// <summary>
        /// Reply byte 3 holds the data length. GetResponseData and GetResponseDataFromReadingResp
        /// write the literal 3 for this position.
        /// </summary>
        protected const byte DATALENGTHPOSITION = 3;
        /// <summary>
        /// Byte 4 of SELECT_TXP; the values are listed in FS_Mode.
        /// </summary>
        protected byte _fsMode;
        /// <summary>
        /// Alternative transponder type, parsed from the second ';'-separated field of
        /// SearchMoreTXPType. It stays 0 if that field is not a valid byte.
        /// </summary>
        protected byte _iOtherTXP = 0;
        /// <summary>
        /// Type sent in the most recent SEARCH_TXP. SELECT_TXP reuses it so that the module selects
        /// the same kind of transponder it just searched for.
        /// </summary>
        protected byte _LastTXPType = 0;
        /// <summary>
        /// Toggled by the serial-port reader. While an alternative type is configured, false makes
        /// SEARCH_TXP ask for _iOtherTXP and true makes it ask for the configured SearchTxpType.
        /// </summary>
        protected bool _OtherTXTSearchFired = false;
        /// <summary>
        /// Byte 5 of SELECT_TXP; the values are listed in TXP_Speed.
        /// </summary>
        protected byte _txpSpeed;
        /// <summary>
        /// True when SearchMoreTXPType is set, which enables the alternating SEARCH_TXP described
        /// for _OtherTXTSearchFired.
        /// </summary>
        protected bool SearchingOtherTXP = false;

        public SM4200_AppduHelper(CardReaderInformation INFORMATION)
        {
            this._CardReaderInformations = INFORMATION;
            if (INFORMATION.SearchMoreTXPType != null)
            {
                this.SearchingOtherTXP = true;
                // The value needs at least two fields, otherwise strArray[1] throws. For example,
                // "a;2" gives _iOtherTXP = 2.
                string[] strArray = INFORMATION.SearchMoreTXPType.Split(new char[] { ';' });
                byte.TryParse(strArray[1], out this._iOtherTXP);
            }
            // CRC-16 with polynomial x^16+x^12+x^5+1 and start value 0xFFFF, used by SetCRC for
            // every built frame.
            this._CrcCalculator = new CRC_Calculator(CRC_Calculator.CRCPolynom.CRC16_16_12_5_1, 0xffff);
            // LegicAdvant uses FS_Mode.LegicFS at TXP_Speed._424KBS. MifareClassic uses
            // FS_Mode.Transparent at _106KBS with classic authentication. Any other card type
            // leaves all three settings at 0.
            switch (this._CardReaderInformations.CartType)
            {
                case CardReaderCardTypes.LegicAdvant:
                    this._fsMode = 0;
                    this._txpSpeed = 2;
                    break;

                case CardReaderCardTypes.MifareClassic:
                    this._fsMode = 1;
                    this._txpSpeed = 0;
                    this._AuthentificationType = 1;
                    break;
            }
        }

        protected bool CheckCRC(byte[] response, byte[] crc)
        {
            return true;
        }

        /// <summary>
        /// Parses a raw reply laid out as [length, command, status, data length, data..., CRC]. A
        /// complete reply is OK unless its status byte is non-zero. A truncated reply stays NONE,
        /// and an exception yields ERROR with bit 2 set in ResponseState.
        /// </summary>
        public override ResponseData GetResponseData(byte[] response, int responseLength)
        {
            ResponseData data;
            data = new ResponseData {
                CommandState = ResponseStates.NONE
            };
            try
            {
                // Replies to GETIDB are handed back whole, so callers index the raw frame
                // directly; SearchSAM, for example, reads Data[2] and Data[8].
                if (GetIDCommand)
                {
                    data.CommandState = ResponseStates.OK;
                    data.Data = response;
                    data.Data_Length = (byte)responseLength;
                    return data;
                }
                // Byte 0 declares the frame length minus one. A reply whose received length does
                // not exceed that byte is incomplete and returns with CommandState NONE.
                if (responseLength <= response[0])
                {
                    return data;
                }
                data.CommandState = ResponseStates.OK;
                data.Commandbyte = response[2];
                data.Data_Length = response[3];
                // Any non-zero status byte marks the reply as ERROR, except for a SELECT_TXP
                // reply, where the caller examines Commandbyte itself.
                if ((data.Commandbyte != 0) && !_ignoreErrorTxpSelect)
                {
                    data.ResponseState |= 2;
                    data.CommandState = ResponseStates.ERROR;
                }
                // Example: the reply [6,1,0,2,0x11,0x22,c,c] with length 8 passes the check above
                // (8 > 6), gets status 0 and Data_Length 2, and yields Data [0x11,0x22].
                if (data.Data_Length <= 0)
                {
                    data.Data = null;
                    return data;
                }
                data.Data = this.GetResponseDataFromReadingResp(response);
            }
            catch (Exception exception)
            {
                string message = exception.Message;
                data.CommandState = ResponseStates.ERROR;
                data.ResponseState |= 2;
            }
            return data;
        }

        /// <summary>
        /// Returns complete frames whose length byte and trailing bytes are already filled in; they
        /// do not pass through setCommandArrayLength or SetCRC. A command not listed here gets the
        /// 6-byte base frame with bytes 3 to 5 left at zero.
        /// </summary>
        protected override byte[] GetCardReaderGPIOCommand(CardReaderGPIOCommands Command)
        {
            byte[] buffer = new byte[6];
            buffer[0] = 5;
            buffer[1] = 11;
            buffer[2] = 7;
            byte[] buffer2 = buffer;
            switch (Command)
            {
                case CardReaderGPIOCommands.Red:
                    buffer2[3] = 1;
                    buffer2[4] = 24;
                    buffer2[5] = 0x51;
                    break;

                case CardReaderGPIOCommands.GreenNoBeep:
                    buffer2[3] = 2;
                    buffer2[4] = 0x2a;
                    buffer2[5] = 0xca;
                    break;

                case CardReaderGPIOCommands.Beep:
                    // Beep replaces the base frame with an 8-byte frame, so byte 0 becomes 7.
                    buffer2 = new byte[8];
                    buffer2[0] = 7;
                    buffer2[1] = 13;
                    buffer2[2] = 15;
                    buffer2[3] = 160;
                    buffer2[4] = 1;
                    buffer2[5] = 0x2c;
                    buffer2[6] = 0x27;
                    buffer2[7] = 0x4d;
                    break;
            }
            return buffer2;
        }

        /// <summary>
        /// Builds module-level commands: APPL_STATE frames carry the sub-command from
        /// APPL_STATE_COMMANDS in byte 2, and GETIDB (code 10) carries its parameter in byte 2.
        /// </summary>
        protected byte[] GetNewLegic4200ChipCommands(Legic4200ChipCommands command)
        {
            switch (command)
            {
                case Legic4200ChipCommands.APPL_STATE_IDLE:
                    this._APDU = new byte[5];
                    this._APDU[2] = 2;
                    break;

                case Legic4200ChipCommands.APPL_STATE_GETSTATE:
                    this._APDU = new byte[5];
                    this._APDU[2] = 0;
                    break;

                case Legic4200ChipCommands.GETIDB:
                    // Makes GetResponseData return this reply unparsed.
                    this.GetIDCommand = true;
                    this._APDU = new byte[5];
                    this._APDU[1] = 10;
                    // Without command data the parameter byte stays 0, which is what
                    // InitializeDeviceSpecs requests first.
                    if (this._CommandData != null)
                    {
                        this._APDU[2] = this._CommandData[0];
                        break;
                    }
                    break;
            }
            this._APDU = this.setCommandArrayLength(this._APDU);
            this._APDU = this.SetCRC(this._APDU);
            return this._APDU;
        }

        protected override byte[] GetNewLegicCardCommands(LegicCardCommands command)
        {
            // Clearing _APDU makes an unknown command or a failed guard return null, because
            // setCommandArrayLength and SetCRC pass null through.
            this._APDU = null;
            this._ignoreErrorTxpSelect = false;
            // A 255-byte scratch buffer: index starts after the fixed header and advances once per
            // payload byte, then the frame is cut to index + 2 to leave room for the CRC. Payloads
            // longer than 248 bytes overrun the buffer and throw.
            byte[] buffer = new byte[0xff];
            int index = 5;
            switch (command)
            {
                // SEARCH_SEGMENT (code 3) with segment type 0x40
                // (SEARCH_SEGMENT_TYPE.DATASEGMENT), then the stamp length and the stamp itself. A
                // 3-byte stamp gives index 8 and a 10-byte frame with byte 0 = 9 and the CRC in
                // bytes 8 and 9.
                case LegicCardCommands.SEARCH_SEGMENT:
                    if (this._ActualCardSegment != null)
                    {
                        buffer[1] = 3;
                        buffer[2] = 0;
                        buffer[3] = 0x40;
                        buffer[4] = (byte)this._ActualCardSegment.ActualStamp.Length;
                        for (int i = 5; i < (5 + this._ActualCardSegment.ActualStamp.Length); i++)
                        {
                            buffer[i] = this._ActualCardSegment.ActualStamp[i - 5];
                            index++;
                        }
                        this._APDU = new byte[index + 2];
                        for (int j = 0; j < this._APDU.Length; j++)
                        {
                            this._APDU[j] = buffer[j];
                        }
                    }
                    break;

                // READ (code 5) of Info.DataLength bytes. The fixed 7-byte frame keeps bytes 2 and
                // 3 at 0 and places the CRC in bytes 5 and 6.
                case LegicCardCommands.READ_SEGMENT:
                    if (this._ActualCardSegment != null)
                    {
                        this.ActualStampSearchIndex = 0;
                        this._APDU = new byte[] { 0, 5, 0, 0, this._ActualCardSegment.Info.DataLength, 0, 0 };
                    }
                    break;

                // WRITE (code 4) at StartPosition. Only the segment value is checked for null, so
                // _CommandData must already hold the bytes to write.
                case LegicCardCommands.WRITE_SEGMENT:
                    if (this._SvActualSegmentValueBase != null)
                    {
                        buffer[1] = 4;
                        buffer[2] = 0;
                        buffer[3] = this._SvActualSegmentValueBase.StartPosition;
                        buffer[4] = (byte)this._CommandData.Length;
                        for (int k = 5; k < (this._CommandData.Length + 5); k++)
                        {
                            buffer[k] = this._CommandData[k - 5];
                            index++;
                        }
                        this._APDU = new byte[index + 2];
                        for (int m = 0; m < this._APDU.Length; m++)
                        {
                            this._APDU[m] = buffer[m];
                        }
                    }
                    break;

                // CHECK_CRC (code 7), built only for "crc16" values because the value is cast to
                // CardMemoryCrcBase. Bytes 3 and 5 stay 0, and the CRC goes into bytes 8 and 9.
                case LegicCardCommands.CHECK_CRC:
                    if ((this._SvActualSegmentValueBase != null) && (this._SvActualSegmentValueBase.Type == "crc16"))
                    {
                        this._APDU = new byte[10];
                        this._APDU[1] = 7;
                        this._APDU[2] = ((CardMemoryCrcBase)this._SvActualSegmentValueBase).CRCType;
                        this._APDU[4] = this._SvActualSegmentValueBase.StartPosition;
                        this._APDU[6] = ((CardMemoryCrcBase)this._SvActualSegmentValueBase).DataStart;
                        this._APDU[7] = ((CardMemoryCrcBase)this._SvActualSegmentValueBase).DataLength;
                    }
                    break;

                // CREATE_CRC (code 6) has the same layout as CHECK_CRC and differs only in the
                // command code.
                case LegicCardCommands.CREATE_CRC:
                    if ((this._SvActualSegmentValueBase != null) && (this._SvActualSegmentValueBase.Type == "crc16"))
                    {
                        this._APDU = new byte[10];
                        this._APDU[1] = 6;
                        this._APDU[2] = ((CardMemoryCrcBase)this._SvActualSegmentValueBase).CRCType;
                        this._APDU[4] = this._SvActualSegmentValueBase.StartPosition;
                        this._APDU[6] = ((CardMemoryCrcBase)this._SvActualSegmentValueBase).DataStart;
                        this._APDU[7] = ((CardMemoryCrcBase)this._SvActualSegmentValueBase).DataLength;
                    }
                    break;
            }
            this._APDU = this.setCommandArrayLength(this._APDU);
            this._APDU = this.SetCRC(this._APDU);
            return this._APDU;
        }

        /// <summary>
        /// Builds Mifare frames: authentication (code 0x20, KOMMANDCODES.AUTH_TXT) and block read
        /// or write through MIFARE_COMMON (0x23). The payload starts at byte 8.
        /// </summary>
        protected override byte[] GetNewMifareCardCommands(MifareCardCommands command)
        {
            this._ignoreErrorTxpSelect = false;
            byte[] buffer = new byte[0xff];
            int index = 8;
            switch (command)
            {
                // A 6-byte key gives index 14 and a 16-byte frame whose byte 0 is 15, with the key
                // in bytes 8 to 13 and the CRC in bytes 14 and 15.
                case MifareCardCommands.SELECT_SECTOR:
                    if (this._ActualMifarClassicBlock != null)
                    {
                        buffer = new byte[0xff];
                        buffer[1] = 0x20;
                        buffer[2] = this._AuthentificationType;
                        buffer[3] = 2;
                        byte[] sourceArray = new byte[0];
                        // ReadMode decides whether the read key and its type or the write key and
                        // its type authenticate the block.
                        if (this._ActualMifarClassicBlock.ReadMode)
                        {
                            buffer[4] = this._ActualMifarClassicBlock.ReadKeyArt;
                            sourceArray = this._ActualMifarClassicBlock.ReadKey;
                        }
                        else
                        {
                            buffer[4] = this._ActualMifarClassicBlock.WriteKeyArt;
                            sourceArray = this._ActualMifarClassicBlock.WriteKey;
                        }
                        buffer[5] = this._ActualMifarClassicBlock.BlockNumber;
                        // The value 12 equals AUTHENTIFICATION_MODE.
                        buffer[6] = 12;
                        buffer[7] = (byte)sourceArray.Length;
                        for (int i = 8; i < (8 + sourceArray.Length); i++)
                        {
                            buffer[i] = sourceArray[i - 8];
                            index++;
                        }
                        this._APDU = new byte[index + 2];
                        for (int j = 0; j < this._APDU.Length; j++)
                        {
                            this._APDU[j] = buffer[j];
                        }
                    }
                    break;

                case MifareCardCommands.READ:
                    // No null check here, so _ActualMifarClassicBlock must be set before READ is
                    // requested.
                    this._APDU = new byte[] { 0, 0x23, 0, 2, 0, this._ActualMifarClassicBlock.BlockNumber, 0, 0 };
                    break;

                case MifareCardCommands.WRITE:
                    // Both the data and the target block are required. Byte 4 is 1 here, where
                    // READ uses 0.
                    if ((this._CommandData != null) && (this._ActualMifarClassicBlock != null))
                    {
                        buffer = new byte[0xff];
                        buffer[1] = 0x23;
                        buffer[2] = 0;
                        buffer[3] = 2;
                        buffer[4] = 1;
                        buffer[5] = this._ActualMifarClassicBlock.BlockNumber;
                        buffer[6] = 1;
                        buffer[7] = (byte)this._CommandData.Length;
                        for (int k = 8; k < (8 + this._CommandData.Length); k++)
                        {
                            buffer[k] = this._CommandData[k - 8];
                            index++;
                        }
                        this._APDU = new byte[index + 2];
                        for (int m = 0; m < this._APDU.Length; m++)
                        {
                            this._APDU[m] = buffer[m];
                        }
                    }
                    break;
            }
            this._APDU = this.setCommandArrayLength(this._APDU);
            this._APDU = this.SetCRC(this._APDU);
            return this._APDU;
        }

        /// <summary>
        /// Builds transponder search and select frames. IDDE is answered with the module IDLE frame
        /// instead.
        /// </summary>
        protected override byte[] GetReaderStdCommands_UID(ReaderStdCommands_UID command)
        {
            this._ignoreErrorTxpSelect = false;
            switch (command)
            {
                case ReaderStdCommands_UID.SEARCH_TXP:
                    this._APDU = new byte[5];
                    this._APDU[1] = 1;
                    // With an alternative type configured, the type requested switches with
                    // _OtherTXTSearchFired. Without one, the configured SearchTxpType is always
                    // sent.
                    if (this.SearchingOtherTXP)
                    {
                        if (this._OtherTXTSearchFired)
                        {
                            this._APDU[2] = this._CardReaderInformations.SearchTxpType;
                        }
                        else
                        {
                            this._APDU[2] = this._iOtherTXP;
                        }
                    }
                    else
                    {
                        this._APDU[2] = this._CardReaderInformations.SearchTxpType;
                    }
                    this._LastTXPType = this._APDU[2];
                    break;

                case ReaderStdCommands_UID.IDDE:
                    return this.GetNewLegic4200ChipCommands(Legic4200ChipCommands.APPL_STATE_IDLE);

                case ReaderStdCommands_UID.SELECT_TXP:
                    // The reply to this frame may carry a non-zero status byte without being
                    // flagged as an error; SelectTXP then decides by Commandbyte.
                    this._ignoreErrorTxpSelect = true;
                    this._APDU = new byte[8];
                    this._APDU[1] = 2;
                    this._APDU[2] = this._LastTXPType;
                    this._APDU[4] = this._fsMode;
                    this._APDU[5] = this._txpSpeed;
                    break;
            }
            if (this._APDU != null)
            {
                this._APDU = this.setCommandArrayLength(this._APDU);
                this._APDU = this.SetCRC(this._APDU);
            }
            return this._APDU;
        }

        /// <summary>
        /// Writes the array length minus one into byte 0 and returns the same array. For example, a
        /// 10-byte frame gets 9. A null frame stays null.
        /// </summary>
        protected byte[] setCommandArrayLength(byte[] CommandArray)
        {
            if (CommandArray == null)
            {
                return null;
            }
            int num = CommandArray.Length - 1;
            CommandArray[0] = (byte)num;
            return CommandArray;
        }

        /// <summary>
        /// Fills the last two bytes of a frame with the CRC and returns the same array; null is
        /// passed through unchanged.
        /// </summary>
        protected byte[] SetCRC(byte[] buffer)
        {
            if (buffer == null)
            {
                return null;
            }
            // A frame that never had its length set gets it here, so byte 0 is non-zero before the
            // CRC length is derived from it.
            if (buffer[0] == 0)
            {
                buffer[0] = (byte)(buffer.Length - 1);
            }
            // For a 5-byte SEARCH_TXP frame, byte 0 is 4, so GetCrc receives length 3 (the bytes
            // before the CRC). The CRC bytes are then stored in reverse of the order GetCrc
            // returns them.
            uint len = buffer[0] - 1U;
            byte[] crc = this._CrcCalculator.GetCrc(buffer, len);
            buffer[buffer.Length - 2] = crc[1];
            buffer[buffer.Length - 1] = crc[0];
            return buffer;
        }

        public bool OtherTXTSearchFired
        {
            get
            {
                return this._OtherTXTSearchFired;
            }
            set
            {
                this._OtherTXTSearchFired = value;
            }
        }

        /// <summary>
        /// Only Legic4200ChipCommands values are handled; any other enum type yields null.
        /// </summary>
        protected override byte[] GetDeviceSpecCommands(Enum command)
        {
            if (command.GetType() == typeof(Legic4200ChipCommands))
            {
                return this.GetNewLegic4200ChipCommands((Legic4200ChipCommands)command);
            }
            return null;
        }

        /// <summary>
        /// Copies response[3] data bytes starting at index 4. For example, with response[3] = 2 and
        /// 8 bytes received (8 &gt; 6), bytes 4 and 5 are copied. A shorter response returns a
        /// zero-filled array of the declared size.
        /// </summary>
        protected byte[] GetResponseDataFromReadingResp(byte[] response)
        {
            byte[] buffer = new byte[response[3]];
            if (response.Length > (response[3] + 3 + 1))
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = response[i + 3 + 1];
                }
            }
            return buffer;
        }

        /// <summary>
        /// Only GetState is mapped, to the APPL_STATE GETSTATE frame; other device commands return
        /// null.
        /// </summary>
        protected override byte[] getDeviceCommands(DeviceCommands Devicecommand)
        {
            switch (Devicecommand)
            {
                case DeviceCommands.GetState:
                    return this.GetNewLegic4200ChipCommands(Legic4200ChipCommands.APPL_STATE_GETSTATE);
            }
            return null;
        }

        /// <summary>
        /// Sub-command values for byte 2 of an APPL_STATE frame; the builders write IDLE and
        /// GETSTATE as literals.
        /// </summary>
        protected struct APPL_STATE_COMMANDS
        {
            public const byte GETSTATE = 0;
            public const byte RESET = 1;
            public const byte IDLE = 2;
            public const byte STOP = 3;
            public const byte WATCH = 4;
            public const byte SAMHANDLE = 5;
        }

        /// <summary>
        /// Values of the reply status byte at index 2. GetResponseData treats every non-zero value
        /// as ERROR unless a SELECT_TXP reply is expected.
        /// </summary>
        protected struct COMMUNICATIONSTATUS
        {
            public const byte OK = 0;
            public const byte GENERALERROR = 1;
            public const byte WRONGCOMMAND = 2;
            public const byte WRONGPARAMETER = 3;
            public const byte WRONGAPPLICATIONSTATE = 4;
            public const byte NOTXTRESPONSE = 5;
        }

        /// <summary>
        /// Values for _fsMode, sent in byte 4 of SELECT_TXP.
        /// </summary>
        protected struct FS_Mode
        {
            public const byte LegicFS = 0;
            public const byte Transparent = 1;
            public const byte TransparentNFC3_4 = 2;
            public const byte TransparentNFC2 = 3;
        }

        /// <summary>
        /// Codes for byte 1 of each frame; the builders write them as literals with these values.
        /// </summary>
        protected struct KOMMANDCODES
        {
            public const byte APPL_STATE = 0;
            public const byte SEARCH_TXP = 1;
            public const byte SELECT_TXP = 2;
            public const byte SEARCH_SEGMENT = 3;
            public const byte READ = 5;
            public const byte WRITE = 4;
            public const byte MAKE_CRC = 6;
            public const byte CHECK_CRC = 7;
            public const byte AUTH_TXT = 0x20;
            public const byte MIFARE_COMMON = 0x23;
            public const byte GETIDB = 10;
        }

        /// <summary>
        /// Numbered independently of KOMMANDCODES; for example, WRITE is 6 here, while the WRITE
        /// frame uses code 4.
        /// </summary>
        public enum LegicCommands
        {
            IDLE = 0,
            SEARCH_TXP = 1,
            SELECT_TXP = 2,
            SEARCH_SEGMENT = 3,
            SELECT_SEGMENT = 4,
            READ = 5,
            WRITE = 6,
            MIFARE_AUTH = 7,
            MIFARE_READ = 8,
            MIFARE_WRITE = 9
        }

        /// <summary>
        /// Values for _AuthentificationType, sent in byte 2 of SELECT_SECTOR.
        /// </summary>
        protected struct MifareAuthenticateMethod
        {
            public const byte DESFIREAUTH = 0;
            public const byte CLASSICAUTH = 1;
            public const byte ULTRALIGHTAUTH = 2;
            public const byte PLUSAUTH = 3;
            public const byte PLUSPROXIMITYCHECK = 4;
        }

        /// <summary>
        /// Transponder families that can be requested in byte 2 of SEARCH_TXP.
        /// </summary>
        protected struct SEARCHTXP
        {
            public const byte LEGICPRIME = 0;
            public const byte ISO15693 = 1;
            public const byte ISO14443A = 2;
            public const byte ISO14443B = 3;
            public const byte INSIDESECURE = 4;
            public const byte SONYFELICIA = 5;
        }

        /// <summary>
        /// Segment types for byte 3 of SEARCH_SEGMENT; the builder always sends DATASEGMENT.
        /// </summary>
        protected struct SEARCH_SEGMENT_TYPE
        {
            public const byte ALL = 0;
            public const byte MASTERTOKENSAM = 2;
            public const byte DATASEGMENT = 0x40;
            public const byte LEGICACCESS = 80;
            public const byte MASTERTOKENAMPLUS = 0xc0;
            public const byte MASTERTOKENXAM = 4;
        }

        /// <summary>
        /// Values for _txpSpeed, sent in byte 5 of SELECT_TXP.
        /// </summary>
        protected struct TXP_Speed
        {
            public const byte _424KBS = 2;
            public const byte _212KBS = 1;
            public const byte _106KBS = 0;
        }
    }
}
