/*
 * Builds the byte frames sent to ACS readers and splits their replies into a status byte and data.
 * The constructor takes the reader model name and card type and fills a Readerspecific record from
 * them. It then copies that record's volatile key slot into _VolatileKeyIndex, which the
 * sector-select and add-key frames both use. Each Get... override switches on a command enum and
 * writes into the shared _APDU buffer, taking its payload from _CommandData or from the current
 * Mifare block. Display writes track their row in a DisplayPositions value that a Clear frame
 * resets, so clearing first puts the next write on row 0x00.
 */
using System;
using CardReader.Device;
using CardReader.Communication;
using CardReader.CardContent;

namespace CardReader.Reader.ACR
{
    public class ACS_APDU_Helper : CardReaderCommandHelperBase
    {
        /// <summary>
        /// These reader traits are filled once by FillReaderSpezifics. The field is public so the
        /// reader class can read PiccSetting and DisplayAvailable from it.
        /// </summary>
        public ACS_APDU_Helper.Readerspecific _Readerspezifics;
        protected const byte _COMMAND_SUCCES = 0x90;
        protected const byte _COMMAND_ERROR = 0x63;
        protected const byte _COMMAND_IDENTYBYTE = 0xFF;
        protected string Type;
        /// <summary>
        /// The model name in Type picks the case, and the card type matters only in the ACR122
        /// branch. With Type null nothing is set, so every trait keeps its default: key slot 0, no
        /// display and no PICC frames.
        /// </summary>
        protected void FillReaderSpezifics(CardReaderCardTypes type)
        {
            if (Type != null)
            {
                switch (Type)
                {
                    // ACR1281 uses key slot 0x20 and fixed PICC get and set frames, and its
                    // PiccSetting stays 0.
                    case "ACR1281":
                        _Readerspezifics.VolatileKey = 0x20;
                        _Readerspezifics.ReaderPICCGet = new byte[] { 0xe0, 0x00, 0x00, 0x20, 0x00 };
                        _Readerspezifics.ReaderPICCSet = new byte[] { 0xe0, 0x00, 0x00, 0x20, 0x01, 0x0F };

                        break;

                    case "ACR1222":
                        _Readerspezifics.DisplayAvailable = true;
                        _Readerspezifics.VolatileKey = 0x00;
                        break;

                    // The ACR122 set frame embeds PiccSetting as it stands at this point, so it
                    // differs between Mifare Classic and other card types.
                    case "ACR122":
                        _Readerspezifics.VolatileKey = 0x00;
                        if (type == CardReaderCardTypes.MifareClassic)
                        {
                            _Readerspezifics.PiccSetting = 0xA1;
                            _Readerspezifics.PiccSetting = 0xBF;
                        }
                        _Readerspezifics.ReaderPICCSet = new byte[] { 0xff, 0x00, 0x51, _Readerspezifics.PiccSetting, 0x00 };
                        _Readerspezifics.ReaderPICCGet = new byte[] { 0xff, 0x00, 0x50, 0x00, 0x00 };
                        _Readerspezifics.VolatileKey = 0x00;
                        break;

                    // Like ACR1222, any unknown model name gets no PICC frames, so PICC requests
                    // return null for it.
                    default:
                        _Readerspezifics.VolatileKey = 0x00;
                        break;
                }
            }

        }

        /// <summary>
        /// The constructor replaces this 0x20 start value with the slot that FillReaderSpezifics
        /// chose.
        /// </summary>
        protected byte _VolatileKeyIndex = 0x20;

        /// <summary>
        /// DisplayPositions is a mutable struct held in a field, so ClrScr and GetActualRow change
        /// this stored copy in place.
        /// </summary>
        protected DisplayPositions DisplayPosition = new DisplayPositions();

        public enum PICCHandling
        {
            GetSetting,
            SetSetting,
        }

        public enum KeyHandling
        {
            Add_Volatile_Key,
        }

        /// <summary>
        /// Type must be set before FillReaderSpezifics runs, because its switch reads it, and the
        /// key slot is copied only after the traits are filled. For example, Index "ACR1281" gives
        /// _VolatileKeyIndex 0x20 and "ACR122" gives 0x00.
        /// </summary>
        public ACS_APDU_Helper(string Index, CardReaderInformation info)
        {
            Type = Index;
            FillReaderSpezifics(info.CartType);
            _VolatileKeyIndex = _Readerspezifics.VolatileKey;
        }

        /// <summary>
        /// ACS readers handle Mifare cards only; there is no Legic frame, so nothing is sent.
        /// </summary>
        protected override byte[] GetNewLegicCardCommands(LegicCardCommands command)
        {
            return null;
        }

