/*
 * Adds SM4500 frames for Legic segments and master tokens on top of the SM4200 helper.
 * GetDeviceSpecCommands tries the base class first and builds a Legic4500SegmentCommands frame
 * only after that. The add- and remove-segment frames come from the overridden
 * GetNewLegicCardCommands, which passes every other Legic command to the base. Frames built here
 * are zero-filled arrays with the operation byte at index 1, finished by setCommandArrayLength and
 * then SetCRC. GetIDCommand is set true for the master-token frames and false for the search and
 * segment-add frames.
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

using System.Threading;
using CardReader.DataBase;
using CardReader.CardHandler;
using CardReader.CardHandler.Model;

namespace CardReader.Reader.Legic
{
    public class SM4500_AppduHelper : SM4200_AppduHelper
    {
        protected struct Commands
        {
            public const byte GetMaster = 0x10;
            public const byte AddMaster = 0x0f;
            public const byte SetTimeout = 0x0e;
            public const byte getInfo = 0x14;
            public const byte ClearMaster = 0x11;
            public const byte AddSegment = 0x15;
            public const byte RemoveSegment = 0x16;

        }

        public SM4500_AppduHelper(CardReaderInformation INFORMATION) : base(INFORMATION)
        {
        }

        /// <summary>
        /// _APDU starts as null, so unhandled commands, or ones missing their data, fall through to
        /// the base class.
        /// </summary>
        protected override byte[] GetNewLegicCardCommands(LegicCardCommands command)
        {
            _APDU = null;
            switch (command)
            {
                

                case LegicCardCommands.REMORVESEGMENT:
                    if (_CommandData != null)
                    {
                        // A five-byte frame that takes the segment number from the first payload
                        // byte and puts it at index 2.
                        _APDU = new byte[0x05];
                        _APDU[0x01] = Commands.RemoveSegment;
                        _APDU[0x02] = _CommandData[0];
                    }
                    break;

                case LegicCardCommands.ADDSegment:
                    // _commonObjects[0] must be the LegicCardSegmentInformation passed along with
                    // Segment_ADD.
                    if (_commonObjects != null)
                    {
                        LegicCardSegmentInformation dat = (LegicCardSegmentInformation)_commonObjects[0];
                        byte[] tmp = new byte[255];
                        int l = 10;
                        tmp[1] = Commands.AddSegment;
                        tmp[2] = 255; // size    Infolaenge  bis CRC !!
                        tmp[3] = 0x01; //Pin
                        // MasterTokenZone needs at least two bytes; AddSegmentToCard fills it from
                        // the two KeyArt bytes.
                        tmp[5] = dat.MasterTokenZone[0];
                        tmp[6] = dat.MasterTokenZone[1];
                        tmp[7] = dat.Type;
                        tmp[8] = 0x00; //AID
                        tmp[9] = (byte)dat.Stamp.Length;
                        // The stamp starts at index 10, and nine setting bytes follow it, ending
                        // with DataLength at el.
                        int el = l;
                        for (int e = 0; e < dat.Stamp.Length; e++)
                        {
                            tmp[el] = dat.Stamp[e];
                            el++;
                        }
                        tmp[el] = dat.Cryption;
                        el++;
                        tmp[el] = 0x00; //StartSegment
                        el++;
                        tmp[el] = 0x00;
                        el++;
                        tmp[el] = dat.WRC_Level;
                        el++;
                        tmp[el] = 0x00;
                        el++;
                        tmp[el] = dat.Data_WRP;
                        el++;
                        tmp[el] = dat.ReadProtection;
                        el++;
                        tmp[el] = 0x00;
                        el++;
                        tmp[el] = dat.DataLength;
                        // Byte 4 is el minus 4. For example, a 3-byte stamp puts DataLength at 21,
                        // sets byte 4 to 17 and copies 24 bytes, two of them zero bytes past
                        // DataLength. In general the frame is the stamp length plus 21 bytes.
                        tmp[4] = (byte)(el - 4);
                        _APDU = new byte[el + 3];
                        Array.Copy(tmp, 0, _APDU, 0, el + 3);
                    }
                    break;

            }

            if (_APDU == null)
            {
                return base.GetNewLegicCardCommands(command);
            }
            // Only frames built here are finished here; a frame from the base class is returned as
            // the base built it.
            _APDU = setCommandArrayLength(_APDU);
            _APDU = SetCRC(_APDU);

            return _APDU;

        }

        protected override byte[] GetDeviceSpecCommands(Enum command)
        {
            // Base commands take precedence, so a 4500 command is built only when the base returns
            // null for it.
            byte[] retVal = base.GetDeviceSpecCommands(command);
            if (retVal == null)
            {
                if (command.GetType() == typeof(Legic4500SegmentCommands))
                {
                    return GetLegic4500SegmentCommands((Legic4500SegmentCommands)command);
                }
            }


            return retVal;
        }

        protected byte[] GetLegic4500SegmentCommands(Legic4500SegmentCommands command)
        {
            GetIDCommand = true;
            // A scratch buffer that only the Search_XAM case uses.
            byte[] d = new byte[0x00ff];
            int i;
            int l = 5;
            switch (command)
            {
                case Legic4500SegmentCommands.MasterData_Get:
                    _APDU = new byte[6];
                    _APDU[1] = Commands.GetMaster;
                    // Without a payload the slot byte stays 0.
                    if (_CommandData != null)
                    {
                        _APDU[2] = _CommandData[0];
                    }

                    _APDU[3] = 0x00;
                    break;
                case Legic4500SegmentCommands.MasterData_SETTIMEOUT:
                    if (_CommandData != null)
                    {
                        _APDU = new byte[5];
                        _APDU[1] = Commands.SetTimeout;
                        _APDU[2] = _CommandData[0];//Timeout
                    }

                    break;
                case Legic4500SegmentCommands.MasterData_ADD:
                    _APDU = new byte[6];
                    _APDU[1] = Commands.AddMaster;
                    break;

                case Legic4500SegmentCommands.MasterData_CLEAR:

                    break;

                case Legic4500SegmentCommands.Segment_ADD:
                    // The add-segment frame (Commands.AddSegment) from the segment information;
                    // its reply carries a status byte like the other segment frames.
                    GetIDCommand = false;
                    // Returns at once because GetNewLegicCardCommands has already set the length
                    // and CRC; going on would apply them a second time.
                    return GetNewLegicCardCommands(LegicCardCommands.ADDSegment);

                case Legic4500SegmentCommands.Search_XAM:
                    GetIDCommand = false;
                    d = new byte[0x00ff];
                    l = 5;
                    // The frame holds bytes 3, 0 and 4 at indexes 1 to 3, the key length at index
                    // 4 and the key from index 5, plus two spare bytes. For example, a 6-byte key
                    // gives l = 11 and a 13-byte frame.
                    if (_CommandData != null)
                    {
                        d[1] = 0x03;
                        d[2] = 0x00;
                        d[3] = 0x04;
                        d[4] = (byte)_CommandData.Length;
                        for (i = 5; i < 5 + _CommandData.Length; i++)
                        {
                            d[i] = _CommandData[i - 5];
                            l++;
                        }
                        _APDU = new byte[l + 2];
                        for (i = 0; i < _APDU.Length; i++)
                        {
                            _APDU[i] = d[i];
                        }
                    }

                    break;

            }
            if (_APDU != null)
            {
                _APDU = setCommandArrayLength(_APDU);
                _APDU = SetCRC(_APDU);

            }
            return _APDU;
        }

    }
}
