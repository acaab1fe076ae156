/*
 * Wraps the service's XML answer: SetContent parses the text, then the getters read fixed XPath
 * locations under the TraC root. Sequence number and result code throw when their node is missing;
 * the error, message and fiscal getters return empty strings instead.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace EFSTAComponent
{
    public class ResponseDocument
    {
        private XmlDocument Document = new XmlDocument();
        public String GetContent() { return Document.OuterXml; }

        public String GetSequenceNumber() { return Document.SelectSingleNode("/TraC/@SQ").Value; }
        public String GetResultCode() { return Document.SelectSingleNode("/TraC/Result/@RC").Value; }

        /// <summary>
        /// Compares RC exactly, so "ok" in lower case is not OK, and a missing Result node throws
        /// from GetResultCode.
        /// </summary>
        public Boolean IsResultOk() { if (GetResultCode() != "OK") return false; return true; }
        public Boolean IsResultNotRegistered() { if (GetResultCode() != "NO") return false; return true; }
        public Boolean IsResultBad() { if (GetResultCode() != "BAD") return false; return true; }

        public String GetErrorCode()
        {
            // A missing ErrorCode element gives null from SelectSingleNode, and the resulting
            // exception becomes an empty string.
            try
            {
                return Document.SelectSingleNode("/TraC/Result/ErrorCode").InnerText;
            }
            catch (Exception)
            {
                return "";
            }
        }
        public String GetUserMessage()
        {
            try
            {
                return Document.SelectSingleNode("/TraC/Result/UserMessage").InnerText;
            }
            catch (Exception)
            {
                return "";
            }
        }

        public String GetTaxId() { return GetFiscalData("TaxId", "Value"); }
        public String GetTaxIdLabel() { return GetFiscalData("TaxId", "Label"); }
        public String GetFiscalId() { return GetFiscalData("Fiscal", "Value"); }
        public String GetFiscalLabel() { return GetFiscalData("Fiscal", "Label"); }

        private String GetFiscalData(String name, String attribute)
        {
            try
            {
                // Takes the first Tag under Fis with a matching Name, for example "Fiscal" and
                // "Label"; no match yields an empty string.
                return (Document.SelectSingleNode(String.Format("/TraC/Fis/Tag[@Name='{0}']", name)) as XmlElement).GetAttribute(attribute);
            }
            catch (Exception)
            {
                return "";
            }
        }
        public Dictionary<String, String> GetFiscalData()
        {
            Dictionary<String, String> result = new Dictionary<String, String>();
            try
            {
                XmlNodeList list = Document.SelectSingleNode("/TraC/Fis").SelectNodes("Tag");
                foreach (XmlElement node in list)
                {
                    // Stores each Tag as "Value:Label", so Value 12 and Label A give "12:A"; a
                    // duplicate Name throws, returning only entries gathered before it.
                    result.Add(node.GetAttribute("Name"), String.Format("{0}:{1}", node.GetAttribute("Value"), node.GetAttribute("Label")));
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Any load failure returns false instead of throwing, so callers must check it before
        /// reading.
        /// </summary>
        public Boolean SetContent(String content)
        {
            try
            {
                Document.LoadXml(content);
            }
            catch (XmlException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
