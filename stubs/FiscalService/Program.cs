// Stand-in for the fiscal REST service that EFSTAComponent posts its receipts to: plain HTTP on
// 127.0.0.1 and the port given as the first argument. GET /state answers a status text; a POST
// of a Tra/ESR receipt is checked and answered with a TraC reply whose values come from it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace FiscalService
{
    public class Program
    {
        private static int SequenceNumber;

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Fiscal service stand-in on 127.0.0.1:{args[0]}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/state")
                {
                    answer = $"Fiscal service stand-in ready, {SequenceNumber} receipts accepted.";
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        answer = Register(reader.ReadToEnd());
                    }
                    context.Response.ContentType = "application/xml";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = "not found";
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string Register(string receipt)
        {
            XmlDocument request = new XmlDocument();
            try
            {
                request.LoadXml(receipt);
            }
            catch (XmlException ex)
            {
                return Reply("BAD", "E100", $"Receipt is not XML: {ex.Message}");
            }
            XmlElement header = request.SelectSingleNode("/Tra/ESR") as XmlElement;
            if (header == null)
            {
                return Reply("BAD", "E101", "No Tra/ESR element.");
            }
            string missing = string.Join(",", new[] { "D", "TL", "TN", "TT", "T" }.Where(a => header.GetAttribute(a).Length == 0));
            if (missing.Length > 0)
            {
                return Reply("BAD", "E102", $"Missing header values: {missing}.");
            }
            double total, paid = 0, tax = 0;
            try
            {
                total = Amount(header.GetAttribute("T"));
                paid = header.SelectNodes("PayA/Pay").Cast<XmlElement>().Sum(p => Amount(p.GetAttribute("Amt")));
                tax = header.SelectNodes("TaxA/Tax").Cast<XmlElement>().Sum(t => Amount(t.GetAttribute("TAmt")));
                // Positions are read for their amounts only: one that is not a number is refused.
                header.SelectNodes("PosA/Pos").Cast<XmlElement>().Sum(p => Amount(p.GetAttribute("Amt")));
            }
            catch (FormatException)
            {
                return Reply("BAD", "E103", "An amount is not a number.");
            }
            if (Math.Abs(total - paid) >= 0.005)
            {
                return Reply("BAD", "E104", $"Payments {Text(paid)} do not add up to the total {Text(total)}.");
            }

            int sequence = ++SequenceNumber;
            string signed = string.Join("|", new[] { "D", "TL", "TN", "TT", "T" }.Select(header.GetAttribute));
            string code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{sequence}|{signed}"))).Substring(0, 12);
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(Reply("OK", null, null));
            XmlElement fis = reply.CreateElement("Fis");
            fis.AppendChild(Tag(reply, "Fiscal", $"{header.GetAttribute("TL")}/{header.GetAttribute("TT")}/{header.GetAttribute("TN")}", code));
            fis.AppendChild(Tag(reply, "TaxId", Text(tax), $"{Text(total - tax)} net"));
            reply.DocumentElement.AppendChild(fis);
            return reply.OuterXml;
        }

        private static double Amount(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Text(double amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static XmlElement Tag(XmlDocument document, string name, string value, string label)
        {
            XmlElement tag = document.CreateElement("Tag");
            tag.SetAttribute("Name", name);
            tag.SetAttribute("Value", value);
            tag.SetAttribute("Label", label);
            return tag;
        }

        private static string Reply(string resultcode, string errorcode, string usermessage)
        {
            XmlDocument reply = new XmlDocument();
            XmlElement root = reply.CreateElement("TraC");
            root.SetAttribute("SQ", SequenceNumber.ToString(CultureInfo.InvariantCulture));
            XmlElement result = reply.CreateElement("Result");
            result.SetAttribute("RC", resultcode);
            if (errorcode != null)
            {
                result.AppendChild(reply.CreateElement("ErrorCode")).InnerText = errorcode;
                result.AppendChild(reply.CreateElement("UserMessage")).InnerText = usermessage;
            }
            root.AppendChild(result);
            reply.AppendChild(root);
            return reply.OuterXml;
        }
    }
}
