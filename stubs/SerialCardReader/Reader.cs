// Stand-in for the SM4200/SM4500 reader's command handling: one request frame in, one reply out.
// Request: [length - 1][command][parameters...][CRC16 high][CRC16 low]; reply:
// [length - 1][command][status][data length][data...][CRC16 high][CRC16 low]. The CRC is
// CRC-16/MCRF4XX (init FFFF, reflected 0x1021) over all bytes before it; segment checksums of
// type crc16 use the same CRC, written high byte first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SerialCardReader
{
    internal partial class Reader
    {
        private const byte OK = 0;
        private const byte GeneralError = 1;
        private const byte WrongCommand = 2;
        private const byte WrongParameter = 3;
        private const byte NoTransponder = 5;

        private readonly Card _card;
        private readonly List<byte[]> _samStamps;
        private readonly string _presenceFile;
        private bool _found;
        private bool _selected;
        private Segment _segment;
        private int _authenticatedSector = -1;
        private bool _authenticatedWithB;

        /// <summary>
        /// Set by the "out" and "in" commands.
        /// </summary>
        public bool InField = true;

        public Reader(Card card, List<byte[]> samStamps, string presenceFile)
        {
            _card = card;
            _samStamps = samStamps;
            _presenceFile = presenceFile;
        }

        private bool Present
        {
            get { return InField && (_presenceFile == null || File.Exists(_presenceFile)); }
        }

        public byte[] Answer(byte[] frame)
        {
            if (frame.Length < 4 || Crc(frame, frame.Length - 2) != (frame[^2] << 8 | frame[^1]))
            {
                return Reply(frame.Length > 1 ? frame[1] : (byte)0, GeneralError);
            }
            byte command = frame[1];
            byte[] p = frame.Skip(2).Take(frame.Length - 4).ToArray();
            byte[] coding = CodingCommand(command, p);
            if (coding != null)
            {
                return coding;
            }
            switch (command)
            {
                case 0x00:
                    // APPL_STATE: 0 asks for the state, 2 sends the reader idle (the card is
                    // deselected)
                    if (p[0] == 2)
                    {
                        _found = _selected = false;
                    }
                    return Reply(command, OK, 0);
                case 0x0A:
                    return IdentificationBlock(p[0]);
                case 0x01:
                    return SearchTransponder(p[0]);
                case 0x02:
                    _selected = _found && Present;
                    _authenticatedSector = -1;
                    return Reply(command, _selected ? OK : NoTransponder);
                case 0x0B:
                case 0x0D:
                    // LED and beeper
                    return Reply(command, OK);
            }
            if (!_selected || !Present)
            {
                _selected = false;
                return Reply(command, NoTransponder);
            }
            return _card.Legic ? LegicCommand(command, p) : MifareCommand(command, p);
        }

        /// <summary>
        /// GETIDB: block 0 and 0x1F carry the reader's transponder flags in data byte 1 (Legic, and
        /// Mifare); blocks 10 to 24 name one stamp each in data byte 4 (its length) and on.
        /// </summary>
        private byte[] IdentificationBlock(byte block)
        {
            byte[] data = new byte[5];
            data[0] = block;
            if (block == 0 || block == 0x1F)
            {
                data[1] = 1;
            }
            else if (block >= 10 && block - 10 < _samStamps.Count)
            {
                byte[] stamp = _samStamps[block - 10];
                data[4] = (byte)stamp.Length;
                data = data.Concat(stamp).ToArray();
            }
            return Reply(0x0A, OK, data);
        }

        /// <summary>
        /// SEARCH_TXP: byte 3 of the reply is the number of cards found, then the UID length and
        /// the UID. A Legic card answers the Legic prime and ISO 14443 A searches, a Mifare card
        /// the ISO 14443 A one.
        /// </summary>
        private byte[] SearchTransponder(byte type)
        {
            _selected = false;
            _authenticatedSector = -1;
            _found = Present && (type == 2 || (_card.Legic && type == 0));
            if (!_found)
            {
                return Frame(0x01, OK, 0);
            }
            return Frame(new byte[] { 0x01, OK, 1, (byte)_card.Uid.Length }.Concat(_card.Uid).ToArray());
        }

        private byte[] LegicCommand(byte command, byte[] p)
        {
            switch (command)
            {
                case 0x03:
                    // SEARCH_SEGMENT [0][search type][stamp length][stamp]: data segments whose
                    // stamp begins with the given bytes
                    _segment = null;
                    if (p[1] != 0x40 && p[1] != 0)
                    {
                        return Reply(command, WrongParameter);
                    }
                    byte[] stamp = p.Skip(3).Take(p[2]).ToArray();
                    _segment = _card.Segments.FirstOrDefault(s => s.Stamp.Length >= stamp.Length && s.Stamp.Take(stamp.Length).SequenceEqual(stamp));
                    return Reply(command, _segment != null ? OK : GeneralError);
                case 0x05:
                    {
                        // READ [address high][address low][length]
                        int address = p[0] << 8 | p[1];
                        if (_segment == null || address + p[2] > _segment.Data.Length)
                        {
                            return Reply(command, WrongParameter);
                        }
                        return Reply(command, OK, _segment.Data.Skip(address).Take(p[2]).ToArray());
                    }
                case 0x04:
                    {
                        // WRITE [address high][address low][length][data]
                        int address = p[0] << 8 | p[1];
                        if (_segment == null || address + p[2] > _segment.Data.Length || p.Length < 3 + p[2])
                        {
                            return Reply(command, WrongParameter);
                        }
                        Array.Copy(p, 3, _segment.Data, address, p[2]);
                        return Reply(command, OK);
                    }
                case 0x06:
                case 0x07:
                    {
                        // MAKE_CRC / CHECK_CRC [type][checksum address (2)][data address (2)][length]
                        int at = p[1] << 8 | p[2];
                        int start = p[3] << 8 | p[4];
                        if (_segment == null || p[0] != 1 || at + 2 > _segment.Data.Length || start + p[5] > _segment.Data.Length)
                        {
                            return Reply(command, WrongParameter);
                        }
                        if (command == 0x06)
                        {
                            PutCrc(_segment.Data, at, start, p[5]);
                            return Reply(command, OK);
                        }
                        bool same = Crc(_segment.Data.Skip(start).ToArray(), p[5]) == (_segment.Data[at] << 8 | _segment.Data[at + 1]);
                        return Reply(command, same ? OK : GeneralError);
                    }
            }
            return Reply(command, WrongCommand);
        }

        private byte[] MifareCommand(byte command, byte[] p)
        {
            switch (command)
            {
                case 0x20:
                    {
                        // AUTH [method][2][key type 0 = A, 1 = B][block][12][key length][key]
                        int sector = p[3] / 4;
                        byte[] trailer = _card.Blocks[sector * 4 + 3];
                        byte[] key = p.Skip(6).Take(p[5]).ToArray();
                        bool withB = p[2] == 1;
                        _authenticatedSector = -1;
                        if (p[0] != 1 || p[3] >= 64 || !key.SequenceEqual(trailer.Skip(withB ? 10 : 0).Take(6)))
                        {
                            return Reply(command, GeneralError);
                        }
                        _authenticatedSector = sector;
                        _authenticatedWithB = withB;
                        return Reply(command, OK);
                    }
                case 0x23:
                    {
                        // [0][2][0 = read, 1 = write][block] and for a write [1][16][data]
                        int block = p[3];
                        if (block >= 64 || block / 4 != _authenticatedSector)
                        {
                            return Reply(command, GeneralError);
                        }
                        if (p[2] == 0)
                        {
                            if (!Allowed(block, false))
                            {
                                return Reply(command, GeneralError);
                            }
                            byte[] data = (byte[])_card.Blocks[block].Clone();
                            if (block % 4 == 3)
                            {
                                // key A never reads back
                                Array.Clear(data, 0, 6);
                            }
                            return Reply(command, OK, data);
                        }
                        if (p.Length < 21 || p[5] != 16 || !Allowed(block, true))
                        {
                            return Reply(command, GeneralError);
                        }
                        _card.Blocks[block] = p.Skip(6).Take(16).ToArray();
                        return Reply(command, OK);
                    }
            }
            return Reply(command, WrongCommand);
        }

        /// <summary>
        /// Mifare Classic access conditions (C1 C2 C3 of the block, from trailer bytes 7 and 8) for
        /// the key the sector was authenticated with.
        /// </summary>
        private bool Allowed(int block, bool write)
        {
            byte[] trailer = _card.Blocks[block / 4 * 4 + 3];
            int index = block % 4;
            int bits = ((trailer[7] >> (4 + index)) & 1) << 2 | ((trailer[8] >> index) & 1) << 1 | (trailer[8] >> (4 + index)) & 1;
            bool b = _authenticatedWithB;
            if (index == 3)
            {
                // the whole trailer: written by key A for 000 and 001, by key B for 011 and 100
                return !write || (bits <= 1 && !b) || ((bits == 3 || bits == 4) && b);
            }
            if (write)
            {
                return bits == 0 || ((bits == 3 || bits == 4 || bits == 6) && b);
            }
            return bits != 7 && ((bits != 3 && bits != 5) || b);
        }

        public static void PutCrc(byte[] data, int at, int start, int length)
        {
            int crc = Crc(data.Skip(start).ToArray(), length);
            data[at] = (byte)(crc >> 8);
            data[at + 1] = (byte)crc;
        }

        public static int Crc(byte[] bytes, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return crc;
        }

        private static byte[] Reply(byte command, byte status, params byte[] data)
        {
            return Frame(new byte[] { command, status, (byte)data.Length }.Concat(data).ToArray());
        }

        private static byte[] Frame(params byte[] body)
        {
            byte[] frame = new byte[body.Length + 3];
            frame[0] = (byte)(frame.Length - 1);
            body.CopyTo(frame, 1);
            int crc = Crc(frame, frame.Length - 2);
            frame[^2] = (byte)(crc >> 8);
            frame[^1] = (byte)crc;
            return frame;
        }
    }
}
