using Newtonsoft.Json.Linq;
using System;
using BrameTia.POS;
using BrameTia.SQL;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace BrameTia.Tests
{
    /// <summary>
    /// The service's own commands (component mpeccorecomponent), sent as a terminal sends them.
    /// </summary>
    public class CoreServiceTests : IClassFixture<CoreServiceTests.Host>
    {
        /// <summary>
        /// xunit builds this host once and shares it across all tests of the class, so each test
        /// logs on under its own terminal id to keep logons apart.
        /// </summary>
        public class Host : IDisposable
        {
            public ServiceHost Service = new ServiceHost();

            public void Dispose() { Service.Dispose(); }
        }

        private const string Core = "mpeccorecomponent";
        private ServiceHost Service;

        public CoreServiceTests(Host host)
        {
            Service = host.Service;
        }

        /// <summary>
        /// Returns the logon state; 0 is the state the tests expect for an accepted logon.
        /// </summary>
        private static int Logon(Terminal terminal, string tid, string devicetype = "CashRegister")
        {
            return (int)terminal.Send("logondevice", Core, tid, new { devicetype })["state"];
        }

        [Theory]
        [InlineData("CashRegister")]
        [InlineData("Backoffice")]
        public void LogonDeviceLetsTheTerminalIn(string devicetype)
        {
            using (Terminal t = Service.Connect())
            {
                // The same question answers 5 before the logon and 1 after it, so 5 is the answer
                // for a terminal that is not logged on.
                Assert.Equal(5, (int)t.Send("componentavailable", Core, "logon" + devicetype, new { component = "timetrack" })["state"]);
                Assert.Equal(0, Logon(t, "logon" + devicetype, devicetype));
                Assert.Equal(1, (int)t.Send("componentavailable", Core, "logon" + devicetype, new { component = "timetrack" })["state"]);
            }
        }

        [Fact]
        public void NoTerminalIsLetThroughWithoutLogon()
        {
            using (Terminal t = Service.Connect())
            {
                Assert.Equal(5, (int)t.Send("delaytest", Core, "bob", new { delay = "1" })["state"]);
                // The efsta component refuses with 5 as well, not only the service's own commands.
                Assert.Equal(5, (int)t.Send("PayTable", "efsta", "bob")["state"]);
            }
        }

        [Fact]
        public void ANonNumericSettingTakesItsDefault()
        {
            // The config is changed before the service starts; a non-numeric startdelay must not
            // stop the service from taking a logon.
            using (ServiceHost service = new ServiceHost(config => config.Descendants("add").First(e => (string)e.Attribute("key") == "startdelay").SetAttributeValue("value", "abc")))
            using (Terminal t = service.Connect())
            {
                Assert.Equal(0, Logon(t, "setting1"));
            }
        }

        [Fact]
        public void EventsGoOutWhileDevicesComeAndGo()
        {
            // There are no assertions: the test passes if SendComponentEvent never throws while
            // another thread inserts and removes devices. From i = 50 on, the thread keeps 50
            // devices, device i-49 to device i.
            POSDeviceManager devices = new POSDeviceManager();
            bool done = false;
            Thread changes = new Thread(() =>
            {
                for (int i = 0; !done; i++)
                {
                    POSDevice d = POSDeviceManager.CreatePOSDevice("Mobile");
                    d.SerialNumber = "device" + i;
                    devices.Insert(d);
                    if (i >= 50) { devices.Remove("device" + (i - 50)); }
                }
            });
            changes.Start();
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < 1000)
                {
                    // No device with this serial is ever inserted, so the event targets none of
                    // them.
                    devices.SendComponentEvent(new byte[0], "nosuchdevice");
                }
            }
            finally
            {
                // This runs in finally so the thread stops even if the loop throws, and Join keeps
                // it from running past the test.
                done = true;
                changes.Join();
            }
        }

        [Fact]
        public void LocalStorageTakesASecondRecord()
        {
            // Two AddRecord calls on a new table must give two rows; the second must not replace
            // the first.
            LocalStorage table = new LocalStorage("efsta");
            table.AddRecord();
            table.AddRecord();
            Assert.Equal(2, table.Rows.Count);
        }

        [Fact]
        public void LogoffAndClosedConnectionEndTheLogon()
        {
            using (Terminal t = Service.Connect())
            {
                Logon(t, "logoff1");
                Assert.Equal(0, (int)t.Send("logoffdevice", Core, "logoff1")["state"]);
                // After logoffdevice the terminal gets 5, as it did before any logon.
                Assert.Equal(5, (int)t.Send("delaytest", Core, "logoff1", new { delay = "1" })["state"]);
                Logon(t, "closed1");
            }
            // Gives the service time to see the closed connection before closed1 is checked.
            Thread.Sleep(500);
            using (Terminal t = Service.Connect())
            {
                // A new connection uses closed1 without logging on; 5 shows the logon ended with
                // its connection.
                Assert.Equal(5, (int)t.Send("delaytest", Core, "closed1", new { delay = "1" })["state"]);
            }
        }

        [Fact]
        public void CloseTableSendsTheEventToTheTargetsNewConnection()
        {
            using (Terminal waiter = Service.Connect())
            using (Terminal oldconnection = Service.Connect())
            using (Terminal newconnection = Service.Connect())
            {
                Logon(waiter, "waiter1", "Mobile");
                Logon(oldconnection, "register1");
                // register1 logs on again on a second connection with another device type, and the
                // later logon is accepted.
                Assert.Equal(0, Logon(newconnection, "register1", "Dispenser"));
                // Closing the first connection must not end the logon that moved to the new one;
                // the 300 ms let the service see the close.
                oldconnection.Dispose();
                Thread.Sleep(300);

                JObject response = waiter.Send("closetable", Core, "waiter1", new { targetterminalid = "register1", tableno = "12", partyno = "2", waiterid = "7" });
                Assert.Equal(0, (int)response["state"]);
                // The event must reach the connection that logged on last, not the one that was
                // closed.
                JObject ev = newconnection.ReadLine();
                Assert.Equal("CloseTable", (string)ev["event"]);
                Assert.Equal("register1", (string)ev["receiverid"]);
                Assert.Equal("12", (string)ev["data"]["tableno"]);
                Assert.Equal("2", (string)ev["data"]["partyno"]);
                Assert.Equal("7", (string)ev["data"]["waiterid"]);
            }
        }

        [Fact]
        public void DelayTestWaitsSixSecondsByDefault()
        {
            using (Terminal t = Service.Connect())
            {
                Logon(t, "delay1");
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(0, (int)t.Send("delaytest", Core, "delay1")["state"]);
                // 5900 instead of 6000 leaves 100 ms of slack for timing.
                Assert.True(watch.ElapsedMilliseconds >= 5900);
            }
        }

        [Fact]
        public void UnknownCommandsAndComponentsAreRefused()
        {
            using (Terminal t = Service.Connect())
            {
                Logon(t, "unknown1");
                // 2 means an unknown command of a known component; 4 means an unknown component.
                Assert.Equal(2, (int)t.Send("opendrawer", Core, "unknown1")["state"]);
                Assert.Equal(4, (int)t.Send("PayTable", "nosuchcomponent", "unknown1")["state"]);
            }
        }
    }
}
