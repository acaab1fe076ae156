using System;
using System.Collections.Generic;
using CardReader.CardContent;
using CardReader.Communication;
using CardReader.Extenstions;

namespace CardReader.Base
{
    /// <summary>
    /// Layout of the Mifare Classic manufacturer block (block 0), read with key A to build the
    /// extended UID. It has no definition file; its only value is the whole block.
    /// </summary>
    public class CardMemoryMifareClassic_ManufactarerBlock : CardMemoryBaseMifare_Classic
    {
        protected const string ManufacturerValueName = "ManufacturerBlock";

        /// <summary>
        /// Bytes of block 0 that go into the extended UID: the UID with its check byte and SAK for
        /// a 4-byte UID.
        /// </summary>
        protected const int UIDBytes = 6;

        public CardMemoryMifareClassic_ManufactarerBlock()
            : base(null, null, string.Empty)
        {
            ResetManufactar();
        }

        /// <summary>
        /// Key A that block 0 is read with next.
        /// </summary>
        public void SetManufacterSector(byte[] keyA)
        {
            Mifare_ClassicSectorBlocks block = _CardBlocks[0];
            block.ReadKey = keyA;
            block.ReadKeyArt = 0;
            block.WriteKey = keyA;
            block.WriteKeyArt = 0;
        }

        /// <summary>
        /// Forgets data and key of the last card.
        /// </summary>
        public void ResetManufactar()
        {
            _EntireData = new byte[16];
            _EntireDataReaded = new byte[16];
            _CardBlocks = new Dictionary<int, Mifare_ClassicSectorBlocks>();
            _CardBlocks.Add(0, new Mifare_ClassicSectorBlocks { BlockNumber = 0, StartPositionInData = 0, ReadMode = true });
            ContainingElements = new Dictionary<int, Dictionary<string, CardMemoryValueBase>>();
            ContainingElements.Add(0, new Dictionary<string, CardMemoryValueBase>());
            ContainingElements[0].Add(ManufacturerValueName, new CardMemoryValueBase
            {
                ValueName = ManufacturerValueName,
                StartPosition = 0,
                ValueLength = 16,
                StartPositionInData = 0,
                Type = CardMemoryBase.ValueTypes.HexString
            });
            ResetWritingValues();
        }

        /// <summary>
        /// Extended UID: "04" and the card type in two hex digits (Mifare 1K "0401", 4K "0402"),
        /// then the first six bytes of block 0 in hex once the block has been read. Other card
        /// types have none and give "".
        /// </summary>
        public string GetUID(CardTypes cardType)
        {
            string prefix;
            switch (cardType)
            {
                case CardTypes.Mifare1K:
                case CardTypes.Mifare4K:
                    prefix = "04" + ((int)cardType).ToString("X2");
                    break;
                default:
                    return string.Empty;
            }
            bool read = false;
            for (int i = 0; i < UIDBytes; i++)
            {
                read |= _EntireData[i] != 0;
            }
            if (!read)
            {
                return prefix;
            }
            byte[] uid = new byte[UIDBytes];
            Array.Copy(_EntireData, 0, uid, 0, UIDBytes);
            return prefix + uid.ByteArray_To_HexString_X2();
        }

        public override void SetValue(string name, string Value)
        {
            SetValue(GetValueIndex(name), name, Value);
        }
    }
}
