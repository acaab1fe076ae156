using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CardReader.Action;
using CardReader.CardContent;
using CardReader.Communication;
using CardReader.Device;
using CardReader.Interfaces.Net;
using CardReader.Reader;
using VirtualMifareCard;
using Xunit;
using static CardReader.Tests.Steps;

namespace CardReader.Tests
{
    /// <summary>
    /// ACS readers through pcsc-lite: each test starts pcscd with the vpcd reader configuration of
    /// stubs/VirtualMifareCard on free ports, puts the virtual card (its shipped card.txt) into the
    /// reader and stops both at the end. Without a licence file the reader stays in its error
    /// state, so the tests call the steps that its gated methods call, in their order.
    /// </summary>
    public class AcsReaderTests
    {
        private static readonly byte[] KeyA = Convert.FromHexString("A0A1A2A3A4A5");
        private static readonly byte[] KeyB = Convert.FromHexString("B0B1B2B3B4B5");

        /// <summary>
        /// pcscd with one vpcd reader, the virtual card and the reader that InitReader made.
        /// </summary>
        private sealed class Bench : IDisposable
        {
            public readonly VpcdCard Slot;
            public readonly ElroRo_Net Net = new ElroRo_Net();
            public readonly CardReaderBase Reader;
            public readonly WinSmartCard Communication;
            private readonly Process Pcscd;

