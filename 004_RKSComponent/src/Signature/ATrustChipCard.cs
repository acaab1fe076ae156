/*
 * Signs receipts with a smart card reached through a PC/SC reader. Initialize loads the root
 * certificate file, checks the AES key, opens the configured reader and reads the card's
 * certificate and serial; the card members rely on it. CreateReceipt and CreateStartReceipt fill a
 * SignatureData with register data, taxes, an encrypted turnover counter and a chain value, then
 * call Sign. Sign asks IsDeviceAvailable every time, which reconnects after a card was removed and
 * reinserted. When no card signs, the receipt gets a fixed failure text and serial "0".
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cashregister.Smartcard;
using BrameTia.Encoder;
using PCSC;
using PCSC.Exceptions;
using PCSC.Iso7816;

namespace RKSComponent.Signature
{
    public class ATrustChipCard : ISignatureDevice
    {
        /// <summary>
        /// Shared with CardReader; IsDeviceAvailable replaces the context and reader together.
        /// </summary>
        private SCardContext CardContext = new SCardContext();

        private IsoReader  CardReader;

        ICashRegisterSmartCard SmartCard;

        public string CertificateServiceProvider { get; set; }

        public string AESKey { get; set; }

        X509Certificate2 UserCertificate { get; set; }

        X509Certificate2 RootCertificate { get; set; }

        public bool SignWithoutSelection { get; set; }

        public string SignaturePIN { get; set; }

        /// <summary>
        /// Set when the reader reports an empty slot or a status query throws; the next status
        /// check that shows a card then reconnects fully.
        /// </summary>
        private Boolean WasAbsent { get; set; }

        public string CashregisterAlgId { get; set; } = "R1";

        public string CertificateSerialnumber { get; set; } = "0";

        private const string RootCertificateName = "A-Trust-Registrierkasse-CA.cer";

        public ATrustChipCard()
        {

        }

        public bool Initialize(Configuration configuration)
        {
            try
            {
                // Relative name, so the file is looked up from the process working directory.
                RootCertificate = new X509Certificate2(RootCertificateName);

                // The key must decode from Base64 to 32 bytes. Text that is not Base64 throws
                // instead and reaches the general handler, which also returns false.
                if (Convert.FromBase64String(configuration.AESKey).Length != 32)
                {
                    Log.Error("Wrong lenght of AES Key.");
                    return false;
                }
                else
                {
                    AESKey = configuration.AESKey;
                }
                SignaturePIN = configuration.SignaturePIN;
                CertificateServiceProvider = configuration.CertificateServiceProvider;

                CardContext.Establish(SCardScope.System); // use System scope it is visible for every user logged in or running as service

                String[] readers = CardContext.GetReaders();
                if (readers.Length == 0)
                {
                    Log.Info("No connected cardreaders found");
                    return false;
                }
                foreach (var r in readers)
                {
                    Log.Info($"{r} available.");
                }

                Log.Info($"Try to enable cardreader: {configuration.CardReaderName}");

                // An exception from opening this reader or reading the card below ends Initialize
                // with false.
                CardReader = new IsoReader(CardContext, configuration.CardReaderName, SCardShareMode.Shared, SCardProtocol.Any, true);

                SmartCard = CashRegisterSmartCardFactory.createInstance(CardReader);

                // The serial is written into signed receipts; the user certificate is returned by
                // GetUserCertificateData.
                CertificateSerialnumber = SmartCard.readCertificateSerialHex();
                UserCertificate = SmartCard.readCertificate();

                Log.Info($"Cardreader: {configuration.CardReaderName} enabled.");
            }
            catch (CryptographicException ex)
            {
                Log.Error($"{ex.Source}: {ex.Message} : {RootCertificateName}");

                return false;
            }

            catch (Exception ex)
            {
                Log.Error($"{ex.Source}: {ex.Message}");
                return false;
            }

            return true;
        }


        public SignatureData CreateReceipt(ReceiptTax taxes, string turnoverdata, string cashregister, string receiptno , string chainvalue)
        {
            SignatureData data = new SignatureData();

            data.CashregisterAlgId              = CashregisterAlgId;
            data.CertificateServiceProvider     = CertificateServiceProvider;
            data.Cashregister                   = cashregister;
            data.ReceiptNo                      = receiptno;
            data.SetTimestamp();
            data.SetTaxRates(taxes);


            // "TRA" and "STO" are stored as the Base64 of their own text, not as an encrypted
            // counter.
            if ((turnoverdata == "TRA") || (turnoverdata == "STO"))
            {
                data.TurnoverCount = Convert.ToBase64String(Encoding.UTF8.GetBytes(turnoverdata));
            }
            else
            {
                ulong amount = 0;
                // Text that does not parse leaves amount at 0, so "abc" encrypts a zero counter
                // while "12345" encrypts 12345, keyed by AESKey with an IV tied to register and
                // receipt number.
                ulong.TryParse(turnoverdata, out amount);
                data.TurnoverCount = data.EncryptTurnover(amount, AESKey, cashregister, receiptno);
            }

            data.LastChainValue = chainvalue;

            // Sign also builds JWSPayload, so the returned data is complete even when the card
            // fails.
            Sign(data);
            return data;
        }


        /// <summary>
        /// Builds receipt number 1 with zero turnover and a chain value hashed from the register
        /// id. On an exception the partly filled data is returned instead of thrown.
        /// </summary>
        public SignatureData CreateStartReceipt(string cashregister)
        {
            SignatureData data = new SignatureData();
            try
            {
                ReceiptTax taxes = new ReceiptTax();
                data.CashregisterAlgId = CashregisterAlgId;
                data.CertificateServiceProvider = CertificateServiceProvider;
                data.Cashregister = cashregister;
                data.ReceiptNo = "1";
                data.SetTimestamp();
                // A new ReceiptTax has all rates zero, so every rate becomes "0,00".
                data.SetTaxRates(taxes);
                data.TurnoverCount = data.EncryptTurnover(0, AESKey, cashregister, "1");
                data.SetStartReceiptChainValue();

                Sign(data);
                return data;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Source}: {ex.Message}");
                return data;
            }
        }

        /// <summary>
        /// Every path sets Signature, CertificateSerial and JWSPayload. CertificateSerial must be
        /// set before GetSignatureHash because the payload text includes it.
        /// </summary>
        public void Sign(SignatureData signaturedata)
        {
            try
            {
                if (IsDeviceAvailable() == false)
                {
                    Log.Error("signaturedevice not available");
                    // Serial "0" marks a receipt signed without the device; the payload still
                    // carries the receipt.
                    signaturedata.Signature = signaturedata.NoSignatureDeviceText();
                    // Serial "0" marks a receipt signed without the device; the payload still
                    // carries the receipt.
                    signaturedata.CertificateSerial = "0";
                    // Called only to set JWSPayload; the returned hash is not used.
                    signaturedata.GetSignatureHash();
                }
                else
                {
                    signaturedata.CertificateSerial = CertificateSerialnumber;
                    byte[] hash = signaturedata.GetSignatureHash();
                    // The card signs the 32-byte SHA-256 of "header.payload" using the PIN; the
                    // result is Base64Url-encoded to fit the compact JWS form.
                    byte[] signature = SmartCard.sign(SignaturePIN, hash);
                    signaturedata.Signature = Base64Url.EncodeTo(signature);
                }
            }
            catch (Exception ex)
            {
                // Any signing failure falls back to the same unsigned form as an absent device.
                Log.Error($"sign {ex.Message}");
                signaturedata.Signature = signaturedata.NoSignatureDeviceText();
                signaturedata.CertificateSerial = "0";
                signaturedata.GetSignatureHash();
            }
        }

        static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Requires Initialize to have created CardReader, since its name is read outside the try.
        /// Returns true only when the reader reports a card present.
        /// </summary>
        public bool IsDeviceAvailable()
        {
            string reader = CardReader.ReaderName;

            try
            {
                SCRState status = CardContext.GetReaderStatus(CardReader.ReaderName).EventState;
                if (status.HasFlag(SCRState.Present))
                {
                    // After a removal the old context and reader are discarded and rebuilt, and
                    // serial and certificate are read again, so a replaced card signs under its
                    // own certificate.
                    if (WasAbsent)
                    {
                        CardContext.Cancel();
                        CardContext.Release();
                        CardContext.Dispose();

                        CardContext = new SCardContext();
                        CardContext.Establish(SCardScope.System); // use System scope it is visible for every user logged in or running as service
                        CardReader.Dispose();
                        CardReader = new IsoReader(CardContext, reader, SCardShareMode.Shared, SCardProtocol.Any, true);

                        SmartCard = CashRegisterSmartCardFactory.createInstance(CardReader);

                        CertificateSerialnumber = SmartCard.readCertificateSerialHex();
                        UserCertificate = SmartCard.readCertificate();
                        
                    }
                    WasAbsent = false;
                    return true;
                }
                
                // Only the Empty state marks the card as gone; other states without Present just
                // return false.
                if(status.HasFlag(SCRState.Empty))
                {
                    WasAbsent = true;
                }

                return false; // Card not present
            }
            catch (Exception ex)
            {
                Log.Error($"Cardreader device removed. {ex.Message}");
                WasAbsent = true;
                // The context is reestablished so later status queries can work, and WasAbsent
                // forces a full reconnect once a card is seen.
                CardContext.ReEstablish();

                return false;
            }
        }


        public string GetUserCertificateData()
        {
            // Empty until Initialize or a reconnect has read the card's certificate.
            if (UserCertificate == null)
            {
                return "";
            }
         

            // Base64 of the certificate's DER bytes.
            return Convert.ToBase64String(UserCertificate.GetRawCertData());
        }

        public string GetRootCertificateData()
        {
            // Empty if the root certificate file was never loaded.
            if (RootCertificate == null)
            {
                return "";
            }

            return Convert.ToBase64String(RootCertificate.GetRawCertData());
        }
    }
}
