// Stand-in for the SM4500 frames that code new Legic cards: the reader's master-token store (ROM
// slots 0x80 to 0x89: MasterData_Get 0x10, set timeout 0x0E, take the master tokens of the card in
// the field 0x0F), the master-token search on the card (SEARCH_SEGMENT with search type 0x04) and
// the creation of a data segment (0x15), which needs a stored master token whose stamp begins the
// segment's stamp, with that token's zone.
using System.Collections.Generic;
using System.Linq;

namespace SerialCardReader
{
    internal partial class Reader
    {
        private const byte RomStart = 0x80;
        private const byte RomLength = 10;
        private const byte MasterTokenAdvant = 0x02;

        /// <summary>
        /// Stamps of the master tokens (XAM) the card in the field carries.
        /// </summary>
        public List<byte[]> Xams = new List<byte[]>();

        /// <summary>
        /// Stored master tokens by ROM slot: their stamp; the zone of a token is its slot's
        /// number from 1 (two bytes, high first).
        /// </summary>
        private readonly SortedDictionary<byte, byte[]> _rom = new SortedDictionary<byte, byte[]>();
        private byte _timeout;

        /// <summary>
        /// Answers the coding frames; null for every other frame.
        /// </summary>
        private byte[] CodingCommand(byte command, byte[] p)
        {
            switch (command)
            {
                case 0x10:
                    return MasterData(p[0]);
                case 0x0E:
                    _timeout = p[0];
                    return Reply(command, OK);
                case 0x0F:
                    return TakeMasterTokens();
            }
            if (!_card.Legic || !(command == 0x15 || (command == 0x03 && p[1] == 0x04)))
            {
                return null;
            }
            if (!_selected || !Present)
            {
                return Reply(command, NoTransponder);
            }
            if (command == 0x03)
            {
                // [0][4][key length][key]: a master token on the card
                byte[] key = p.Skip(3).Take(p[2]).ToArray();
                return Reply(command, Xams.Any(x => x.SequenceEqual(key)) ? OK : GeneralError);
            }
            return AddSegment(p);
        }

        /// <summary>
        /// MasterData_Get: [type][zone (2)][slot][0 0 0][stamp length][stamp], type 0 for an empty
        /// slot.
        /// </summary>
        private byte[] MasterData(byte slot)
        {
            byte[] stamp;
            if (slot < RomStart || slot >= RomStart + RomLength || !_rom.TryGetValue(slot, out stamp))
            {
                return Frame(0x10, OK, 0x00);
            }
            byte[] zone = Zone(slot);
            return Frame(new byte[] { 0x10, OK, MasterTokenAdvant, zone[0], zone[1], slot, 0, 0, 0, (byte)stamp.Length }.Concat(stamp).ToArray());
        }

        private static byte[] Zone(byte slot)
        {
            int zone = slot - RomStart + 1;
            return new byte[] { (byte)(zone >> 8), (byte)zone };
        }

        /// <summary>
        /// Stores the master tokens of the card in the field in free ROM slots, once each; needs the
        /// timeout set first and a card with a master token.
        /// </summary>
        private byte[] TakeMasterTokens()
        {
            if (_timeout == 0 || !Present || Xams.Count == 0)
            {
                return Reply(0x0F, _timeout == 0 ? WrongParameter : NoTransponder);
            }
            foreach (byte[] xam in Xams.Where(x => !_rom.Values.Any(s => s.SequenceEqual(x))))
            {
                byte slot = Enumerable.Range(RomStart, RomLength).Select(s => (byte)s).FirstOrDefault(s => !_rom.ContainsKey(s));
                if (slot == 0)
                {
                    return Reply(0x0F, GeneralError);
                }
                _rom[slot] = xam;
            }
            return Reply(0x0F, OK);
        }

        /// <summary>
        /// ADD SEGMENT [size][pin][info length][zone (2)][type][AID][stamp length][stamp][crypt][0]
        /// [0][WRC][0][write protection][read protection][0][data length].
        /// </summary>
        private byte[] AddSegment(byte[] p)
        {
            int n = p[7];
            if (p.Length < 17 + n)
            {
                return Reply(0x15, WrongParameter);
            }
            byte[] stamp = p.Skip(8).Take(n).ToArray();
            bool tokenFits = _rom.Any(t => stamp.Take(t.Value.Length).SequenceEqual(t.Value) && Zone(t.Key).SequenceEqual(new[] { p[3], p[4] }));
            if (!tokenFits || _card.Segments.Any(s => s.Stamp.SequenceEqual(stamp)))
            {
                return Reply(0x15, GeneralError);
            }
            _card.Segments.Add(new Segment { Stamp = stamp, Data = new byte[p[16 + n]] });
            return Reply(0x15, OK);
        }
    }
}
