using System.Collections.Generic;
using System.IO;
using System.Linq;
using CardReader.Action;
using CardReader.CardContent;
using CardReader.Communication;
using CardReader.Control;
using CardReader.Device;
using CardReader.Files;
using CardReader.Helper;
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

            // a negative balance is remembered (the card holds 0) until a balance is set again
            card.SetBalance(-500);
            Assert.Equal(-500m, card.GetBalance());
            card.SetBalance(700);
            Assert.Equal(700m, card.GetBalance());
        }

        [Fact]
        public void MifareDefinitionInputsTakeTheirDefaultSelectionsAndAHexFieldTakesHexText()
        {
            string dir = WorkDir.Enter("mifareopenpayment");
            string definition = Path.Combine(dir, "mifareopenpayment");
            File.WriteAllText(definition, File.ReadAllText(definition)
                .Replace("\nGroup_0\n", "\nGroup_0|1;2;3\n")
                .Replace("| KeyCard_0 | 0 | bin |", "| KeyCard_0 | 0 | inc-bin |"));
            OpenPayment_MifareClassic card = new OpenPayment_MifareClassic(TransportKey, TransportKey);

            Dictionary<string, CardMemoryValueBase> inputs = card.ValuesForInput[999];
            Assert.Equal(new[] { "KeyCard_0", "Group_0", "SubGroup_0", "ValidFrom_0", "ValidThrough_0" }, inputs.Keys);
            Assert.Equal(new[] { "1", "2", "3" }, inputs["Group_0"].DefaultValueSelection);

            card.SetValue("KeyCard_0", "A1B2C3");
            Assert.Equal("A1B2C3", card.GetValue("KeyCard_0", card.GetValueIndex("KeyCard_0")));
            Assert.Equal("A1B2C3", card.GetCardID());
        }

        [Fact]
        public void TheKeyFileGivesTheMifareLayoutItsRootKeys()
        {
            string dir = WorkDir.Enter("mifareopenpayment");
            // the key file keeps whole blocks of 8 characters of a line; the reader drops the spaces
            BinaryHelper.SetMode(2);
            StaticFun.PropertyDateiErzeugen(new[] { "Index=0", "KeyA=A0 A1 A2 A3 A4 A5", "KeyB=B0 B1 B2 B3 B4 B5", "ResetKeyA=FFFFFFFFFFFF", "ResetKeyB=FFFFFFFFFFFF", "AC=FF 07 80 69" }.Select(l => l.PadRight(24)).ToArray());
            OpenPayment_MifareClassic card = new OpenPayment_MifareClassic(TransportKey, TransportKey);

            Mifare_ClassicSectorAccessBlocks root = Assert.Single(card.RootKeys);
            Assert.Equal(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xFF, 0x07, 0x80, 0x69, 0xB0, 0xB1, 0xB2, 0xB3, 0xB4, 0xB5 }, root.TrailerBlock_Settings_PCMC);

            // a record cut short fails the layout's set-up; the failure is logged
            BinaryHelper.SetMode(2);
            StaticFun.PropertyDateiErzeugen(new[] { "Index=0", "KeyA=A0 A1 A2 A3 A4 A5", "KeyB=B0 B1 B2 B3 B4 B5" }.Select(l => l.PadRight(24)).ToArray());
            new OpenPayment_MifareClassic(TransportKey, TransportKey);
            BinaryHelper.SetMode(0);
            string log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "log"), "*_error.csv", SearchOption.AllDirectories)));
            Assert.Contains("BinaryPCCKeys.SetKeys", log);
        }

        [Fact]
        public void CyretixBookingAndGroupActionsKeepTheWritesOfTheCycleBeforeThem()
        {
            WorkDir.Enter("cyretix_prime");
            LegicCYRETIX_Prime card = (LegicCYRETIX_Prime)new LayoutChipControl().SetMemory(CardReaderAvailableMemorys.LegigPrime_CYRETIX);
            bool first = true;
            LegiCardSegment segment;
            while ((segment = card.ReadingSegments(first)) != null)
            {
                first = false;
                card.FillActualReadingData(new byte[segment.Info.DataLength]);
            }

            card.CardTransliterate(new CardAction { ActionType = 1, HGrp = 12, UGrp = 3 });
            card.SetBalance(1234);
            card.CardTransliterate(new CardAction { ActionType = 1, PriceList = 5 });

            List<string> toWrite = new List<string>();
            while (card.GetWritingSegment() != null)
            {
                CardMemoryValueBase value;
                while ((value = card.getActualWritingValue()) != null)
                {
                    toWrite.Add(value.ValueName);
                }
            }
            Assert.Equal(1, card.GetProgressCounter());
            Assert.Superset(new HashSet<string> { "MainGroup", "SubGroup", "Price_List", "CRC_Hg_UG_PL_KS", "ProgressCounter", "CRC_Progress", "Sal", "CRC_Sal" }, new HashSet<string>(toWrite));
        }

        [Fact]
        public void AShortAtrNamesNoCardType()
        {
            Assert.Equal(CardTypes.Mifare1K, ISO14443_ATR.GetCardType(new byte[] { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A }));
            Assert.Equal(CardTypes.NoCard, ISO14443_ATR.GetCardType(new byte[] { 0x3B, 0x80, 0x80, 0x01, 0x01 }));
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
            segmentData[0][0] = 1; // the common segment's Segm.-Version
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

            // both segments hold a Segm.-Version; the cash segment's changes from 0 to the common one's 1
            card.ResetWritingValues();
            card.SetValue(1, 1, "Segm.-Version", true);
            Assert.Equal(new byte[] { 1 }, card.GetMemoryValueArray("Segm.-Version", 1));
            Assert.Same(cash, card.GetWritingSegment());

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
                // a shorter GID is padded with zero bytes on the card, not in the ID
                coded.SetGID("4711");
                Assert.Equal("4711", coded.GetGID());
                coded.SetValue("reserved", "4660");
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x12, 0x34 }, coded.GetMemoryValueArray("reserved"));
                Assert.Equal("4711", coded.GetGID());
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
