using System;
using System.Collections.Generic;
using System.IO;
using CardReader.Action;
using CardReader.CardContent;
using CardReader.Device;
using CardReader.Interfaces.Net;
using CardReader.Reader;
using CardReader.Reader.Legic;
using Xunit;
using static CardReader.Tests.Steps;

namespace CardReader.Tests
{
    /// <summary>
    /// The card jobs of an SM4200 reader on the serial reader stand-in. There is no licence file,
    /// so the reader stays in its error state and its gated public methods refuse; the jobs run the
    /// steps that those methods call, in their order. Without a licence file the reader's card type
    /// is Mifare Classic, so on a Legic card the steps are the Legic ones that ReadData and
    /// WriteData call for a Legic reader. The layouts are chosen with ChipControl.SetMemory as the
    /// .NET facades do, or built with their stamps.
    /// </summary>
    public class SerialCardJobsTests
    {
        private static readonly byte[] CommonStamp = { 0x11, 0x22, 0x33 };
        /// <summary>
        /// Shares its first two bytes with CommonStamp and differs in the third. CashSegment finds
        /// the segment by these bytes in hex, "11 22 44".
        /// </summary>
        private static readonly byte[] CashStamp = { 0x11, 0x22, 0x44 };

        /// <summary>
        /// The steps of GetCardID for a new card: search and select (with getUID), then IdentifyCard
        /// (ReadData and FillActualSegmentToCardStruct).
        /// </summary>
        private static CardReaderCardInformation ReadMifare(SM4200_SerielPort reader)
        {
            reader.CardMemoryClss = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.MifareClassicOpenPayment);
            // The card must be searched and selected before IdentifyCard reads it.
            Step(reader, "SearchandSelectCard");
            Step(reader, "IdentifyCard");
            return reader._CristrCardReaderInformation;
        }

