using System.Collections.Generic;
using System.Linq;
using CardReader.CardContent;
using CardReader.Control;
using CardReader.Device;
using CardReader.Reader;
using CardReader.Reader.Legic;
using Xunit;

namespace CardReader.Tests
{
    public class LayoutTests
    {
        private static readonly byte[] TransportKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        [Fact]
        public void MifareOpenPaymentDefinitionLoadsKeepsValuesAndComputesCrcs()
        {
            WorkDir.Enter("mifareopenpayment");
            OpenPayment_MifareClassic card = new OpenPayment_MifareClassic(TransportKey, TransportKey);

            Assert.Equal(new int[] { 4, 5, 6, 8, 9, 10, 12 }, card._CardBlocks.Keys.OrderBy(k => k));
            Assert.Equal(new int[] { 1, 2, 3 }, card._accessBlocks.Keys.OrderBy(k => k));
            Assert.Equal(1, card._CardBlocks[9].ReadKeyArt);

            card.SetDefaultValuesToWrite();
            card.RepairCRCs();
            card.ForceCRCS();
            Assert.True(card.CheckCrcs(), card.CRC_ErrorString);
            while (card.GetBlockToWrite() != null) { }

            card.SetValue("Group_0", "12");
            card.SetBalance(1234);

            Assert.Equal(12, card.GetMainGroup());
            Assert.Equal(1234m, card.GetBalance());
            Assert.Equal(1, card.GetProgressCounter());
            List<int> blocks = new List<int>();
            Mifare_ClassicSectorBlocks block;
            while ((block = card.GetBlockToWrite()) != null)
            {
                blocks.Add(block.BlockNumber);
            }
            Assert.Equal(new int[] { 4, 6, 9 }, blocks.OrderBy(b => b));
            card.ForceCRCS();
            Assert.True(card.CheckCrcs(), card.CRC_ErrorString);

            // a balance changed behind the checksum's back is caught
            card.SetValue(99, "Credit_2", false);
            card.ForceCRCS();
            Assert.False(card.CheckCrcs());
            Assert.Contains("CHECKSUM_6_2", card.CRC_ErrorString);

            // a date with a zero byte inside (0x01343D00) reads back whole, so the card has
            // expired (its checksums are right); only an all-zero date is not set
            card.SetValue("ValidThrough_0", "20200704");
            card.RepairCRCs();
            card.ForceCRCS();
            Assert.Equal(new System.DateTime(2020, 7, 4), card.getValidTo());
            Assert.Equal("20200704", card.GetValue("ValidThrough_0", card.GetValueIndex("ValidThrough_0")));
            Assert.False(card.IsValidCard());
            Assert.Equal(string.Empty, card.CRC_ErrorString);
            card.SetValue(0, "ValidThrough_0", true);
            card.RepairCRCs();
            card.ForceCRCS();
            Assert.True(card.IsValidCard(), card.CRC_ErrorString);
        }

        [Fact]
        public void LegicCommonCashDefinitionLoadsReadsAndQueuesWrites()
        {
            WorkDir.Enter("legiccommoncash");
            byte[] userStamp = { 0x11, 0x22, 0x33 };
            byte[] cashStamp = { 0x11, 0x22, 0x44 };
            LegicStdCommonAndCash card = new LegicStdCommonAndCash(new List<byte[]> { userStamp, cashStamp });

            Assert.Equal(2, card._origCardSegments.Count);
            LegiCardSegment cash = card._origCardSegments[1];
            Assert.Equal(31, cash.SegmentEntire_Start);
            Assert.Equal(22, cash.Info.DataLength);
            Assert.Equal("112244", cash.Info.StampString);
            Assert.Same(cashStamp, cash.Stamps.Single());

            // read both segments the way the reader does; the reader reports one bad checksum
            byte[][] segmentData = { new byte[31], new byte[22] };
            segmentData[1][8] = 0x01;
            segmentData[1][9] = 0xF4;
            segmentData[1][19] = 7;
            List<string> checkedCrcs = new List<string>();
            bool first = true;
            int index = 0;
            while (card.ReadingSegments(first) != null)
            {
                first = false;
                card.FillActualReadingData(segmentData[index++]);
                CardMemoryCrcBase crc;
                while ((crc = card.GetActualLegicLocicCrc()) != null)
                {
                    checkedCrcs.Add(crc.ValueName);
                    crc.CRC_Ok = crc.ValueName != "CRC_Cash_3";
                    card.SetCrcs(crc);
                }
            }
            Assert.Equal(new[] { "CRC_Common_1", "CRC_Common_2", "CRC_Cash_1", "CRC_Cash_2", "CRC_Cash_3" }, checkedCrcs);
            Assert.Equal(500m, card.GetBalance());
            Assert.Equal(7, card.GetProgressCounter());
            Assert.False(card.IsValidCard());
            Assert.Contains("CRC_Cash_3", card.CRC_ErrorString);

            card.SetBalance(1000);

            Assert.Equal(1000m, card.GetBalance());
            Assert.Equal(1000m, card.GetShadowBalance());
            Assert.Equal(8, card.GetProgressCounter());
            Assert.Same(cash, card.GetWritingSegment());
            List<CardMemoryValueBase> toWrite = new List<CardMemoryValueBase>();
            CardMemoryValueBase value;
            while ((value = card.getActualWritingValue()) != null)
            {
                toWrite.Add(value);
            }
            Assert.Equal(new[] { "Value", "CRC_Cash_2", "Shadow", "S_TNI", "CRC_Cash_3" }, toWrite.Select(v => v.ValueName));
            Assert.Null(card.GetWritingSegment());
            Assert.True(card.IsWritingOK());

            // the reader creates the crc16 checksum over the range the definition gives it
            SM4200_AppduHelper helper = new SM4200_AppduHelper(new CardReaderInformation { CartType = CardReaderCardTypes.LegicAdvant });
            byte[] frame = helper.GetCommand(LegicCardCommands.CREATE_CRC, new object[] { cash, toWrite[1] });
            Assert.Equal(new byte[] { 9, 6, 1, 0, 12, 0, 7, 5 }, frame.Take(8));
        }

