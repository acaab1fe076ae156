// Stand-in for a Mifare Classic 1K card in an ACS ACR122 reader: the card's memory and the reader
// commands (pseudo-APDUs with class FF) that pcscd passes on to it through vsmartcard-vpcd.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VirtualMifareCard
{
    /// <summary>
    /// 64 blocks of 16 bytes in 16 sectors; block 3 of each sector is its trailer (key A, access
    /// bits, key B). A block is read or written only after its sector was authenticated with the key
    /// the trailer holds. The memory is kept in a text file, one block a line as hex after the
    /// comment lines (#), and every write goes back to it.
    /// </summary>
    public class MifareCard
    {
        /// <summary>
        /// ATR of a Mifare Classic 1K card in a PC/SC reader (PC/SC part 3: card name 00 01).
        /// </summary>
        public static readonly byte[] Atr =
        {
            0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A
        };

        private static readonly byte[] Ok = { 0x90, 0x00 };
        private static readonly byte[] Failed = { 0x63, 0x00 };

        private readonly byte[][] Blocks = new byte[64][];
        private readonly string File;
        private readonly string[] Comments;
        private readonly Dictionary<byte, byte[]> LoadedKeys = new Dictionary<byte, byte[]>();
        private int AuthenticatedSector = -1;

        /// <summary>
        /// PICC operating parameter of the reader (ACR122 default: every card type polled).
        /// </summary>
        private byte PiccParameter = 0xFF;

        public MifareCard(string file)
        {
            File = file;
            string[] all = System.IO.File.ReadAllLines(file);
            Comments = all.Where(l => l.StartsWith("#")).ToArray();
            string[] lines = all.Where(l => !l.StartsWith("#")).Select(l => l.Replace(" ", "").Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length != Blocks.Length)
            {
                throw new InvalidDataException(file + ": " + Blocks.Length + " blocks expected, " + lines.Length + " found");
            }
            for (int i = 0; i < Blocks.Length; i++)
            {
                Blocks[i] = Convert.FromHexString(lines[i]);
                if (Blocks[i].Length != 16)
                {
                    throw new InvalidDataException(file + ": block " + i + " is not 16 bytes");
                }
            }
        }

        /// <summary>
        /// The UID is the first four bytes of the manufacturer block.
        /// </summary>
        public byte[] Uid
        {
            get { return Blocks[0].Take(4).ToArray(); }
        }

        /// <summary>
        /// Power on, off or reset, and taking the card away: the authentication is lost.
        /// </summary>
        public void Reset()
        {
            AuthenticatedSector = -1;
        }

        public byte[] Process(byte[] apdu)
        {
            if (apdu.Length < 5 || apdu[0] != 0xFF)
            {
                return new byte[] { 0x6E, 0x00 };
            }
            switch (apdu[1])
            {
                case 0xCA:
                    return Uid.Concat(Ok).ToArray();
                case 0x00:
                    // PICC operating parameter: FF 00 50 00 00 reads it, FF 00 51 <p> 00 sets it;
                    // both answer 90 <parameter>
                    if (apdu[2] == 0x51)
                    {
                        PiccParameter = apdu[3];
                    }
                    else if (apdu[2] != 0x50)
                    {
                        return Failed;
                    }
                    return new byte[] { 0x90, PiccParameter };
                case 0x82:
                    // load key: FF 82 00 <slot> 06 <key>
                    if (apdu.Length != 11)
                    {
                        return Failed;
                    }
                    LoadedKeys[apdu[3]] = apdu.Skip(5).ToArray();
                    return Ok;
                case 0x86:
                    // authenticate: FF 86 00 00 05 01 00 <block> <60 key A | 61 key B> <slot>
                    return Authenticate(apdu);
                case 0xB0:
                    // read: FF B0 00 <block> <length>
                    if (!MayAccess(apdu[3]))
                    {
                        return Failed;
                    }
                    byte[] data = (byte[])Blocks[apdu[3]].Clone();
                    if (apdu[3] % 4 == 3)
                    {
                        // key A of a trailer never reads back
                        Array.Clear(data, 0, 6);
                    }
                    int length = apdu[4] == 0 || apdu[4] > 16 ? 16 : apdu[4];
                    return data.Take(length).Concat(Ok).ToArray();
                case 0xD6:
                    // write: FF D6 00 <block> 10 <16 bytes>; block 0 holds the UID and stays
                    if (apdu.Length != 21 || apdu[4] != 0x10 || apdu[3] == 0 || !MayAccess(apdu[3]))
                    {
                        return Failed;
                    }
                    Blocks[apdu[3]] = apdu.Skip(5).ToArray();
                    Save();
                    return Ok;
            }
            return Failed;
        }

        private byte[] Authenticate(byte[] apdu)
        {
            AuthenticatedSector = -1;
            byte[] key;
            if (apdu.Length != 10 || apdu[7] >= Blocks.Length || !LoadedKeys.TryGetValue(apdu[9], out key))
            {
                return Failed;
            }
            byte[] trailer = Blocks[apdu[7] / 4 * 4 + 3];
            byte[] cardKey;
            switch (apdu[8])
            {
                case 0x60:
                    cardKey = trailer.Take(6).ToArray();
                    break;
                case 0x61:
                    cardKey = trailer.Skip(10).ToArray();
                    break;
                default:
                    return Failed;
            }
            if (!cardKey.SequenceEqual(key))
            {
                return Failed;
            }
            AuthenticatedSector = apdu[7] / 4;
            return Ok;
        }

        private bool MayAccess(byte block)
        {
            return block < Blocks.Length && block / 4 == AuthenticatedSector;
        }

        private void Save()
        {
            System.IO.File.WriteAllLines(File, Comments.Concat(Blocks.Select(b => Convert.ToHexString(b))));
        }
    }
}