        /// <summary>
        /// _APDU starts as null, so a command not handled below, or a WRITE without data, returns
        /// null.
        /// </summary>
        protected override byte[] GetNewMifareCardCommands(MifareCardCommands command)
        {

            _APDU = null;


            switch (command)
            {
                // A five-byte frame for the current block whose last byte asks for 0x10 (16)
                // bytes.
                case MifareCardCommands.READ:
                    _APDU = new byte[5];
                    _APDU[0] = _COMMAND_IDENTYBYTE;
                    _APDU[1] = 0xB0;
                    _APDU[2] = 00;
                    _APDU[3] = _ActualMifarClassicBlock.BlockNumber;
                    _APDU[4] = 0x10;
                    break;

                // A ten-byte frame for the current block. Byte 8 is 0x60 plus the key kind for the
                // current direction, so ReadMode with ReadKeyArt 1 gives 0x61. Byte 9 names the
                // reader key slot that the add-key frame fills.
                case MifareCardCommands.SELECT_SECTOR:
                    _APDU = new byte[10];
                    _APDU[0] = _COMMAND_IDENTYBYTE;
                    _APDU[1] = 0x86;
                    _APDU[2] = 0x00;
                    _APDU[3] = 0x00;
                    _APDU[4] = 0x05;
                    _APDU[5] = 0x01;
                    _APDU[6] = 0x00;
                    _APDU[7] = _ActualMifarClassicBlock.BlockNumber;
                    _APDU[8] = (byte)(0x60 + (_ActualMifarClassicBlock.ReadMode == true ? _ActualMifarClassicBlock.ReadKeyArt : _ActualMifarClassicBlock.WriteKeyArt));
                    _APDU[9] = this._VolatileKeyIndex;
                    break;

                // The length byte stays fixed at 0x10 while the payload is copied as given. For
                // example, 16 data bytes make a 21-byte frame.
                case MifareCardCommands.WRITE:
                    if (_CommandData != null)
                    {
                        int i = 5;  //APDU Laenge	
                        _APDU = new byte[i + _CommandData.Length];
                        _APDU[0] = _COMMAND_IDENTYBYTE;
                        _APDU[1] = 0xD6;
                        _APDU[2] = 00;
                        _APDU[3] = _ActualMifarClassicBlock.BlockNumber;
                        _APDU[4] = 0x10;
                        foreach (byte b in _CommandData)
                        {
                            _APDU[i] = b;
                            i++;
                        }
                    }
                    break;


            }
            return _APDU;
        }


        protected override byte[] GetCardReaderDisplayCommand(CardReaderDisplayCommands command)
        {


            switch (command)
            {
                case CardReaderDisplayCommands.Clear:
                    _APDU = new byte[5];
                    _APDU[0] = _COMMAND_IDENTYBYTE;
                    _APDU[1] = 0x00;
                    _APDU[2] = 0x60;
                    _APDU[3] = 0x00;
                    _APDU[4] = 0x00;
                    // Resetting the row makes the next Write go to row 0x00 and every later one to
                    // 0x40.
                    DisplayPosition.ClrScr();
                    break;
                case CardReaderDisplayCommands.Write:

                    // Without text there is nothing to show, so no frame is built.
                    if (_CommandData == null)
                    {
                        return null;
                    }
                    // A five-byte header is followed by the text bytes, and byte 4 holds the text
                    // length. For example, 10 characters give a 15-byte frame with 0x0A in byte 4.
                    _APDU = new byte[5 + _CommandData.Length];
                    _APDU[0] = _COMMAND_IDENTYBYTE;
                    _APDU[1] = 0x01;
                    _APDU[2] = 0x68;
                    // Reading the row also advances the counter, so it must happen exactly once
                    // per write.
                    _APDU[3] = DisplayPosition.GetActualRow();
                    _APDU[4] = (byte)_CommandData.Length;
                    for (int i = 5; i < _APDU.Length ; i++)
                    {
                        _APDU[i] = _CommandData[i - 5];
                    }
                    break;
            }
            return _APDU;
        }

        protected override byte[] GetReaderStdCommands_UID(ReaderStdCommands_UID command)
        {
            _APDU = null;
            switch (command)
            {
                // A five-byte frame whose last three bytes stay zero.
                case ReaderStdCommands_UID.GETUID:
                    _APDU = new byte[5];
                    _APDU[0] = _COMMAND_IDENTYBYTE;
                    _APDU[1] = 0xca;
                    break;

                // A six-byte frame in which only bytes 0, 1 and 4 are set and the rest stay zero.
                case ReaderStdCommands_UID.SELECT_TXP:
                    _APDU = new byte[6];
                    _APDU[0] = _COMMAND_IDENTYBYTE;
                    _APDU[1] = 0x4A;
                    _APDU[4] = 0x01;
                    break;

            }

            return _APDU;
        }