        /// <summary>
        /// Picks the layout class for a memory type the way the program does, without a key file.
        /// </summary>
        private class LayoutChipControl : ChipControll_Base
        {
            public LayoutChipControl() : base(null)
            {
            }

            protected override void FillControllValues()
            {
            }
        }

        [Theory]
        [InlineData("Torrelor", CardReaderAvailableMemorys.Torrelor, "123456789012345", false)]
        [InlineData("openpaymentGID", CardReaderAvailableMemorys.MifareClassicOpenPaymentGID, "01234567", true)]
        [InlineData("cyretix_prime", CardReaderAvailableMemorys.LegigPrime_CYRETIX, "48-12594-33343536", true)]
        [InlineData("kaba_user", CardReaderAvailableMemorys.KabaUser_256K, "30313233", false)]
        [InlineData("gantner", CardReaderAvailableMemorys.Gantner, "30313233", false)]
        [InlineData("interflex", CardReaderAvailableMemorys.Interflex, "30313233", false)]
        [InlineData("kaba_oenb", CardReaderAvailableMemorys.None, "3031323334", false)]
        public void ShippedDefinitionLoadsIntoItsLayoutReadsTheIdAndComputesCrcs(string definition, CardReaderAvailableMemorys type, string cardId, bool hasCrcs)
        {
            WorkDir.Enter(definition);
            CardMemoryBase card = type == CardReaderAvailableMemorys.None
                ? new Kaba_User_5Byte(new byte[] { 0x11, 0x22, 0x77 })
                : new LayoutChipControl().SetMemory(type);

            // every block or segment reads as the ASCII digits 0123456789012345...
            bool first = true;
            if (card is CardMemoryLegic legic)
            {
                LegiCardSegment segment;
                while ((segment = legic.ReadingSegments(first)) != null)
                {
                    first = false;
                    legic.FillActualReadingData(Enumerable.Range(0, segment.Info.DataLength).Select(i => (byte)('0' + i % 10)).ToArray());
                }
            }
            else
            {
                CardMemoryBaseMifare_Classic mifare = (CardMemoryBaseMifare_Classic)card;
                while (mifare.GetSetorToRead(first) != null)
                {
                    first = false;
                    mifare.FillActualReadedSector(Enumerable.Range(0, 16).Select(i => (byte)('0' + i % 10)).ToArray());
                }
            }
            Assert.False(first);

            string id = card is OpenPaymentGIDMifareClassic gid ? gid.GetGID()
                : card is Kaba_User_5Byte kaba ? kaba.GetCardID() : ((IUserSegment)card).GetCardID();
            Assert.Equal(cardId, id);

            // the digits fail the layout's checksums until they are computed
            card.ForceCRCS();
            Assert.Equal(hasCrcs, !card.CheckCrcs());
            if (card is OpenPaymentGIDMifareClassic coded)
            {
                coded.SetCodierDatum(new System.DateTime(2026, 12, 13));
                Assert.Equal(cardId, coded.GetGID());
                Assert.Equal(new System.DateTime(2026, 12, 13), coded.GetCodierDatum());
            }
            if (card is LegicCYRETIX_Prime cyretix)
            {
                cyretix.SetValue("DM_zusDate1", "2026-12-24");
                Assert.Equal(new System.DateTime(2026, 12, 24), cyretix.getSubvent1());
            }
            card.RepairCRCs();
            if (card is ICashSegment cash)
            {
                cash.SetBalance(1234);
                Assert.Equal(1234m, cash.GetBalance());
            }
            card.ForceCRCS();
            Assert.True(card.CheckCrcs(), card.CRC_ErrorString);
        }
    }
}
