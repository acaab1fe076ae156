/*
 * Collects signed receipts into two in-memory BSON documents and writes them out as JSON. The
 * first document holds a "Belege-Gruppe" array of groups. Each group pairs a certificate and an
 * issuer list with a "Belege-kompakt" array of compact JWS strings. The second document lists pay
 * and void receipts with their content, under a company name and a creation time. Callers get a
 * group array from CreateReceiptGroup and hand it back to AddReceipt, so each receipt lands in the
 * group created for its certificate.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using RKSComponent.Documents;
using System;
using System.IO;

namespace RKSComponent
{
    public class DataCaptureProtocol
    {
        BsonDocument Document = new BsonDocument();
        BsonArray ReceiptGroups = new BsonArray();
        /// <summary>
        /// Compact array of the group the constructor creates with an empty certificate and issuer;
        /// AddBadReceipt appends here.
        /// </summary>
        BsonArray BadReceipts;

        BsonDocument ReceiptExportDocument = new BsonDocument();
        BsonArray ReceiptExportGroups = new BsonArray();

        public string ExceptionMessage { get; set; } = "";

        public BsonArray ReceiptGroup;

        public DataCaptureProtocol(string companyname)
        {
            Document.Add("Belege-Gruppe", ReceiptGroups);

            // Created before any other group, so this group is always the first entry of
            // "Belege-Gruppe".
            BadReceipts = CreateReceiptGroup("", "");

            ReceiptExportDocument.Add("company", new BsonString(companyname));
            ReceiptExportDocument.Add("timestamp", new BsonDateTime(DateTime.Now));
            ReceiptExportDocument.Add("receipts", ReceiptExportGroups);
        }

        public BsonArray CreateReceiptGroup(string certificate , string issuer)
        {
            BsonDocument group = new BsonDocument();
            BsonDocument certificatedocument = new BsonDocument(new BsonElement("Signaturzertifikat", certificate));
            group.AddRange(certificatedocument);

            // Issuer is saved within signature provider
            BsonArray signatureprovider = new BsonArray();
            // An empty issuer leaves "Zertifizierungsstellen" as an empty array; the element is
            // still written.
            if (issuer.Length > 0)
            {
                signatureprovider.Add(issuer);
            }
            group.Add("Zertifizierungsstellen",signatureprovider);

            BsonArray receiptgroup = new BsonArray();
            group.Add("Belege-kompakt", receiptgroup);

            // The group joins the document at once, and the returned inner array stays live, so
            // receipts added to it later appear in the output.
            ReceiptGroups.Add(group);
            return receiptgroup;
        }

        public void AddReceiptToExport(ReceiptDocument doc)
        {
            if ((doc.ReceiptType != ReceiptDocument.ReceiptTypes.Pay.ToString()) &&
                (doc.ReceiptType != ReceiptDocument.ReceiptTypes.Void.ToString()))
            {
                return;         // only export pay and void repceipts
            }
            // ReceiptNo is stored as a BSON double here rather than as its unsigned value.
            BsonDocument group = new BsonDocument
            {
                { "receiptno", (double)doc.ReceiptNo },
                { "timestamp", doc.Timestamp },
            };
            group.Add("orders", doc.Content);
            ReceiptExportGroups.Add(group);
        }

        public void AddBadReceipt(ReceiptDocument doc)
        {
            // Stored as compact JWS: header, payload and signature joined by dots.
            BadReceipts.Add(string.Format("{0}.{1}.{2}", doc.JWSHeader, doc.JWSPayload, doc.Signature));
        }

        public void AddReceipt(BsonArray receiptgroup,ReceiptDocument doc)
        {
            receiptgroup.Add(string.Format("{0}.{1}.{2}", doc.JWSHeader, doc.JWSPayload, doc.Signature));
        }

        public bool ExportToFile(string depexportpath,string receiptexportpath)
        {
            try
            {
                // CreateText overwrites existing files. If the second write fails, the first file
                // is already written, the message is kept in ExceptionMessage and false is
                // returned.
                using (StreamWriter writer = File.CreateText(depexportpath))
                {
                    writer.Write(Document.ToJson());
                }
                using (StreamWriter writer = File.CreateText(receiptexportpath))
                {
                    writer.Write(ReceiptExportDocument.ToJson());
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Indented JSON of the receipt-group document only; the export document is not included.
        /// </summary>
        public string Json()
        {
            JsonWriterSettings settings = new JsonWriterSettings();
            settings.Indent = true;

            return Document.ToJson(settings);
        }
    }
}
