using System;
using System.Collections.Generic;
using System.IO;
using CardReader.CardContent;
using CardReader.COMInterop;
using CardReader.Device;
using CardReader.Interfaces.Net;
using CardReader.Interfaces.Net.Communication_Classes;
using CardReader.Interfaces.Wrapper;
using CardReader.Reader;
using CardReader.Reader.Legic;
using Xunit;
using static CardReader.Tests.Steps;

namespace CardReader.Tests
{
    /// <summary>
    /// Coding new cards on the serial reader stand-in. Without a licence file the reader stays in
    /// its error state, so the tests take the steps the gated public methods take.
    /// </summary>
    public class CardCodingTests
    {
        private static CardReaderBase ReaderOf(ElroRo_Net facade)
        {
            return (CardReaderBase)Field(facade, "_cardReader");
        }

        /// <summary>
        /// The steps of the gated GetCardID for the card in the field: search and select, then
        /// identify it from the reader's memory layout.
        /// </summary>
        private static CardReaderCardInformation ReadCard(CardReaderBase reader)
        {
            Step(reader, "SearchandSelectCard");
            reader._CristrCardReaderInformation.ResetCardValues();
            reader._CristrCardReaderInformation.UID = (string)Field(reader, "_CollisionUID");
            reader._CristrCardReaderInformation.CardId = (string)Step(reader, "IdentifyCard");
            return reader._CristrCardReaderInformation;
        }

