/*
 * Stored receipt: its type name, number, raw data, the three JWS parts, certificate serial,
 * machine code and a content document. ReceiptType holds an enum name as a string, so comparisons
 * elsewhere use ReceiptTypes.X.ToString(). Content is the document DataCaptureProtocol copies into
 * the export under "orders".
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace RKSComponent.Documents
{
    [BsonIgnoreExtraElements]
    [BsonDiscriminator("receipt")]
    public class ReceiptDocument : RKSDocument
    {
        public enum ReceiptTypes
        {
            Start,
            Pay,
            Void,
            TraineePay,
            TraineeVoid,
            Monthly,
            Yearly,
            Control,
            Backup,
            Collective,
            End
        }

        /// <summary>
        /// Exists only in memory; BsonIgnore keeps it out of the stored document.
        /// </summary>
        [BsonIgnore]    
        public string OCRCode { get; set; }

        public ReceiptDocument(ReceiptTypes receipttype)
        {
            ReceiptType = receipttype.ToString();
        }

        /// <summary>
        /// Leaves ReceiptType null until it is set or read from a stored document.
        /// </summary>
        public ReceiptDocument()
        {

        }

        /// <summary>
        /// Holds the enum name, such as "Pay", not its number.
        /// </summary>
        [BsonElement("receipttype")]
        public string ReceiptType { get; set; }

        /// <summary>
        /// Kept as ulong here; the export converts it to a double.
        /// </summary>
        [BsonElement("receiptno")]
        public ulong ReceiptNo { get; set; }   


        [BsonElement("receiptdata")]
        [BsonDefaultValue("")]
        public string ReceiptData { get; set; }

        [BsonElement("jwsheader")]
        [BsonDefaultValue("")]
        public string JWSHeader { get; set; }   

        [BsonElement("jwspayload")]
        [BsonDefaultValue("")]
        public string JWSPayload { get; set; }

        [BsonElement("signature")]
        [BsonDefaultValue("")]
        public string Signature { get; set; }

        [BsonElement("certificateserialno")]
        [BsonDefaultValue("")]
        public string CertificateSerialNo { get; set; }

        [BsonElement("machinecode")]
        [BsonDefaultValue("")]
        public string MachineCode { get; set; }

        [BsonElement("content")]
        [BsonDefaultValue("")]
        public BsonDocument Content { get; set; }
    }
}