        private static CardReaderCardInformation ReadLegic(SM4200_SerielPort reader, CardMemoryBase layout)
        {
            reader.CardMemoryClss = layout;
            Step(reader, "SearchandSelectCard");
            // Asserted, so a failed read stops the test before the card information is filled from
            // the layout.
            Assert.Equal(CardReaderLegicConnectionReturnCodes.SUCCESS, Step(reader, "ReadLEgicData", layout));
            reader.FillActualSegmentToCardStruct(layout);
            return reader._CristrCardReaderInformation;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnectAsksTheReaderStateAndFindsTheLayoutStampsWhileTheLicenceCheckHolds(bool stampKnown)
        {
            WorkDir.Enter("secure/application.ini", "cyretix_prime");
            using SerialCardStandIn standIn = stampKnown ? SerialCardStandIn.Start() : SerialCardStandIn.Start("--without-stamp", "112255");

            // The host facade goes through the licence check. Without a licence file it ends in
            // ERROR with no cards and loads no memory definition.
            ElroRo_Net host = new ElroRo_Net();
            host.InitReader("LegicSM4200", standIn.Port, false);
            Assert.Equal(DeviceStatus.ERROR, host.DeviceStatus);
            Assert.Equal(0, host.DeviceInformationCollection.AvailableCards);
            // no memory definition is loaded: the CYRETIX matrix is empty
            Assert.Equal(string.Empty, host.GetStructTextCustomerFormatet("CYRETIX"));
            // Disposed before the reader below opens the same port.
            host.Dispose();

            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                // The step InitReader takes once the licence check holds, called directly.
                reader.InitializeDevice();
                Assert.Equal(3, reader.AvailableCards);
                // KeyHandling's check of each layout stamp against the reader's identification blocks
                Assert.Equal(stampKnown, Step(reader, "SearchSAM", new byte[] { 0x11, 0x22, 0x55 }));

                // A gated method: without a licence it refuses, leaving the device NOTAVAILABLE
                // and accepting not started.
                reader.StartCardAccepting(null);
                Assert.Equal(DeviceStatus.NOTAVAILABLE, reader.DeviceInfo.DeviceStatus);
                Assert.False(reader.isStartCardAccepting);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void ConnectingOnAPortThatIsNotThereLeavesTheReaderInError()
        {
            WorkDir.Enter("secure/application.ini");
            // A unique path in the temp folder that is never created, so the port cannot open.
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = Path.Combine(Path.GetTempPath(), "cardreader-port-" + Guid.NewGuid().ToString("N")) });
            try
            {
                // InitReader's step once the licence check holds: the port does not open
                reader.InitializeDevice();
                Assert.Equal(DeviceStatus.ERROR, reader.DeviceInfo.DeviceStatus);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Theory]
        [InlineData("000000000000", "12345", 1000, CardReaderCardStatus.OK)]
        [InlineData("FFFFFFFFFFFF", "", 0, CardReaderCardStatus.CARDINVALID)]
        public void ReadingAMifareCardGivesItsIdBalanceAndStatusAndAWrongKeyFails(string keyB, string cardId, int balance, CardReaderCardStatus readerStatus)
        {
            WorkDir.Enter("mifareopenpayment");
            // without a licence file the layout's keys are empty, so the blocks are read with key B 00..00
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--uid", "A1B2C3D4", "--keyb", keyB, "--field", "KeyCard_0=00003039", "--field", "Credit_1=000003E8");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                CardReaderCardInformation card = ReadMifare(reader);

                Assert.Equal("A1B2C3D4", card.UID);
                Assert.Equal(cardId, card.CardId);
                Assert.Equal(balance, card.Balance);
                Assert.Equal(readerStatus, card.CardReaderCardStatus);
                // the stand-in's card carries no checksums of the layout
                Assert.Equal(readerStatus == CardReaderCardStatus.OK ? CardInvalidStatus.USERSEGMENTCRC : CardInvalidStatus.USERSEGMENTFAILED, card.CardInvalidStatus);

                // the card taken away: the search finds an empty field
                standIn.Send("out");
                Step(reader, "SearchandSelectCard");
                Assert.Equal(CardReaderCardStatus.READEREMPTY, reader._CristrCardReaderInformation.CardReaderCardStatus);
                // An empty field also clears the UID of the previous card.
                Assert.Equal(string.Empty, reader._CristrCardReaderInformation.UID);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Theory]
        [InlineData(null, CardStatus.VALIDCARD, CardReaderCardStatus.OK)]
        [InlineData("CRC_Cash_2=0000", CardStatus.LOCKEDCARD, CardReaderCardStatus.CARDINVALID)]
        public void ReadingALegicCardHasTheReaderCheckItsChecksums(string brokenCrc, CardStatus status, CardReaderCardStatus readerStatus)
        {
            WorkDir.Enter("legiccommoncash");
            // S_TNI=07 becomes ProgressCounter 7.
            List<string> arguments = new List<string> { "--field", "User_ID=00003039", "--field", "Value=0003E8", "--field", "S_TNI=07" };
            if (brokenCrc != null)
            {
                // Overwriting this checksum field locks the card, and the field's name appears in
                // CRC_ErrorString.
                arguments.AddRange(new[] { "--field", brokenCrc });
            }
            using SerialCardStandIn standIn = SerialCardStandIn.Start(arguments.ToArray());
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                CardReaderCardInformation card = ReadLegic(reader, new LegicStdCommonAndCash(new List<byte[]> { CommonStamp, CashStamp }));

                Assert.Equal("0A0B0C0D", card.UID);
                Assert.Equal("12345", card.CardId);
                Assert.Equal(1000, card.Balance);
                Assert.Equal(7, card.ProgressCounter);
                Assert.Equal(status, card.CardStatus);
                Assert.Equal(readerStatus, card.CardReaderCardStatus);
                Assert.Equal(brokenCrc != null, card.CRC_ErrorString.Contains("CRC_Cash_2"));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void BookingABalanceWritesItToTheCardAndAnotherCardIsRefused()
        {
            WorkDir.Enter("mifareopenpayment");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--keyb", "000000000000", "--field", "KeyCard_0=00003039", "--field", "Credit_1=000003E8");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                ReadMifare(reader);
                // SetBalanceM returns the reader's current layout, so WriteData writes the changed
                // balance.
                Assert.Same(reader.CardMemoryClss, reader.SetBalanceM(2500));
                Assert.Equal(0, Step(reader, "WriteData", reader.CardMemoryClss));

                CardReaderCardInformation card = ReadMifare(reader);
                Assert.Equal(2500, card.Balance);
                // One write raises the counter to 1.
                Assert.Equal(1, card.ProgressCounter);

                // The UID now differs from the card read before, so the write is refused with
                // OTHERCARD and the balance stays 2500.
                standIn.Send("uid 01020305");
                reader.SetBalanceM(3000);
                Assert.Equal(CardReaderWriteErrorCodes.OTHERCARD, Step(reader, "WriteDataToCard", CardReaderWriteAction.WriteAction));
                Assert.Equal(2500, ReadMifare(reader).Balance);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void BookingOnALegicCardThatHoldsCreditClearsTheCredit()
        {
            WorkDir.Enter("cyretix_prime");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--layout", "cyretix_prime", "--field", "User_ID=00003039", "--field", "Sal2=00C8", "--field", "Sal2_sh=00C8");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                CardMemoryBase layout = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.LegigPrime_CYRETIX);
                // Sal2 0xC8 = 200 is read as a balance of -200. After 2500 is written, both the
                // balance and the shadow balance are 2500.
                Assert.Equal(-200, ReadLegic(reader, layout).Balance);

                reader.SetBalanceM(2500);
                Assert.Equal(CardReaderLegicConnectionReturnCodes.SUCCESS, Step(reader, "WriteLEgicData", layout));

                // A new layout, so the values checked are the ones read back from the card.
                CardReaderCardInformation card = ReadLegic(reader, reader.ChipControl.SetMemory(CardReaderAvailableMemorys.LegigPrime_CYRETIX));
                Assert.Equal(2500, card.Balance);
                Assert.Equal(2500, card.ShadowBalance);
                Assert.Equal(1, card.ProgressCounter);
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        private static string CashSegment(SerialCardStandIn standIn)
        {
            return Array.Find(standIn.Dump().Split('\n'), line => line.StartsWith("segment 11 22 44"));
        }

        [Fact]
        public void WritingAFieldOfTheCommonSegmentWritesItThereAndNotIntoTheCashSegment()
        {
            WorkDir.Enter("legiccommoncash");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--field", "User_ID=00003039", "--field", "Value=0003E8", "--field", "S_TNI=07");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                LegicStdCommonAndCash layout = new LegicStdCommonAndCash(new List<byte[]> { CommonStamp, CashStamp });
                ReadLegic(reader, layout);
                // Taken before the write so the cash segment can be compared byte for byte
                // afterwards.
                string cashSegment = CashSegment(standIn);

                reader.SetValue("User_ID", "4711");
                // the step that the gated WriteAction takes for a Legic card
                Assert.Equal(CardReaderLegicConnectionReturnCodes.SUCCESS, Step(reader, "WriteLEgicData", layout));

                // the cash segment is left as it was
                Assert.Equal(cashSegment, CashSegment(standIn));
                CardReaderCardInformation card = ReadLegic(reader, new LegicStdCommonAndCash(new List<byte[]> { CommonStamp, CashStamp }));
                // Card id 4711 is the value written to the common segment. Balance 1000 (0x3E8)
                // shows the cash segment was not touched.
                Assert.Equal(("4711", 1000m), (card.CardId, card.Balance));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void ActionsWriteGroupsLockValidityAndAmountsToTheCard()
        {
            WorkDir.Enter("mifareopenpayment");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--type", "mifare", "--keyb", "000000000000", "--field", "KeyCard_0=00003039", "--field", "Credit_1=000003E8");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                ReadMifare(reader);
                // Each accepted action returns 1, and both are written together by the next
                // WriteData.
                Assert.Equal(1, reader.SetAction(new CardAction { ActionType = 1, HGrp = 12, UGrp = 3 }));
                // AmountToBook counts in hundreds: 2.5 takes 1000 to 1250, and the -1 further down
                // takes 1250 to 1150.
                Assert.Equal(1, reader.SetAction(new CardAction { ActionType = 3, AmountToBook = 2.5m }));
                Assert.Equal(0, Step(reader, "WriteData", reader.CardMemoryClss));
                CardReaderCardInformation card = ReadMifare(reader);
                Assert.Equal((12, 3, 1250m), (card.MainGroup, card.SubGroup, card.Balance));

                // A lock since yesterday reads back as LOCKEDCARD, with GesperrtAb as ValidTo.
                reader.SetAction(new CardAction { ActionType = 0, gesperrt = SperrFlags.Komplett_gesperrt, GesperrtAb = DateTime.Today.AddDays(-1) });
                Step(reader, "WriteData", reader.CardMemoryClss);
                card = ReadMifare(reader);
                Assert.Equal(CardStatus.LOCKEDCARD, card.CardStatus);
                Assert.Equal(DateTime.Today.AddDays(-1), card.ValidTo);

                // Nicht_gesperrt unlocks the card again. GueltigAb becomes ValidFrom and
                // GesperrtAb becomes ValidTo.
                reader.SetAction(new CardAction { ActionType = 2, HGrp = 14, UGrp = 5, gesperrt = SperrFlags.Nicht_gesperrt, GueltigAb = new DateTime(2026, 2, 1), GesperrtAb = new DateTime(2031, 12, 31) });
                reader.SetAction(new CardAction { ActionType = 4, AmountToBook = -1m });
                Step(reader, "WriteData", reader.CardMemoryClss);
                card = ReadMifare(reader);
                Assert.Equal(CardStatus.VALIDCARD, card.CardStatus);
                Assert.Equal((14, 5, 1150m), (card.MainGroup, card.SubGroup, card.Balance));
                Assert.Equal((new DateTime(2026, 2, 1), new DateTime(2031, 12, 31)), (card.ValidFrom, card.ValidTo));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }

        [Fact]
        public void TheCyretixValueStringWritesBalanceSubsidyDateAndCount()
        {
            WorkDir.Enter("cyretix_prime");
            using SerialCardStandIn standIn = SerialCardStandIn.Start("--layout", "cyretix_prime", "--field", "User_ID=00003039", "--field", "Sal=0003E8", "--field", "Sal_sh=0003E8");
            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = standIn.Port });
            try
            {
                CardMemoryBase layout = reader.ChipControl.SetMemory(CardReaderAvailableMemorys.LegigPrime_CYRETIX);
                Assert.Equal(1000, ReadLegic(reader, layout).Balance);

                // Pairs of NAME=value joined by '|'. SAL sets both balance and shadow balance, and
                // DM1 is written as yyyyMMdd.
                reader.SetValue("SAL=700|DM1=20261224|AGZ1=3");
                Assert.Equal(CardReaderLegicConnectionReturnCodes.SUCCESS, Step(reader, "WriteLEgicData", layout));

                CardReaderCardInformation card = ReadLegic(reader, reader.ChipControl.SetMemory(CardReaderAvailableMemorys.LegigPrime_CYRETIX));
                Assert.Equal(700, card.Balance);
                Assert.Equal(700, card.ShadowBalance);
                Assert.Equal(3, card.AGZ1);
                // AGZ1 and DM_zusDate1 (2026-12-24 as a DOS date) with their checksum, from byte 30
                Assert.Equal("03 5D 98", standIn.Dump().Split(": ")[1].Substring(30 * 3, 8));
            }
            finally
            {
                reader.DisposeDevice();
            }
        }
    }
}
