/*
 * Contract for a signature device: set it up from configuration, sign a SignatureData, and expose
 * its provider, algorithm id, serial and certificate data.
 */
namespace RKSComponent.Signature
{
    public interface ISignatureDevice
    {
        bool Initialize(Configuration configration);
        void Sign(SignatureData data);
        string CertificateServiceProvider { get; set; }
        string CashregisterAlgId { get; set; }
        string CertificateSerialnumber { get; set; }
        string GetUserCertificateData();
        string GetRootCertificateData();
    }
}
