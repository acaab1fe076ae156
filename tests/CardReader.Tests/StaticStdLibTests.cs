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

        /// <summary>The ports that .NET finds, shorter names first (COM2 before COM10).</summary>
        [Fact]
        public void SerialPortsAreListedShortNamesFirst()
        {
            string[] expected = SerialPort.GetPortNames().OrderBy(p => p.Length).ThenBy(p => p, StringComparer.CurrentCulture).ToArray();
            Assert.Equal(expected, StaticStdLib.GetAvailableSerialPorts());
        }
    }
}