        /// <summary>
        /// Treats the last two bytes as status, and the first of those two decides the state.
        /// </summary>
        public override ResponseData GetResponseData(byte[] response, int responseLength)
        {
            ResponseData returnValue = new ResponseData();
            returnValue.CommandState = ResponseStates.NONE;
            try
            {
                // The status is the byte two from the end. For example, reply 04 A1 90 00 with
                // length 4 gives status 0x90 and data 04 A1, so the state is OK. A length below 2
                // makes this index negative, and the exception is caught below as ERROR.
                returnValue.Commandbyte = response[responseLength - 2];
                byte[] data;
                // Everything ahead of the two status bytes counts as data.
                if (responseLength > 2)
                {
                    data = new byte[responseLength - 2];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = response[i];
                    }
                }
                else
                {
                    // In a two-byte reply that starts with 0x90, the byte after it becomes the
                    // data. For example, 90 00 gives data 00 and state OK.
                    if (response[0] == 0x90)
                    {
                        data = new byte[responseLength - 1];
                        for (int i = 0; i < responseLength - 1; i++)
                        {
                            data[i] = response[i + 1];
                        }
                    }

                    else
                    {
                        data = new byte[0];
                    }
                }
                returnValue.Data = data;
                if (returnValue.Commandbyte == 0x90)
                {
                    returnValue.CommandState = ResponseStates.OK;
                }
                else
                {
                    returnValue.CommandState = ResponseStates.ERROR;
                }

            }
            catch (Exception x)
            {
                // Errors are only printed to the console, so the caller sees nothing but the ERROR
                // state.
                Console.WriteLine(x.Message);
                returnValue.CommandState = ResponseStates.ERROR;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns null for every device command.
        /// </summary>
        protected override byte[] getDeviceCommands(DeviceCommands Devicecommand)
        {
            return null;
        }

        /// <summary>
        /// Dispatches on the enum's runtime type, so values of any other enum fall through to null.
        /// </summary>
        protected override byte[] GetDeviceSpecCommands(Enum command)
        {
            if (command.GetType() == typeof(KeyHandling))
            {
                switch ((KeyHandling)command)
                {
                    case KeyHandling.Add_Volatile_Key:
                        // The frame has room for a key of six bytes after its five-byte header. A
                        // longer key overruns the array and throws, and missing key data gives
                        // null.
                        if (_CommandData != null)
                        {
                            _APDU = new byte[11];
                            _APDU[0] = _COMMAND_IDENTYBYTE;
                            _APDU[1] = 0x82;
                            _APDU[2] = 0x00;
                            // Writes into the same slot that sector-select frames name in byte 9.
                            _APDU[3] = _VolatileKeyIndex;
                            _APDU[4] = 0x06;
                            int i = 5;
                            foreach (byte b in _CommandData)
                            {
                                _APDU[i] = b;
                                i++;
                            }
                            return _APDU;
                        }

                        break;
                }
            }
            else if (command.GetType() == typeof(PICCHandling))
            {
                switch ((PICCHandling)command)
                {
                    // Returns the arrays held in _Readerspezifics, which are null for models that
                    // set none.
                    case PICCHandling.GetSetting:
                        return _Readerspezifics.ReaderPICCGet;

                    case PICCHandling.SetSetting:
                        return _Readerspezifics.ReaderPICCSet;
                }
            }

            return null;
        }

        /// <summary>
        /// Holds the traits of one reader model, as FillReaderSpezifics chooses them by model name.
        /// </summary>
        public struct Readerspecific
        {
            public byte VolatileKey;
            public bool DisplayAvailable;
            public byte[] ReaderPICCGet;
            public byte[] ReaderPICCSet;
            public byte PiccSetting;
        }

        /// <summary>
        /// Counts writes since the last clear: the first gets row 0x00 (_FIRSTROW) and every later
        /// one 0x40 (_SECONDROW). A third write therefore reuses the second row.
        /// </summary>
        protected struct DisplayPositions
        {
            public const byte _FIRSTROW = 0x00;
            public const byte _SECONDROW = 0x40;

            public int Displayrow;

            public byte GetActualRow()
            {
                if (Displayrow == 0)
                {
                    Displayrow++;
                    return 0x00;
                }
                else
                {
                    return 0x40;
                }
            }

            public void ClrScr()
            {
                Displayrow = 0;
            }


        }
    }
}
