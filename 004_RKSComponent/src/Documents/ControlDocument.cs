/*
 * State stored under the "control" discriminator: turnover total, last chain value, next receipt
 * number, first failed receipt id and a sealed flag. EmbeddedReceipt is marked BsonIgnore and
 * exists only in memory.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace RKSComponent.Documents
{
    [BsonIgnoreExtraElements]
    [BsonDiscriminator("control")]
    public class ControlDocument : RKSDocument
    {
        [BsonElement("turnovercount")]
        [BsonDefaultValue(0)]
        public ulong TurnoverCount { get; set; }

        [BsonElement("lastchainvalue")]
        [BsonDefaultValue(0)]
        public string LastChainValue { get; set; }

        /// <summary>
        /// Starts at 1 both in code and as the BSON default, so a new object and a stored document
        /// lacking the element agree.
        /// </summary>
        [BsonElement("nextreceiptno")]
        [BsonDefaultValue(1)]
        public ulong NextReceiptNo { get; set; } = 1;

        [BsonElement("firstfailedreceiptid")]
        [BsonDefaultValue(0)]
        public ulong FirstFailedReceiptId { get; set; }

        [BsonElement("dbsealed")]
        [BsonDefaultValue(false)]
        public bool DatabaseSealed { get; set; }

        [BsonIgnore]
        public BsonDocument EmbeddedReceipt { get; set; }
    }
}
