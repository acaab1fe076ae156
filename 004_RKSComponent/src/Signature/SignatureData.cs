/*
 * Holds the fields of one receipt's machine-readable code and derives its JWS parts, chain values
 * and encoded forms from them. ToString joins the fields with underscores. GetSignatureHash stores
 * that text Base64Url-encoded as JWSPayload and hashes it with the header for signing, so every
 * field must be set first. Chain values, turnover encryption and the OCR and machine codes all
 * work from these same properties.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrameTia.Encoder;
namespace RKSComponent.Signature
{
    public class SignatureData
    {
        public string Cashregister { get; set; }

        public string ReceiptNo { get; set; }

        public string Timestamp { get; private set; }

        public string NormalRate { get; set; }

        public string Discount1Rate { get; set; }

        public string Discount2Rate { get; set; }

        public string NullRate { get; set; }

        public string SpecialRate { get; set; }

        public string TurnoverCount { get; set; }

        public string CertificateSerial { get; set; }

        public string CashregisterAlgId { get; set; } 

        public string CertificateServiceProvider { get; set; }

        /// <summary>
        /// Fixed header {"alg":"ES256"}, Base64Url-encoded, independent of the receipt data.
        /// </summary>
        public string JWSHeader
        {
            get
            {
                return Base64Url.EncodeTo("{\"alg\":\"ES256\"}");
            }
        }

        public string JWSPayload { get; private set; }

        public string Signature { get; set; }

        public string LastChainValue { get; set; }

        /// <summary>
        /// Fixed text, Base64Url-encoded, used as Signature when no device signs.
        /// </summary>
        public string NoSignatureDeviceText()
        {
            return Base64Url.EncodeTo("Sicherheitseinrichtung ausgefallen");
        }

        public string GetMachineCode()
        {
           // The signature is turned from Base64Url back into standard Base64 by
           // Base64Url.EncodeFrom before it is appended.
           return $"{ToString()}_{Base64Url.EncodeFrom(Signature)}";
        }

        /// <summary>
        /// Swaps turnover and chain value for uppercase Base32 forms of their bytes, so that
        /// ToString yields the OCR text, then restores both. The signature is converted the same
        /// way from Base64Url. The properties change during the call, so it must not overlap other
        /// use of the object.
        /// </summary>
        public string GetOCRCode()
        {
            string originalCount = TurnoverCount;
            string originalChainValue = LastChainValue;

            byte[] bytes = Convert.FromBase64String(Base64Url.EncodeFrom(Signature));
            BrameTia.Encoder.Base32Encoder base32Encoder = new Base32Encoder();
            string encryptedSignature = base32Encoder.Encode(bytes).ToUpper();

            bytes = Convert.FromBase64String(TurnoverCount);
            TurnoverCount = base32Encoder.Encode(bytes).ToUpper();

            bytes = Convert.FromBase64String(LastChainValue);
            LastChainValue = base32Encoder.Encode(bytes).ToUpper();
            string result = $"{ToString()}_{encryptedSignature}";

            TurnoverCount = originalCount;
            LastChainValue = originalChainValue;
            return result;
        }

        /// <summary>
        /// The first receipt's chain value is the first 8 bytes of SHA-256 over the register id,
        /// which is the argument or Cashregister when that is empty. Base64 of 8 bytes is always 12
        /// characters.
        /// </summary>
        public void SetStartReceiptChainValue(string cashregister = "")
        {
            string sourcestring = cashregister;
            if (sourcestring.Length == 0)
            {
                sourcestring = Cashregister;
            }
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                byte[] toSign = Encoding.UTF8.GetBytes(sourcestring);
                byte[] hash = sha256.ComputeHash(toSign, 0, toSign.Length);

                LastChainValue = Convert.ToBase64String(hash, 0, 8);
            }
        }


        /// <summary>
        /// First 8 bytes of SHA-256 over "header.payload.signature", as 12 Base64 characters, the
        /// same form SetStartReceiptChainValue produces.
        /// </summary>
        public string CalculateChainValue()
        {
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                byte[] data = Encoding.UTF8.GetBytes($"{JWSHeader}.{JWSPayload}.{Signature}");
                return Convert.ToBase64String(sha256.ComputeHash(data, 0, data.Length), 0, 8);
            }
        }

        /// <summary>
        /// Builds a 16-byte big-endian counter. BitConverter gives 8 bytes, Resize zero-fills to
        /// 16, and on little-endian hosts Reverse moves the value to the end. For example, 1
        /// becomes fifteen zero bytes followed by 0x01.
        /// </summary>
        public string EncryptTurnover(ulong amount, string aeskey, string cashregister, string receiptno)
        {
            byte[] array = BitConverter.GetBytes(amount);

            Array.Resize(ref array, 16);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(array);
            }
            byte[] iv = null;
            using (SHA256Managed sHA256Managed = new SHA256Managed())
            {
                byte[] bytes = Encoding.UTF8.GetBytes($"{cashregister}{receiptno}");
                byte[] array2 = sHA256Managed.ComputeHash(bytes, 0, bytes.Length);
                // The IV is the first 16 bytes of SHA-256 over register id followed by receipt
                // number, so equal pairs always give equal IVs.
                iv = new byte[16];
                Array.Copy(array2, iv, 16);
            }
            using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
            {
                rijndaelManaged.BlockSize = 128;
                rijndaelManaged.KeySize = 128;
                rijndaelManaged.FeedbackSize = 128;
                // CFB with 128-bit feedback and no padding turns the 16 input bytes into 16 output
                // bytes, which are 24 Base64 characters.
                rijndaelManaged.Mode = CipherMode.CFB;
                rijndaelManaged.Padding = PaddingMode.None;
                rijndaelManaged.IV = iv;
                rijndaelManaged.Key = Convert.FromBase64String(aeskey);
                using (ICryptoTransform transform = rijndaelManaged.CreateEncryptor())
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(output, transform, CryptoStreamMode.Write))
                        {
                            using (BinaryWriter binaryWriter = new BinaryWriter(cryptoStream, Encoding.UTF8))
                            {
                                binaryWriter.Write(array);
                                // Closing the writer flushes the CryptoStream into output before
                                // ToArray reads it.
                                binaryWriter.Close();
                                return Convert.ToBase64String(output.ToArray());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets JWSPayload as a side effect, then returns the 32-byte SHA-256 of the UTF-8 text
        /// "header.payload".
        /// </summary>
        public byte[] GetSignatureHash()
        {
            JWSPayload = Base64Url.EncodeTo(ToString());
            byte[] bytes = Encoding.UTF8.GetBytes($"{JWSHeader}.{JWSPayload}");
            using (SHA256Managed sHA256Managed = new SHA256Managed())
            {
                return sHA256Managed.ComputeHash(bytes, 0, bytes.Length);
            }
        }

        public void SetTaxRates(ReceiptTax taxes)
        {
            // Each rate goes through ReceiptTax.Format, so 2000 becomes "20,00".
            NormalRate = taxes.Format(taxes.NormalRate);
            Discount1Rate = taxes.Format(taxes.Discount1Rate);
            Discount2Rate = taxes.Format(taxes.Discount2Rate);
            NullRate = taxes.Format(taxes.NullRate);
            SpecialRate = taxes.Format(taxes.SpecialRate);
        }

        public void SetTimestamp()
        {
            DateTime utcNow = DateTime.UtcNow;
            utcNow = utcNow.ToLocalTime();

            // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss with no offset.
            Timestamp = utcNow.ToString("s");
        }

        public override string ToString()
        {
            // The fields in order are algorithm id and provider joined by "-", then register,
            // receipt number, timestamp, the normal, discount1, discount2, null and special rates,
            // turnover, certificate serial and chain value. They are separated by "_", with a
            // leading underscore and no trailing one. For example, R1, provider P, register K1 and
            // receipt 5 begin "_R1-P_K1_5_".
            string first = string.Format("_{0}-{1}_{2}_{3}_", new object[] { CashregisterAlgId, CertificateServiceProvider, Cashregister , ReceiptNo });
            string second = string.Format("{0}_{1}_{2}_{3}_{4}_", new object[]
            {
             Timestamp,
             NormalRate,
             Discount1Rate,
             Discount2Rate,
             NullRate
            });
            string third = string.Format("{0}_{1}_{2}_{3}", new object[]
            {
             SpecialRate,
             TurnoverCount,
             CertificateSerial,
             LastChainValue
            });
            return $"{first}{second}{third}";
        }
    }
}
