/*
 * Abstract base for stored documents. BsonKnownTypes lets the driver read a stored document back
 * as ControlDocument or ReceiptDocument according to its discriminator.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;

namespace RKSComponent.Documents
{
    [BsonIgnoreExtraElements]
    [BsonDiscriminator("RKSDocument")]
    [BsonKnownTypes(typeof(ControlDocument), typeof(ReceiptDocument))]
    public abstract class RKSDocument 
    {
        public enum DocumentTypes
        {
            /// <summary>
            /// Names match the discriminators "control" and "receipt" of the two derived classes.
            /// </summary>
            control,
            receipt
        }

        public RKSDocument()
        {
            // Local time of construction. With default BsonDateTimeOptions it is stored as UTC and
            // read back with Kind Utc.
            Timestamp = System.DateTime.UtcNow.ToLocalTime();
        }

        /// <summary>
        /// ObjectIdGenerator assigns Key on insert while it is still empty.
        /// </summary>
        [BsonId(IdGenerator = typeof(ObjectIdGenerator))]
        public ObjectId Key { get; set; }

        [BsonElement("timestamp")]
        [BsonDateTimeOptions]
        public System.DateTime Timestamp { get; set; }

        [BsonElement("signaturedevicefailed")]
        [BsonDefaultValue(false)]
        public bool SignatureDeviceFailed { get; set; }

    }
}
