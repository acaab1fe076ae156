using EFSTAComponent;
using System;
using System.Globalization;
using System.Xml;
using Xunit;

namespace BrameTia.Tests
{
    /// <summary>
    /// The receipt XML that EFSTA posts and the reply that it reads.
    /// </summary>
    public class EFSTARulesTests
    {
        /// <summary>
        /// The header values are fixed and go into the XML unchanged; only the three JSON arrays
        /// vary.
        /// </summary>
        private static XmlDocument Create(string orders, string pays, string taxes)
        {
            TransactionDocument doc = new TransactionDocument
            {
                Timestamp = "2026-12-13T10:00:00+01:00", TransactionLocation = "L1", TerminalId = "T1",
                TableAmount = "11.9", TransactionNumber = "7", Orders = orders, Pays = pays, Taxes = taxes
            };
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(doc.Create());
            return xml;
        }

        [Fact]
        public void CreateMapsHeaderPositionsPaysAndTaxes()
        {
            // The JSON uses unquoted keys and single quotes.
            XmlDocument xml = Create("[{id:1,plu:100,name:'Beer',taxid:2,pretaxamount:11.9}]", "[{name:'Cash',amount:11.9}]", "[{id:2,percent:25,tax:2.5,pretaxamount:12.5}]");

            XmlElement esr = (XmlElement)xml.SelectSingleNode("/Tra/ESR");
            // The header attributes hold the timestamp (D), location (TL), transaction number
            // (TN), terminal (TT) and table amount (T).
            Assert.Equal("2026-12-13T10:00:00+01:00|L1|7|T1|11.9", string.Join("|", esr.GetAttribute("D"), esr.GetAttribute("TL"), esr.GetAttribute("TN"), esr.GetAttribute("TT"), esr.GetAttribute("T")));
            XmlElement pos = (XmlElement)esr.SelectSingleNode("PosA/Pos");
            Assert.Equal("1|100|Beer|2|11.9", string.Join("|", pos.GetAttribute("PN"), pos.GetAttribute("IN"), pos.GetAttribute("Dsc"), pos.GetAttribute("TaxG"), pos.GetAttribute("Amt")));
            XmlElement pay = (XmlElement)esr.SelectSingleNode("PayA/Pay");
            Assert.Equal("Cash|11.9", pay.GetAttribute("Desc") + "|" + pay.GetAttribute("Amt"));
            XmlElement tax = (XmlElement)esr.SelectSingleNode("TaxA/Tax");
            Assert.Equal("2|25|2.5|12.5", string.Join("|", tax.GetAttribute("TaxG"), tax.GetAttribute("Prc"), tax.GetAttribute("TAmt"), tax.GetAttribute("Amt")));
            // Net is pretaxamount minus tax: 12.5 - 2.5 = 10.
            Assert.Equal("10", tax.GetAttribute("Net"));
        }

        [Fact]
        public void MissingKeysAreSentAsZeroAndABadArrayOrItemThrows()
        {
            XmlDocument xml = Create("[{id:1}]", "[{name:'Cash',amount:11.9}]", "[{id:2,percent:25,tax:2.5,pretaxamount:12.5}]");
            // A missing name becomes Dsc "0"; it neither throws nor gives an empty attribute.
            Assert.Equal("0", ((XmlElement)xml.SelectSingleNode("/Tra/ESR/PosA/Pos")).GetAttribute("Dsc"));

            Assert.ThrowsAny<Exception>(() => Create("[{id:1}]", "not json", "[{id:2,percent:25,tax:2.5,pretaxamount:12.5}]"));
            // Unlike a missing key, text that is not JSON or an array item that is not an object
            // throws.
            Assert.ThrowsAny<Exception>(() => Create("[{id:1}]", "[{name:'Cash',amount:11.9}]", "[1]"));
        }

        [Fact]
        public void NetIsWrittenWithAPointAndNoRoundingDigits()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, but Net must still come out with a
            // point.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XmlDocument xml = Create("[]", "[]", "[{id:1,percent:12,tax:1.1,pretaxamount:10.3},{id:2,percent:25,tax:2.4,pretaxamount:12.5}]");
                XmlNodeList taxes = xml.SelectNodes("/Tra/ESR/TaxA/Tax");
                // 10.3 - 1.1 in double arithmetic is 9.200000000000001, and 12.5 - 2.4 is 10.1, so
                // the first value shows the rounding noise is dropped.
                Assert.Equal("9.2|10.1", ((XmlElement)taxes[0]).GetAttribute("Net") + "|" + ((XmlElement)taxes[1]).GetAttribute("Net"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ResponseDocumentReadsAcceptedAndRejectedReplies()
        {
            ResponseDocument ok = new ResponseDocument();
            // A Tag named Fiscal gives the fiscal id and label, and a Tag named TaxId gives the
            // tax id. GetFiscalData joins Value and Label with a colon.
            Assert.True(ok.SetContent("<TraC SQ=\"4\"><Result RC=\"OK\"/><Fis><Tag Name=\"Fiscal\" Value=\"F1\" Label=\"AB\"/><Tag Name=\"TaxId\" Value=\"1.90\" Label=\"10.00 net\"/></Fis></TraC>"));
            Assert.True(ok.IsResultOk());
            Assert.Equal("4", ok.GetSequenceNumber());
            Assert.Equal("F1|AB|1.90", ok.GetFiscalId() + "|" + ok.GetFiscalLabel() + "|" + ok.GetTaxId());
            // Fields that are absent read as empty strings, not null.
            Assert.Equal("", ok.GetErrorCode());
            Assert.Equal("F1:AB", ok.GetFiscalData()["Fiscal"]);

            ResponseDocument bad = new ResponseDocument();
            Assert.True(bad.SetContent("<TraC SQ=\"4\"><Result RC=\"BAD\"><ErrorCode>E104</ErrorCode><UserMessage>Sum</UserMessage></Result></TraC>"));
            Assert.False(bad.IsResultOk());
            Assert.True(bad.IsResultBad());
            Assert.Equal("E104|Sum", bad.GetErrorCode() + "|" + bad.GetUserMessage());
            Assert.Equal("", bad.GetFiscalId());

            // Content that is not XML makes SetContent return false instead of throwing.
            Assert.False(new ResponseDocument().SetContent("not xml"));
        }
    }
}
