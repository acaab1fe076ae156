using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using CardReader.Files;
using Xunit;

namespace CardReader.Tests
{
    public class StaticStdLibTests
    {
        /// <summary>
        /// Each loader counts its receipts in print/receitp/&lt;inventarNr&gt;.dat; false only
        /// looks at the next number.
        /// </summary>
        [Fact]
        public void ReceiptNumberCountsOnInTheLoadersFile()
        {
            string dir = WorkDir.Enter();
            Assert.Equal(new[] { "1", "2", "3", "3" }, new[] { StaticStdLib.GetBelegNr(true, "LOADER01"), StaticStdLib.GetBelegNr(true, "LOADER01"), StaticStdLib.GetBelegNr(false, "LOADER01"), StaticStdLib.GetBelegNr(true, "LOADER01") });
            Assert.Equal("1", StaticStdLib.GetBelegNr(true, ""));
            Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "print", "receitp", "LOADER01.dat")).Trim());
            Assert.True(File.Exists(Path.Combine(dir, "print", "receitp", "receiptnr.dat")));
        }

        /// <summary>
        /// A file moved onto a name that is taken gets the number after the highest copy; a move
        /// that fails leaves it where it was and says so.
        /// </summary>
        [Fact]
        public void FilemoveNumbersATakenNameAndReportsAFailedMove()
        {
            WorkDir.Enter();
            foreach (string name in new[] { "a.txt", "b.txt", "b(1).txt", "b(3).txt", "c.txt", "k+.txt", "k+(1).txt", "d.txt" })
            {
                File.WriteAllText(name, name);
            }

            Assert.Equal("b(4).txt", StaticStdLib.Filemove("a.txt", "b.txt"));
            Assert.Equal("a.txt", File.ReadAllText("b(4).txt"));
            Assert.Equal(Path.Combine(".", "k+(2).txt"), StaticStdLib.Filemove("c.txt", Path.Combine(".", "k+.txt")));
            Assert.Equal("d.txt", StaticStdLib.Filemove("d.txt", Path.Combine("nofolder", "d.txt")));
            Assert.False(StaticStdLib.IsFilemove("d.txt", Path.Combine("nofolder", "d.txt")));
            Assert.True(File.Exists("d.txt"));
        }

        /// <summary>The ports that .NET finds, shorter names first (COM2 before COM10).</summary>
        [Fact]
        public void SerialPortsAreListedShortNamesFirst()
        {
            string[] expected = SerialPort.GetPortNames().OrderBy(p => p.Length).ThenBy(p => p, StringComparer.CurrentCulture).ToArray();
            Assert.Equal(expected, StaticStdLib.GetAvailableSerialPorts());
        }
    }
}