            public Bench(string readerConf, string model)
            {
                string dir = WorkDir.Enter("secure/application.ini", "mifareopenpayment", readerConf, "card.txt");
                int port = FreePortPair();
                string conf = Path.Combine(dir, readerConf);
                File.WriteAllText(conf, File.ReadAllText(conf).Replace("0x8C7B", "0x" + port.ToString("X")));
                Slot = new VpcdCard(new MifareCard(Path.Combine(dir, "card.txt")), port + 1);
                // pcscd serves the whole machine: it is stopped when this side of its shell's
                // input closes, in Dispose or when the test host ends
                Pcscd = Process.Start(new ProcessStartInfo("sh", "-c \"exec 3<&0; pcscd -f -c '" + conf + "' & p=$!; (read x <&3; kill $p) & wait $p\"")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                try
                {
                    for (int tries = 0; !Slot.Inserted; tries++)
                    {
                        Assert.False(Pcscd.HasExited, "pcscd did not start (is another one running?)");
                        try
                        {
                            Slot.Insert();
                        }
                        catch (SocketException) when (tries < 50)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    Net.InitReader("ACS", model, false);
                    Reader = (CardReaderBase)Field(Net, "_cardReader");
                    Communication = (WinSmartCard)Field(Reader, "_communication");
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// The card reader polls until pcscd has seen the card: SearchandSelectCard as the
            /// card monitor loop runs it.
            /// </summary>
            public string SelectCard()
            {
                Step(Reader, "SearchandSelectCard");
                for (int i = 0; i < 50 && string.IsNullOrEmpty((string)Field(Reader, "_CollisionUID")); i++)
                {
                    Thread.Sleep(50);
                    Step(Reader, "SearchandSelectCard");
                }
                return (string)Field(Reader, "_CollisionUID");
            }

            /// <summary>
            /// Takes the card away until the reader has seen the field empty, and puts it back.
            /// </summary>
            public void PresentAgain()
            {
                Slot.Remove();
                for (int i = 0; i < 50 && !string.IsNullOrEmpty((string)Field(Reader, "_CollisionUID")); i++)
                {
                    Thread.Sleep(50);
                    Step(Reader, "SearchandSelectCard");
                }
                Slot.Insert();
            }

            /// <summary>
            /// What GetCardID does for a new card: UID into the card information, then IdentifyCard.
            /// The layout is handed to the reader as DravotorCardCodingSiemens.SetType does, built as
            /// the chip controller builds it for the open-payment project from the key file's keys.
            /// </summary>
            public string ReadCard(CardMemoryBase layout)
            {
                Reader.CardMemoryClss = layout;
                string uid = SelectCard();
                Reader._CristrCardReaderInformation.ResetCardValues();
                Reader._CristrCardReaderInformation.UID = uid;
                return (string)Step(Reader, "IdentifyCard");
            }

            /// <summary>
            /// The reader goes away with pcscd.
            /// </summary>
            public void StopPcscd()
            {
                Pcscd.StandardInput.Close();
                Assert.True(Pcscd.WaitForExit(5000), "pcscd did not stop");
            }

            /// <summary>
            /// Stops pcscd whatever else fails: it is system-wide.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Slot.Dispose();
                    Net.Dispose();
                }
                finally
                {
                    StopPcscd();
                }
            }
        }

        private static int FreePortPair()
        {
            while (true)
            {
                TcpListener first = new TcpListener(IPAddress.Any, 0);
                first.Start();
                int port = ((IPEndPoint)first.LocalEndpoint).Port;
                TcpListener second = new TcpListener(IPAddress.Any, port + 1);
                try
                {
                    second.Start();
                    second.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    first.Stop();
                }
            }
        }

        private static uint WaitForState(WinSmartCard communication, uint state)
        {
            uint seen = 0;
            for (int i = 0; i < 50 && seen != state; i++)
            {
                seen = communication.StatusChange();
                Thread.Sleep(50);
            }
            return seen;
        }

        [Fact]
        public void ConnectFindsTheAcr122AndReportsTheCardComingAndGoing()
        {
            using (Bench bench = new Bench("reader.conf", "ACR122"))
            {
                // no licence file: the reader stays in its error state
                Assert.Equal(DeviceStatus.ERROR, bench.Net.DeviceStatus);
                Assert.Equal((uint)rc.SCARD_STATE_PRESENT, WaitForState(bench.Communication, rc.SCARD_STATE_PRESENT));
                Assert.Equal("ACS ACR122U PICC Interface 00 01", Field(bench.Communication, "_ReaderName"));

                bench.Slot.Remove();
                Assert.Equal((uint)rc.SCARD_STATE_EMPTY, WaitForState(bench.Communication, rc.SCARD_STATE_EMPTY));

                bench.Slot.Insert();
                Assert.Equal((uint)rc.SCARD_STATE_PRESENT, WaitForState(bench.Communication, rc.SCARD_STATE_PRESENT));

                // listing the readers names each once and keeps the connected one
                string[] readers = { "ACS ACR122U PICC Interface 00 00", "ACS ACR122U PICC Interface 00 01" };
                Assert.Equal(readers, bench.Communication.GetReaderList());
                Assert.Equal(readers, bench.Communication.GetReaderList());
                Assert.Equal("C3B2A104", bench.SelectCard());

                // a reader that looks again and again for a model that is not there keeps one
                // PC/SC context, so pcscd still lets others in
                WinSmartCard absent = new WinSmartCard(new DeviceSettings { DeviceTyp = "ACS", Port = "ACR1281" });
                for (int i = 0; i < 250; i++)
                {
                    absent.Connect();
                }
                Assert.Equal(DeviceStatus.NOTAVAILABLE, absent.Status);
                WinSmartCard another = new WinSmartCard(new DeviceSettings { DeviceTyp = "ACS", Port = "ACR122" });
                another.Connect();
                Assert.Equal("ACS ACR122U PICC Interface 00 01", Field(another, "_ReaderName"));
                another.Disconnect();

                // once the reader is gone, connecting again finds none
                bench.Communication.Disconnect();
                bench.StopPcscd();
                bench.Communication.Connect();
                Assert.Equal(DeviceStatus.NOTAVAILABLE, bench.Communication.Status);
            }
        }

        [Fact]
        public void ReadsUidAndOpenPaymentLayoutIntoTheCardInformation()
        {
            using (Bench bench = new Bench("reader.conf", "ACR122"))
            {
                OpenPayment_MifareClassic layout = new OpenPayment_MifareClassic(KeyA, KeyB);
                Assert.Equal("4711", bench.ReadCard(layout));

                CardReaderCardInformation info = bench.Reader._CristrCardReaderInformation;
                Assert.Equal("C3B2A104", info.UID);
                Assert.Equal(2500m, info.Balance);
                Assert.Equal(3, info.MainGroup);
                Assert.Equal(7, info.SubGroup);
                Assert.Equal(CardStatus.VALIDCARD, info.CardStatus);
                Assert.Equal(CardReaderCardStatus.OK, info.CardReaderCardStatus);

                // a reader in a till reads card after card without running out of PC/SC handles
                for (int i = 0; i < 25; i++)
                {
                    Assert.Equal(0, bench.Reader.ReadData(layout));
                }
            }
        }

        /// <summary>
        /// An action as SetAction applies it, then SetBalance's steps: select the card again, set
        /// the balance, write.
        /// </summary>
        private static void Book(Bench bench, CardAction action, int balance)
        {
            Assert.Equal(1, bench.Reader.SetAction(action));
            Assert.Equal("C3B2A104", bench.SelectCard());
            Assert.NotNull(bench.Reader.SetBalanceM(balance));
            Assert.Equal(0, Step(bench.Reader, "WriteData", bench.Reader.CardMemoryClss));
            bench.PresentAgain();
        }

        [Fact]
        public void BookedBalanceGroupsLockAndValidityAreWrittenAndReadBack()
        {
            using (Bench bench = new Bench("reader.conf", "ACR122"))
            {
                Assert.Equal("4711", bench.ReadCard(new OpenPayment_MifareClassic(KeyA, KeyB)));
                Book(bench, new CardAction { ActionType = 2, HGrp = 5, UGrp = 9, gesperrt = SperrFlags.Komplett_gesperrt, GesperrtAb = new DateTime(2026, 6, 30) }, 1750);

                Assert.Equal("4711", bench.ReadCard(new OpenPayment_MifareClassic(KeyA, KeyB)));
                CardReaderCardInformation info = bench.Reader._CristrCardReaderInformation;
                Assert.Equal(1750m, info.Balance);
                Assert.Equal(2500m, info.ShadowBalance);
                Assert.Equal(5, info.MainGroup);
                Assert.Equal(9, info.SubGroup);
                Assert.Equal(new DateTime(2026, 6, 30), info.ValidTo);
                Assert.Equal(CardStatus.LOCKEDCARD, info.CardStatus);

                // unlocking writes the validity, and its checksum with it
                Book(bench, new CardAction { ActionType = 0, gesperrt = SperrFlags.Nicht_gesperrt, GueltigAb = new DateTime(2026, 1, 1), GesperrtAb = new DateTime(2029, 6, 30) }, 1900);

                Assert.Equal("4711", bench.ReadCard(new OpenPayment_MifareClassic(KeyA, KeyB)));
                info = bench.Reader._CristrCardReaderInformation;
                Assert.Equal(1900m, info.Balance);
                Assert.Equal(new DateTime(2026, 1, 1), info.ValidFrom);
                Assert.Equal(new DateTime(2029, 6, 30), info.ValidTo);
                Assert.Equal(CardStatus.VALIDCARD, info.CardStatus);
                Assert.Equal(CardInvalidStatus.OK, info.CardInvalidStatus);
            }
        }

        [Fact]
        public void AWrongKeyInTheLayoutFailsTheReadAsAnInvalidCard()
        {
            using (Bench bench = new Bench("reader.conf", "ACR122"))
            {
                byte[] wrongKeyB = Convert.FromHexString("B0B1B2B3B4B6");
                Assert.Equal(string.Empty, bench.ReadCard(new OpenPayment_MifareClassic(KeyA, wrongKeyB)));

                CardReaderCardInformation info = bench.Reader._CristrCardReaderInformation;
                Assert.Equal(CardReaderMifareConnectionReturnCodes.AUTHENTICATE_ERROR, bench.Reader._MifareErrorCode);
                Assert.Equal(CardReaderCardStatus.CARDINVALID, info.CardReaderCardStatus);
                Assert.Equal(CardInvalidStatus.USERSEGMENTFAILED, info.CardInvalidStatus);
            }
        }

        [Fact]
        public void Acr1222DisplayCommandsAreRefusedByVpcdAndTheReaderGoesOn()
        {
            using (Bench bench = new Bench("reader-acr1222.conf", "ACR1222"))
            {
                Assert.Equal("C3B2A104", bench.SelectCard());

                Assert.True(bench.Reader.ClearDisplay());
                Assert.True(bench.Reader.WriteToDisplay("Guthaben:  25.00EUR"));
                Assert.Equal(ResponseStates.ERROR, ((ResponseData)Field(bench.Reader, "_ResponseData")).CommandState);

                // the ACR1222 has no PICC setting command; the UID answer is kept for the layout
                Assert.Equal("4711", bench.ReadCard(new OpenPayment_MifareClassic(KeyA, KeyB)));
                Assert.Equal(new byte[] { 0x04, 0xA1, 0xB2, 0xC3 }, (byte[])Field(bench.Reader, "_ProtectingData"));
            }
        }
    }
}
