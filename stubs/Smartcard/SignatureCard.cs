// Stands in for the card maker's Cashregister.Smartcard library (ICashRegisterSmartCard,
// CashRegisterSmartCardFactory): the signature card in the virtual PC/SC reader. The card holds
// a PIN, an EC P-256 key and its certificate (see signaturecard.pem); it answers the certificate
// and its serial, checks the PIN and signs a given hash with ES256 (r||s, 64 bytes).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PCSC.Iso7816;

namespace Cashregister.Smartcard
{
    public interface ICashRegisterSmartCard
    {
        string readCertificateSerialHex();

        X509Certificate2 readCertificate();

        byte[] sign(string pin, byte[] hash);
    }

    public static class CashRegisterSmartCardFactory
    {
        public static ICashRegisterSmartCard createInstance(IsoReader reader)
        {
            return new SignatureCard(reader);
        }
    }

    internal class SignatureCard : ICashRegisterSmartCard
    {
        private const string PinPrefix = "PIN=";

        private IsoReader Reader;

        internal SignatureCard(IsoReader reader)
        {
            Reader = reader;
            // Reading the card once here fails as the real library does when no card answers.
            ReadCard();
        }

        public string readCertificateSerialHex()
        {
            return ReadCard().SerialNumber;
        }

        public X509Certificate2 readCertificate()
        {
            return new X509Certificate2(ReadCard().RawData);
        }

        public byte[] sign(string pin, byte[] hash)
        {
            string text = File.ReadAllText(Reader.CardFile);
            if (pin != ReadPin(text))
            {
                throw new CryptographicException("Signature card: wrong PIN.");
            }
            using (X509Certificate2 card = X509Certificate2.CreateFromPem(text, text))
            using (ECDsa key = card.GetECDsaPrivateKey())
            {
                return key.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
        }

        private X509Certificate2 ReadCard()
        {
            return X509Certificate2.CreateFromPem(File.ReadAllText(Reader.CardFile));
        }

        private static string ReadPin(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                if (line.StartsWith(PinPrefix))
                {
                    return line.Substring(PinPrefix.Length).Trim();
                }
            }
            return null;
        }
    }
}
