// Stand-in for the card in the field of the SM4200/SM4500 reader: a Legic card (data segments
// with a stamp each) or a Mifare Classic 1K card (16 sectors of 4 blocks, keys and access bits in
// each sector trailer). A card that is not blank is formatted with a layout definition of
// 003_CardReader (the plain definition files): Legic segments with their stamp, length and default
// bytes and the reader-made crc16 checksums; Mifare blocks with their default bytes and the
// layout's trailers. --field and --block then set raw bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SerialCardReader
{
    internal class Segment
    {
        public byte[] Stamp;
        public byte[] Data;
    }

    internal class Field
    {
        public string Name;
        public int Block;
        public int Position;
        public string Type;
        public string Group;
    }

    internal class Card
    {
        public static readonly byte[] TransportTrailer = Convert.FromHexString("FFFFFFFFFFFFFF078069FFFFFFFFFFFF");

        public bool Legic;
        public byte[] Uid;
        public List<Segment> Segments = new List<Segment>();
        public byte[][] Blocks;

        public static Card Create(Options options)
        {
            Card card = new Card { Legic = options.Legic };
            card.Uid = options.Uid ?? Convert.FromHexString(options.Legic ? "0A0B0C0D" : "01020304");
            string layout = Path.Combine(options.Definitions, options.Layout ?? (options.Legic ? "legiccommoncash" : "mifareopenpayment"));
            Dictionary<string, (int segment, Field field)> fields = new Dictionary<string, (int, Field)>();
            if (card.Legic)
            {
                if (!options.Blank)
                {
                    foreach ((byte[] stamp, byte[] data, List<Field> segmentFields) in ReadLegicDefinition(layout))
                    {
                        card.Segments.Add(new Segment { Stamp = stamp, Data = data });
                        foreach (Field field in segmentFields)
                        {
                            fields[field.Name] = (card.Segments.Count - 1, field);
                        }
                    }
                }
            }
            else
            {
                card.Blocks = new byte[64][];
                for (int i = 0; i < 64; i++)
                {
                    card.Blocks[i] = i % 4 == 3 ? (byte[])TransportTrailer.Clone() : new byte[16];
                }
                card.SetUid(card.Uid);
                if (!options.Blank)
                {
                    FormatMifare(card, layout, options, fields);
                }
            }
            foreach (string set in options.Fields)
            {
                string[] parts = set.Split('=', 2);
                (int segment, Field field) = fields[parts[0]];
                byte[] bytes = Program.Hex(parts[1]);
                byte[] target = card.Legic ? card.Segments[segment].Data : card.Blocks[field.Block];
                Array.Copy(bytes, 0, target, field.Position, bytes.Length);
            }
            if (card.Legic && !options.Blank)
            {
                // the checksums come out right unless a --field sets one itself
                List<string> set = options.Fields.Select(f => f.Split('=')[0]).ToList();
                foreach ((byte[] stamp, byte[] data, List<Field> segmentFields) in ReadLegicDefinition(layout))
                {
                    CreateCrcs(card.Segments.First(s => s.Stamp.SequenceEqual(stamp)).Data, segmentFields, set);
                }
            }
            foreach (string set in options.Blocks)
            {
                string[] parts = set.Split('=', 2);
                card.Blocks[int.Parse(parts[0])] = Program.Hex(parts[1]);
            }
            return card;
        }

        /// <summary>
        /// Gives the card its UID; a Mifare card also gets its manufacturer block: the UID, its XOR
        /// check byte, SAK 08 and ATQA 0004.
        /// </summary>
        public void SetUid(byte[] uid)
        {
            Uid = uid;
            if (!Legic)
            {
                Blocks[0] = new byte[16];
                Array.Copy(uid, Blocks[0], Math.Min(uid.Length, 10));
                Blocks[0][4] = (byte)uid.Take(4).Aggregate(0, (x, b) => x ^ b);
                Blocks[0][5] = 0x08;
                Blocks[0][6] = 0x04;
            }
        }

        /// <summary>
        /// The stamps that the reader's identification blocks name: those of every Legic definition
        /// in the definitions folder, less the ones left out.
        /// </summary>
        public static List<byte[]> SamStamps(Options options)
        {
            List<byte[]> stamps = new List<byte[]>();
            foreach (string file in Directory.GetFiles(options.Definitions).Where(f => Path.GetExtension(f) == "").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!File.ReadAllText(file, Encoding.Latin1).Contains("[S_INFO"))
                {
                    continue;
                }
                foreach ((byte[] stamp, byte[] data, List<Field> fields) in ReadLegicDefinition(file))
                {
                    string hex = ToHex(stamp).Replace(" ", "");
                    if (!options.WithoutStamps.Contains(hex) && !stamps.Any(s => s.SequenceEqual(stamp)))
                    {
                        stamps.Add(stamp);
                    }
                }
            }
            return stamps;
        }

        /// <summary>
        /// Segments of a Legic definition: the stamp bytes of [S_INFOn], S_DATA_LEN bytes holding
        /// the default byte of each [S_DATAn] line, and the named fields.
        /// </summary>
        private static List<(byte[] stamp, byte[] data, List<Field> fields)> ReadLegicDefinition(string file)
        {
            SortedDictionary<int, (List<byte> stamp, byte[] data, List<Field> fields)> segments = new SortedDictionary<int, (List<byte>, byte[], List<Field>)>();
            string section = string.Empty;
            int number = 0;
            foreach (string raw in File.ReadAllLines(file, Encoding.Latin1))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                    string digits = new string(section.Where(char.IsDigit).ToArray());
                    number = digits.Length > 0 ? int.Parse(digits) : 0;
                    if (number > 0 && !segments.ContainsKey(number))
                    {
                        segments[number] = (new List<byte>(), null, new List<Field>());
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                if (line.StartsWith(":") || equals < 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals);
                string[] columns = line.Substring(equals + 1).Split('|');
                if (section.StartsWith("S_INFO"))
                {
                    if (key == "S_DATA_LEN")
                    {
                        segments[number] = (segments[number].stamp, new byte[int.Parse(columns[0])], segments[number].fields);
                    }
                    else if (key.StartsWith("ST") && columns.Length > 8)
                    {
                        segments[number].stamp.Add(ByteValue(columns[8]));
                    }
                }
                else if (section.StartsWith("S_DATA") && columns.Length > 8)
                {
                    int position = int.Parse(columns[0]);
                    segments[number].data[position] = ByteValue(columns[8]);
                    if (columns[1] != string.Empty)
                    {
                        segments[number].fields.Add(new Field { Name = columns[1], Position = position, Type = columns[3], Group = columns[4] });
                    }
                }
            }
            return segments.Values.Where(s => s.data != null).Select(s => (s.stamp.ToArray(), s.data, s.fields)).ToList();
        }

        private static byte ByteValue(string text)
        {
            text = text.Trim().TrimEnd('h', 'H');
            return text == string.Empty ? (byte)0 : Convert.ToByte(text, 16);
        }

        /// <summary>
        /// Creates each crc16 checksum of a new segment the way the reader creates it on request:
        /// over the bytes from the start of its CRC group up to the checksum.
        /// </summary>
        private static void CreateCrcs(byte[] data, List<Field> fields, List<string> skip)
        {
            string group = null;
            int start = 0;
            foreach (Field field in fields)
            {
                if (field.Group != group)
                {
                    group = field.Group;
                    start = field.Position;
                }
                if (field.Type == "crc16" && !skip.Contains(field.Name))
                {
                    Reader.PutCrc(data, field.Position, start, field.Position - start);
                }
            }
        }

        /// <summary>
        /// Writes the default bytes of a Mifare definition's [VALUES] and gives each sector it uses
        /// the trailer key A, access bits (AC) and key B (PROD_KEYA/PROD_KEYB unless given).
        /// </summary>
        private static void FormatMifare(Card card, string file, Options options, Dictionary<string, (int, Field)> fields)
        {
            string section = string.Empty;
            byte[] access = null;
            byte[] keyA = options.KeyA;
            byte[] keyB = options.KeyB;
            HashSet<int> sectors = new HashSet<int>();
            foreach (string raw in File.ReadAllLines(file, Encoding.Latin1))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                    continue;
                }
                if (section == "ACCESS")
                {
                    string[] pair = line.Split('=', 2);
                    if (pair[0] == "AC") access = Program.Hex(pair[1]);
                    if (pair[0] == "PROD_KEYA" && keyA == null) keyA = Program.Hex(pair[1]);
                    if (pair[0] == "PROD_KEYB" && keyB == null) keyB = Program.Hex(pair[1]);
                }
                else if (section == "VALUES" && line.StartsWith("0x"))
                {
                    string[] columns = line.Split('|').Select(c => c.Trim()).ToArray();
                    Field field = new Field { Block = Convert.ToInt32(columns[0], 16), Position = int.Parse(columns[1]), Name = columns[3], Type = columns[5] };
                    fields[field.Name] = (0, field);
                    sectors.Add(field.Block / 4);
                    byte[] defaults = columns.Length > 6 && columns[6] != string.Empty ? Program.Hex(columns[6]) : new byte[0];
                    Array.Copy(defaults, 0, card.Blocks[field.Block], field.Position, defaults.Length);
                }
            }
            foreach (int sector in sectors)
            {
                byte[] trailer = card.Blocks[sector * 4 + 3];
                Array.Copy(keyA, 0, trailer, 0, 6);
                Array.Copy(access, 0, trailer, 6, 4);
                Array.Copy(keyB, 0, trailer, 10, 6);
            }
        }

        public string Dump()
        {
            StringBuilder text = new StringBuilder("UID " + ToHex(Uid) + Environment.NewLine);
            if (Legic)
            {
                foreach (Segment segment in Segments)
                {
                    text.AppendLine("segment " + ToHex(segment.Stamp) + ": " + ToHex(segment.Data));
                }
            }
            else
            {
                for (int i = 0; i < Blocks.Length; i++)
                {
                    text.AppendLine($"block {i,2}: " + ToHex(Blocks[i]));
                }
            }
            return text.ToString();
        }

        public static string ToHex(byte[] bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }
    }
}
