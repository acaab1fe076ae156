using System;
using System.Globalization;
using System.Xml;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace EFSTAComponent
{
    /// <summary>
    /// Builds the Tra/ESR request XML. Create fills the document in place, so each instance should
    /// be created once per receipt.
    /// </summary>
    public class TransactionDocument
    {
        public String Orders { get; set; }
        public String Taxes { get; set; }
        public String Pays { get; set; }

        public String Timestamp { get; set; }
        public String TransactionLocation { get; set; }
        public String TerminalId { get; set; }
        public String TableAmount { get; set; }
        public String TransactionNumber { get; set; }

        private XmlDocument Document = new XmlDocument();

        /// <summary>
        /// The PosA, PayA and TaxA containers exist from construction onward, so empty arrays still
        /// produce the empty elements.
        /// </summary>
        public TransactionDocument()
        {
            //define document
            XmlNode root = Document.CreateElement("Tra");
            Document.AppendChild(root);

            XmlNode transactionnode = Document.CreateElement("ESR");
            root.AppendChild(transactionnode);

            //define positions
            XmlNode positions = Document.CreateElement("PosA");
            transactionnode.AppendChild(positions);

            //define payments
            positions = Document.CreateElement("PayA");
            transactionnode.AppendChild(positions);

            //define taxes
            positions = Document.CreateElement("TaxA");
            transactionnode.AppendChild(positions);
        }

        /// <summary>
        /// Header attributes are set before parsing the arrays. A bad JSON array or item throws, so
        /// no partly filled XML is returned and sent.
        /// </summary>
        public String Create()
        {
            //create transaction header
            XmlElement queryelement = (Document.DocumentElement.SelectSingleNode("//Tra/ESR") as XmlElement);
            // A null property value may make SetAttribute fail. That happens outside the try
            // block, so it escapes to the caller.
            queryelement.SetAttribute("D", Timestamp);
            queryelement.SetAttribute("TL", TransactionLocation);
            queryelement.SetAttribute("TN", TransactionNumber);
            queryelement.SetAttribute("TT", TerminalId);
            queryelement.SetAttribute("T", TableAmount);

            try
            {
                //parse positions to xml elements
                var bson_positions = BsonSerializer.Deserialize<BsonArray>(Orders);
                var positions = (Document.DocumentElement.SelectSingleNode("//Tra/ESR/PosA") as XmlElement);
                // Each array item must be a document. Any other value throws an invalid cast to the
                // caller.
                foreach (BsonDocument pos in bson_positions)
                {
                    //create pos element
                    XmlElement position = Document.CreateElement("Pos");
                    // A missing key gives 0 instead of failing, so an absent field is sent as "0".
                    position.SetAttribute("PN", pos.GetValue("id", 0).ToString());
                    position.SetAttribute("IN", pos.GetValue("plu", 0).ToString());
                    position.SetAttribute("Dsc", pos.GetValue("name", 0).ToString());
                    position.SetAttribute("TaxG", pos.GetValue("taxid", 0).ToString());
                    position.SetAttribute("Amt", pos.GetValue("pretaxamount", 0).ToString());
                    //attach to xml document
                    positions.AppendChild(position);
                }

                //parse pays to xml elements
                var bson_pays = BsonSerializer.Deserialize<BsonArray>(Pays);
                var pays = (Document.DocumentElement.SelectSingleNode("//Tra/ESR/PayA") as XmlElement);
                foreach (BsonDocument pay in bson_pays)
                {
                    //create pay element
                    XmlElement pay_element = Document.CreateElement("Pay");
                    pay_element.SetAttribute("Desc", pay.GetValue("name", 0).ToString());
                    pay_element.SetAttribute("Amt", pay.GetValue("amount", 0).ToString());
                    //attach to xml document
                    pays.AppendChild(pay_element);
                }

                //parse taxes to xml elements
                var bson_taxes = BsonSerializer.Deserialize<BsonArray>(Taxes);
                var taxes = (Document.DocumentElement.SelectSingleNode("//Tra/ESR/TaxA") as XmlElement);
                foreach (BsonDocument tax in bson_taxes)
                {
                    //create tax element
                    XmlElement tax_element = Document.CreateElement("Tax");
                    tax_element.SetAttribute("TaxG", tax.GetValue("id", 0).ToString());
                    tax_element.SetAttribute("Prc", tax.GetValue("percent", 0).ToString());
                    tax_element.SetAttribute("TAmt", tax.GetValue("tax", 0).ToString());
                    var tax_amount = tax.GetValue("tax", 0).ToDecimal();
                    tax_element.SetAttribute("Amt", tax.GetValue("pretaxamount", 0).ToString());
                    // Net is the gross amount minus the tax. For example, pretaxamount 11.9 and
                    // tax 1.9 give Net 10. Decimal arithmetic adds no rounding digits.
                    var net_amount = tax.GetValue("pretaxamount", 0).ToDecimal() - tax_amount;
                    // Formats with a decimal point whatever the machine's locale; G29 drops
                    // trailing zeros, so 10.0 is written as 10.
                    tax_element.SetAttribute("Net", net_amount.ToString("G29", CultureInfo.InvariantCulture));
                    //attach to xml document
                    taxes.AppendChild(tax_element);
                }
            }
            catch (BsonSerializationException esx)
            {
                // Parse errors go to the console and on to the caller.
                Console.WriteLine(esx.Message);
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
            return Document.OuterXml;
        }
    }
}
