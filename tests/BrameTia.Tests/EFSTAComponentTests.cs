using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BrameTia.Tests
{
    /// <summary>
    /// The efsta component loaded by the service, with the SQL Server and fiscal service stand-ins.
    /// </summary>
    public class EFSTAComponentTests : IDisposable
    {
        private int SqlPort = ServiceHost.FreePort();
        private int FiscalPort = ServiceHost.FreePort();
        private string DataFolder = Path.Combine(Path.GetTempPath(), "brametia-sql-" + Guid.NewGuid().ToString("N"));
        private Process SqlServer;
        private Process FiscalService;

        public EFSTAComponentTests()
        {
            Directory.CreateDirectory(DataFolder);
            SqlServer = ServiceHost.StartStandIn("SqlServer", "SqlServerStandIn", SqlPort, DataFolder);
        }

        /// <summary>
        /// Pass a folder to reuse the files of an earlier run so stored state carries over.
        /// configure runs after the connection string and fiscal address are set, so it can
        /// override them.
        /// </summary>
        private ServiceHost StartService(string folder = null, Action<XDocument> configure = null)
        {
            return new ServiceHost(config =>
            {
                config.Descendants("connectionStrings").Single().Element("add").SetAttributeValue("connectionString", $"Data Source=127.0.0.1,{SqlPort};Initial Catalog=efstatest;User ID=sa;Password=x");
                config.Descendants("efsta").Single().SetAttributeValue("restapi", $"http://127.0.0.1:{FiscalPort}/api/receipt");
                configure?.Invoke(config);
            }, folder);
        }

        /// <summary>
        /// The single order is 12.5 with 2.5 tax at 25 %. Only the total and the paid amount vary,
        /// so paying less than the total makes the sums disagree. taxes replaces the tax array, for
        /// example with one that cannot be read.
        /// </summary>
        private static JObject PayTable(Terminal t, string total, string paid, object taxes = null)
        {
            return t.Send("PayTable", "efsta", "T1", new
            {
                orders = new[] { new { id = 1, plu = 100, name = "Beer", taxid = 1, pretaxamount = 12.5 } },
                paydata = new[] { new { name = "Cash", amount = double.Parse(paid) } },
                taxrateamounts = taxes ?? new[] { new { id = 1, percent = 25, tax = 2.5, pretaxamount = 12.5 } },
                receipttimestamp = "2026-12-13T10:00:00+01:00",
                transactionlocation = "L1",
                terminalid = "T1",
                tableamount = total,
            });
        }

        [Fact]
        public void PayTableCountsTransactionsAcrossRestarts()
        {
            FiscalService = ServiceHost.StartStandIn("FiscalService", "FiscalService", FiscalPort);
            ServiceHost service = StartService();
            string folder = service.Folder;
            using (Terminal t = service.Connect())
            {
                t.Send("logondevice", "mpeccorecomponent", "T1", new { devicetype = "CashRegister" });
                Assert.Equal(0, (int)t.Send("componentavailable", "mpeccorecomponent", "T1", new { component = "efsta" })["state"]);
                // On a new data folder, numbering starts at 1. The transaction number, the
                // sequence number and the last part of the fiscal number go up together.
                for (int n = 1; n <= 2; n++)
                {
                    JObject response = PayTable(t, "12.5", "12.5");
                    Assert.Equal(0, (int)response["state"]);
                    Assert.Equal(n.ToString(), (string)response["data"]["efstatransactionno"]);
                    Assert.Equal(n.ToString(), (string)response["data"]["efstasequenceno"]);
                    Assert.Equal($"L1/T1/{n}", (string)response["data"]["efstafiscalno"]);
                    Assert.Equal(12, ((string)response["data"]["efstafiscallabel"]).Length);
                    // An accepted receipt gives an empty error code rather than leaving it out.
                    Assert.Equal("", (string)response["data"]["efstaerrorcode"]);
                }
            }
            // The folder is kept and passed to the next start, so the count has to continue from
            // what was stored.
            service.Stop();

            using (service = StartService(folder))
            using (Terminal t = service.Connect())
            {
                t.Send("logondevice", "mpeccorecomponent", "T1", new { devicetype = "CashRegister" });
                // Two sales before the restart give 3 here, so the counter is not kept only in
                // memory.
                Assert.Equal("3", (string)PayTable(t, "12.5", "12.5")["data"]["efstatransactionno"]);

                // Paying 10 against 12.5 is rejected with state 3. The data carries the fiscal
                // service's E104 and its user message.
                JObject rejected = PayTable(t, "12.5", "10");
                Assert.Equal(3, (int)rejected["state"]);
                Assert.Equal("E104", (string)rejected["data"]["efstaerrorcode"]);
                Assert.Contains("do not add up", (string)rejected["data"]["usermessage"]);
            }
        }

        [Fact]
        public void PayTableSendsNoReceiptThatItCannotBuildOrNumber()
        {
            FiscalService = ServiceHost.StartStandIn("FiscalService", "FiscalService", FiscalPort);
            using (ServiceHost service = StartService())
            using (Terminal t = service.Connect())
            {
                t.Send("logondevice", "mpeccorecomponent", "T1", new { devicetype = "CashRegister" });
                // A tax array of plain numbers cannot be built into a receipt. State 3 with empty
                // data shows that nothing was numbered or sent.
                JObject badtaxes = PayTable(t, "12.5", "12.5", new[] { 1 });
                Assert.Equal(3, (int)badtaxes["state"]);
                Assert.Empty((JObject)badtaxes["data"]);

                // With SQL Server gone, no transaction number can be drawn, so no receipt is sent
                // either.
                SqlServer.Kill();
                SqlServer.WaitForExit();
                JObject nonumber = PayTable(t, "12.5", "12.5");
                Assert.Equal(3, (int)nonumber["state"]);
                Assert.Empty((JObject)nonumber["data"]);
            }
        }

        [Fact]
        public void ComponentsLoadWhateverTheCaseOfTheirNameAndASpaceInTheirType()
        {
            FiscalService = ServiceHost.StartStandIn("FiscalService", "FiscalService", FiscalPort);
            // Renames the efsta section and element to upper case and adds a copy named efsta2,
            // whose section type has a space after the comma. Both must load.
            using (ServiceHost service = StartService(configure: config =>
            {
                XElement section = config.Descendants("section").Single(e => (string)e.Attribute("name") == "efsta");
                section.SetAttributeValue("name", "EFSTA");
                section.AddAfterSelf(new XElement("section", new XAttribute("name", "efsta2"), new XAttribute("type", "EFSTAComponent.Configuration, EFSTAComponent")));
                XElement efsta = config.Descendants("efsta").Single();
                efsta.Name = "EFSTA";
                efsta.AddAfterSelf(new XElement(efsta) { Name = "efsta2" });
            }))
            using (Terminal t = service.Connect())
            {
                t.Send("logondevice", "mpeccorecomponent", "T1", new { devicetype = "CashRegister" });
                Assert.Equal(0, (int)t.Send("componentavailable", "mpeccorecomponent", "T1", new { component = "EFSTA" })["state"]);
                Assert.Equal(0, (int)t.Send("componentavailable", "mpeccorecomponent", "T1", new { component = "efsta2" })["state"]);
            }
        }

        [Fact]
        public void WithoutTheFiscalServiceTheComponentStaysOffline()
        {
            using (ServiceHost service = StartService())
            using (Terminal t = service.Connect())
            {
                t.Send("logondevice", "mpeccorecomponent", "T1", new { devicetype = "CashRegister" });
                // Without the fiscal service, the component answers 1, and PayTable is refused
                // with 4, the same code an unknown component gets.
                Assert.Equal(1, (int)t.Send("componentavailable", "mpeccorecomponent", "T1", new { component = "efsta" })["state"]);
                Assert.Equal(4, (int)PayTable(t, "12.5", "12.5")["state"]);
            }
        }

        public void Dispose()
        {
            SqlServer.Kill();
            FiscalService?.Kill();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
