using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CardReader.Application;
using CardReader.Device;
using CardReader.OutputDevice;
using CardReader.Reader;
using CardReader.Reader.ACR;
using CardReader.Reader.Legic;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// The customer display chosen by [LCDLogic] displayavaliable, as a reader opens it: the
    /// welcome text at start, then the balance and amount lines that SetBalance shows after a write.
    /// </summary>
    public class DisplayTests
    {
        private static readonly string IniFile = Path.Combine("secure", "application.ini");
        private const string Balance = "Saldo:  12.50EURBetrag:  2.50EUR";

        private static void EnterWithDisplay(string[] shipped, int display, string port = "")
        {
            string dir = WorkDir.Enter(shipped);
            string ini = Path.Combine(dir, IniFile);
            File.WriteAllLines(ini, File.ReadAllLines(ini).Select(l => l.StartsWith("displayavaliable=") ? "displayavaliable=" + display : l.StartsWith("displayport=") ? "displayport=" + port : l));
            Application_Values_CardReader.Initialize(true);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// A reader shows the welcome text on its display as it starts: an SM4200, or an ACS reader
        /// without a display of its own (ACR122), as ElroRo_Net.InitReader makes it.
        /// </summary>
        private static void StartReaderAndShowBalance(bool acr122 = false)
        {
            CardReaderBase reader = acr122 ? new ACS_WinScard(new DeviceSettings { DeviceTyp = "ACS", Port = "ACR122" }) : new SM4200_SerielPort(new DeviceSettings { Port = "unused" });
            Assert.True(reader.WriteToDisplay(reader.GetSaldoStringForDisplay(1250) + reader.GetAmountStringForDisplay(1250, 1000)));
            Assert.True(reader.ClearDisplay());
        }

        [Fact]
        public void ConsoleDisplayPrintsTheTexts()
        {
            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                EnterWithDisplay(new[] { IniFile }, 1);
                StartReaderAndShowBalance();
                StartReaderAndShowBalance(acr122: true);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Equal(new[] { "Willkommen!", Balance, "Willkommen!", Balance }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// The HID display gets 12-byte reports: a command (0x11, then the clear command 0x69), or up to nine
        /// characters filled up with 0x11.
        /// </summary>
        [Fact]
        public void HidDisplayGetsClearCommandsAndNineCharacterReports()
        {
            EnterWithDisplay(new[] { IniFile, "ika_hid.dll" }, 2);
            StartReaderAndShowBalance();

            List<string> shown = new List<string>();
            OutPutDevice_Ikahid device = new OutPutDevice_Ikahid();
            for (string report = device.Read(); report != ""; report = device.Read())
            {
                Assert.Equal(12, report.Length);
                shown.Add(report[0] == 0x11 && report[1] == 0x69 ? "<clear>" : report.TrimEnd('\x11'));
            }
            Assert.Equal(new[] { "<clear>", "Willkomme", "n!", "<clear>", "Saldo:  1", "2.50EURBe", "trag:  2.", "50EUR", "<clear>" }, shown);
        }

        /// <summary>
        /// The HID display is looked for by the vendor and product id it is made with: the stand-in's
        /// display (16C0/05DF) is found, one with another product id is not there.
        /// </summary>
        [Fact]
        public void HidDisplayIsFoundByItsVendorAndProductIdOnly()
        {
            WorkDir.Enter("ika_hid.dll");
            Assert.True(new OutPutDevice_Ikahid("16C0", "05DF").InitializeDevice());
            Assert.False(new OutPutDevice_Ikahid("16C0", "05E0").InitializeDevice());
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int O_NONBLOCK = 0x800;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// The AdaFruit display on serial port 7 ("COM7", here a link to a pseudo-terminal): its
        /// set-up commands, then each text after a clear (0xFE 0x58).
        /// </summary>
        [Fact]
        public void AdaFruitDisplaySendsItsCommandsAndTextsOnTheSerialPort()
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            string pty = Marshal.PtrToStringAnsi(ptsname(master));
            // held open, so that the pseudo-terminal stays up while the display closes its port
            int slave = open(pty, O_RDWR | O_NOCTTY);
            List<byte> received = new List<byte>();
            try
            {
                EnterWithDisplay(new[] { IniFile }, 3, "7");
                File.CreateSymbolicLink("COM7", pty);
                StartReaderAndShowBalance();
                byte[] buffer = new byte[256];
                for (nint n; (n = read(master, buffer, buffer.Length)) > 0;)
                {
                    received.AddRange(buffer.Take((int)n));
                }
            }
            finally
            {
                close(slave);
                close(master);
            }
            byte[] expected = new byte[] { 0xFE, 0x52, 0xFE, 0xD1, 0x10, 0x02, 0xFE, 0x58 }
                .Concat(Encoding.ASCII.GetBytes("Willkommen!")).Concat(new byte[] { 0xFE, 0x58 })
                .Concat(Encoding.ASCII.GetBytes(Balance)).Concat(new byte[] { 0xFE, 0x58 }).ToArray();
            Assert.Equal(expected, received.ToArray());
        }
    }
}