        [Fact]
        public void CodingComClassCodesABlankMifareCardWithTheValuesGiven()
        {
            string dir = WorkDir.Enter("mifareopenpayment", "secure/application.ini");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--blank", "--uid", "0A1B2C3D");
            // the COM class names the serial port as "COM" and its number
            File.CreateSymbolicLink(Path.Combine(dir, "COM7"), standIn.Port);
            DravotorCodingReader coder = new DravotorCodingReader();

            // no licence file: the reader is in its error state and InitReader skipped the device
            Assert.Equal((int)DeviceStatus.ERROR, coder.InitReader(0, 7));
            DravotorCardCreator_Net creator = (DravotorCardCreator_Net)Field(coder, "_reader");
            CardReaderBase reader = ReaderOf(creator);
            try
            {
                reader.InitializeDevice();
                // the card to code is searched first: a blank card has only its UID
                string found = null;
                creator.SearchCardIDFromCardToWrite(id => found = id);
                Assert.Null(found);
                Step(creator, "CardToReadFound", ReadCard(reader));
                Assert.Equal("0A1B2C3D", found);
                Assert.Equal(DravotorCardCreator_Net.CardIDStatus.OnlyUID, creator.FoundCardIDStatus);

                Assert.Equal(0, coder.SetCardType(0, true));
                Assert.IsType<OpenPayment_MifareClassic>(creator.GetCardDefinition());
                CardReader.COMInterop.CardDataFieldInfo info = new CardReader.COMInterop.CardDataFieldInfo();
                List<string> names = new List<string>();
                for (int i = 0; coder.GetCardDataFieldInfo(i, ref info) == 0; i++)
                {
                    Assert.Equal(i, info.nID);
                    names.Add(info.szName + "/" + info.nLength);
                }
                Assert.Equal(new[] { "KeyCard_0/4", "Group_0/2", "SubGroup_0/2", "ValidFrom_0/4", "ValidThrough_0/4" }, names);
                Assert.True(coder.SetFieldData(0, "4711"));
                Assert.True(coder.SetFieldData(1, "12"));
                Assert.True(coder.SetFieldData(4, "20341231"));
                Assert.False(coder.SetFieldData(5, "1"));
                string value = null;
                Assert.Equal(0, coder.GetCardDataFieldData(0, ref value));
                Assert.Equal("4711", value);

                Assert.Equal(0, coder.WriteCommit());
                // the write that follows the sectors is gated; its step writes the checksums
                Assert.Equal(CardReaderWriteErrorCodes.NONE, Step(reader, "WriteDataToCard", CardReaderWriteAction.WriteAction));
                Assert.Equal(3, creator.GetSegmentCount());
                Assert.False(creator.IsCreateAble());

                creator.Set_MemoryType(0);
                CardReaderCardInformation card = ReadCard(reader);
                Assert.Equal("4711", card.CardId);
                Assert.Equal(12, card.MainGroup);
                Assert.Equal(new DateTime(2034, 12, 31), card.ValidTo);
                Assert.Equal(CardStatus.VALIDCARD, card.CardStatus);
                Step(creator, "CardToReadFound", card);
                Assert.Equal("4711", found);
                Assert.Equal(DravotorCardCreator_Net.CardIDStatus.CardIDReadableBoforeAdd, creator.FoundCardIDStatus);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Theory]
        [InlineData("4711")]
        [InlineData("GID:1234")]
        public void InitCardCodesTheCardIdOrTheGid(string cardId)
        {
            bool gid = cardId.StartsWith("GID:");
            WorkDir.Enter(gid ? "openpaymentGID" : "mifareopenpayment", "secure/application.ini");
            // a GID is written onto a card whose sector already has the layout's keys
            using SerialCardStandIn standIn = gid
                ? SerialCardStandIn.Start("--type", "mifare", "--layout", "openpaymentGID", "--keya", "000000000000", "--keyb", "000000000000")
                : SerialCardStandIn.Start("--type", "mifare", "--blank");
            DravotorReader com = new DravotorReader();
            com.InitReader("LegicSM4200", standIn.Port, false);
            DravotorCardCreator_Net creator = (DravotorCardCreator_Net)Field(com, "_cardReader");
            CardReaderBase reader = ReaderOf(creator);
            try
            {
                Assert.Equal(DeviceStatus.ERROR, creator.DeviceStatus);
                reader.InitializeDevice();
                // SetProject("ActiveDrv=n") takes this step once the reader is OK
                creator.Set_MemoryType(gid ? 1 : 0);
                ReadCard(reader);

                com.InitCard(cardId);
                // the gated WriteAction's step
                Assert.Equal(CardReaderWriteErrorCodes.NONE, Step(reader, "WriteDataToCard", CardReaderWriteAction.WriteAction));

                creator.Set_MemoryType(gid ? 1 : 0);
                CardReaderCardInformation card = ReadCard(reader);
                Assert.Equal(cardId, card.CardId);
                if (gid)
                {
                    Assert.Equal(DateTime.Today, card.ValidTo);
                }
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        /// <summary>
        /// GetCard's steps behind the gated read: the layout of the card type, the card read, and
        /// what GetCard hands back.
        /// </summary>
        private static ReaderCom GetCard(DravotorCardCodingSiemens coder, CardTypes type)
        {
            ReaderCom command = new ReaderCom { cType = type };
            Step(coder, "SetType", type);
            command.CardInfo = ReadCard(ReaderOf(coder));
            command.UID = command.CardInfo.UID;
            command.Coded = command.CardInfo.CardId != string.Empty;
            return command;
        }

        [Fact]
        public void SiemensCodingWritesReadsAndDeletesAPrepaidCard()
        {
            WorkDir.Enter("mifareopenpayment", "secure/application.ini");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--blank", "--uid", "11223344");
            DravotorCardCodingSiemens coder = new DravotorCardCodingSiemens();
            coder.InitReader("LegicSM4200", standIn.Port, false);
            CardReaderBase reader = ReaderOf(coder);
            try
            {
                // the project lock: without the open-payment key file the reader is not available
                Assert.Equal(DeviceStatus.NOTAVAILABLE, coder.DeviceStatus);
                reader.InitializeDevice();
                ReaderCom command = new ReaderCom { cType = CardTypes.PP };
                coder.GetCard(ref command);
                Assert.False(command.Coded);
                command = GetCard(coder, CardTypes.PP);
                Assert.False(command.Coded);
                Assert.Equal("11223344", command.UID);

                command.PPCard = new PP_CardSiemens { KeyCard = "4711", Group = "12", ValidThrough = "20341231" };
                // the write at its end is gated; its step follows
                Assert.False(coder.WriteCard(command));
                Assert.Equal(CardReaderWriteErrorCodes.NONE, Step(reader, "WriteDataToCard", CardReaderWriteAction.WriteAction));

                command = GetCard(coder, CardTypes.PP);
                Assert.True(command.Coded);
                // a CC request carries no PP part: nothing of it fits the prepaid layout
                Assert.False(coder.WriteCard(new ReaderCom { cType = CardTypes.CC, Coded = true, CCCard = new CC_CardSiemens { GID = "C0FFEE42" } }));
                PP_CardSiemens card = null;
                CardReaderToWebBrowser.GetCard(command.CardInfo.MemoryValueString, ref card);
                Assert.Equal("4711", card.KeyCard);
                Assert.Equal("12", card.Group);
                Assert.Equal("12.2034", card.ValidThrough);

                Assert.True(coder.DeleteCard(command));
                Assert.Contains("block  7: FF FF FF FF FF FF FF 07 80 69 FF FF FF FF FF FF", standIn.Dump());
                Assert.False(GetCard(coder, CardTypes.PP).Coded);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void SiemensCodingWritesReadsAndDeletesTheGidOfACustomerCard()
        {
            WorkDir.Enter("openpaymentGID", "secure/application.ini");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--layout", "openpaymentGID", "--keya", "000000000000", "--keyb", "000000000000");
            DravotorCardCodingSiemens coder = new DravotorCardCodingSiemens();
            coder.InitReader("LegicSM4200", standIn.Port, false);
            CardReaderBase reader = ReaderOf(coder);
            try
            {
                reader.InitializeDevice();
                ReaderCom command = GetCard(coder, CardTypes.CC);
                command.CCCard = new CC_CardSiemens { GID = "C0FFEE42", Codierdatum = "20261213" };
                Assert.False(coder.WriteCard(command));
                Assert.Equal(CardReaderWriteErrorCodes.NONE, Step(reader, "WriteDataToCard", CardReaderWriteAction.WriteAction));

                command = GetCard(coder, CardTypes.CC);
                Assert.True(command.Coded);
                CC_CardSiemens card = null;
                CardReaderToWebBrowser.GetCCCard(command.CardInfo, ref card);
                Assert.Equal("C0FFEE42", card.GID);
                Assert.Equal("12.2026", card.Codierdatum);
                Assert.Equal("0", card.reserved);

                Assert.True(coder.DeleteCard(command));
                Assert.Contains("block  7: FF FF FF FF FF FF FF 07 80 69 FF FF FF FF FF FF", standIn.Dump());
                Assert.False(GetCard(coder, CardTypes.CC).Coded);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void Sm4500TakesTheMasterTokensAndCodesTheLegicSegments()
        {
            WorkDir.Enter("legiccommoncash", "secure/application.ini");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "legic", "--blank", "--xam", "112233", "--xam", "112244");
            byte[] userStamp = { 0x11, 0x22, 0x33 };
            byte[] cashStamp = { 0x11, 0x22, 0x44 };
            DravotorCardCreator_Net creator = new DravotorCardCreator_Net();
            creator.InitReader("LegicSM4500", standIn.Port, false);
            SM4500_SerialPort reader = (SM4500_SerialPort)ReaderOf(creator);
            try
            {
                reader.InitializeDevice();
                LegicStdCommonAndCash layout = new LegicStdCommonAndCash(new List<byte[]> { userStamp, cashStamp });
                layout.SetDefaultValuesToWrite();
                creator.SetCardReaderMemory(layout);

                Assert.False(creator.KeyExists(userStamp));
                // AddKey and SearchKeyCard take these steps for a Legic key file
                Assert.False(reader.Search_XAM(new byte[] { 0x11, 0x22, 0x55 }));
                Assert.True(reader.Search_XAM(userStamp));
                Assert.True(reader.Add_XAM_ToReader(userStamp));
                Assert.True(creator.KeyExists(userStamp));
                Assert.True(creator.KeyExists(cashStamp));
                Assert.False(creator.KeyExists(new byte[] { 0x11, 0x22, 0x55 }));

                // the card to code is read first: it has no segment yet
                Step(reader, "SearchandSelectCard");
                Assert.Equal(CardReaderLegicConnectionReturnCodes.SEGMENT_NOT_FOUND, Step(reader, "ReadLEgicData", layout));
                creator.SetInputetValues(new Dictionary<int, Dictionary<string, string>> { { 999, new Dictionary<string, string> { { "User_ID", "4711" }, { "Value", "1000" } } } });
                // the SM4500 adds one segment with its own frame and writes its values
                Assert.Equal(0, reader.AddMemoryIndexToCard(0));
                // the cash segment's value is still to be written
                Assert.NotEmpty(layout.WritingValues[1]);
                // AddActualCardMemoryToCard takes this step for a Legic key file: the first segment
                // exists already, the second is added with the master token's zone
                List<int> parts = new List<int>();
                Assert.True((bool)Step(reader, "AddSegmentToCard", layout, (DefinitionPartAdded)(code => { parts.Add(code); return true; })));
                Assert.Equal(new[] { 2, 1, 1 }, parts);

                Assert.Contains("segment 11 22 44: ", standIn.Dump());
                LegicStdCommonAndCash read = new LegicStdCommonAndCash(new List<byte[]> { userStamp, cashStamp });
                Step(reader, "SearchandSelectCard");
                Assert.Equal(CardReaderLegicConnectionReturnCodes.SUCCESS, Step(reader, "ReadLEgicData", read));
                Assert.Equal("4711", read.GetCardID());
                Assert.True(read.IsValidCard(), read.CRC_ErrorString);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }
    }
}
