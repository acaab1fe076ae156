/*
 * Maps a certificate record to BSON: the user certificate's serial number, the user certificate
 * and the root certificate, each defaulting to an empty string when the stored document lacks it.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace RKSComponent.Documents
{
    [BsonIgnoreExtraElements]
    [BsonDiscriminator("CertificateDocument")]
    [BsonKnownTypes(typeof(CertificateDocument))]
    public class CertificateDocument
    {
        /// <summary>
        /// Same text as the element name of UserCertificateSerialNo, for building queries by field
        /// name.
        /// </summary>
        public const string UserSerialNoFieldName = "usercertificateserialno";
        public CertificateDocument(string usercertificateserial, string usercertificate, string rootcertificate)
        {
            UserCertificateSerialNo = usercertificateserial;
            UserCertificate = usercertificate;
            RootCertificate = rootcertificate;
        }

        [BsonElement("usercertificateserialno")]
        [BsonDefaultValue("")]
        public string UserCertificateSerialNo { get; set; }

        [BsonElement("usercertificate")]
        [BsonDefaultValue("")]
        public string UserCertificate { get; set; }

        [BsonElement("rootcertificate")]
        [BsonDefaultValue("")]
        public string RootCertificate { get; set; }
    }
}
