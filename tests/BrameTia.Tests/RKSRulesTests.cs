using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using RKSComponent;
using RKSComponent.Documents;
using RKSComponent.Signature;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BrameTia.Tests
{
    /// <summary>
    /// The rules the signed receipts rest on: payload, hash, chain value, turnover encryption,
    /// OCR code, tax amounts and the grouping of the export.
    /// </summary>
    public class RKSRulesTests
    {
        /// <summary>
        /// The turnover key is Base64. The test encrypts with it and decrypts with the same value.
        /// </summary>
        private const string Key = "q4mQuPC6QXpkzZZJFfrHjIt5qEccBcr+8CoyFrxpdyQ=";

        private static SignatureData Receipt()
        {
            // Field values are short so the expected payload can be written out in full.
            SignatureData data = new SignatureData { CashregisterAlgId = "R1", CertificateServiceProvider = "AT0", Cashregister = "K1", ReceiptNo = "7", CertificateSerial = "S1" };
            data.SetTimestamp();
            // 1234 cents becomes "12,34" and -5 becomes "-0,05". The payload places the null rate
            // fourth among the five rates, after normal and the two discount rates.
            data.SetTaxRates(new ReceiptTax { NormalRate = 1234, NullRate = -5 });
            data.TurnoverCount = Convert.ToBase64String(Encoding.UTF8.GetBytes("foobar"));
            data.LastChainValue = Convert.ToBase64String(Encoding.UTF8.GetBytes("fo"));
            return data;
        }

        [Fact]
        public void PayloadHashAndChainValue()
        {
            SignatureData data = Receipt();
            // The payload starts with "_" and joins the fields with "_". Turnover and chain value
            // stay in the Base64 form they were set in.
            string payload = $"_R1-AT0_K1_7_{data.Timestamp}_12,34_0,00_0,00_-0,05_0,00_Zm9vYmFy_S1_Zm8=";
            Assert.Equal(payload, data.ToString());

            byte[] hash = data.GetSignatureHash();
            Assert.Equal("eyJhbGciOiJFUzI1NiJ9", data.JWSHeader);
            Assert.Equal(RKSComponentTests.B64Url(Encoding.UTF8.GetBytes(payload)), data.JWSPayload);
            // The hash covers the Base64url header and payload joined by a dot, exactly as they go
            // into the compact JWS.
            Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes($"{data.JWSHeader}.{data.JWSPayload}")), hash);

            data.Signature = "c2ln";
            // The chain value is derived from the whole compact JWS, signature included. Setting
            // the signature first is therefore required.
            Assert.Equal(RKSComponentTests.ChainValue($"{data.JWSHeader}.{data.JWSPayload}.c2ln"), data.CalculateChainValue());
            Assert.Equal($"{payload}_c2ln", data.GetMachineCode());

            // Without an argument the start receipt chains from the cash register id, here "K1".
            data.SetStartReceiptChainValue();
            Assert.Equal(RKSComponentTests.ChainValue("K1"), data.LastChainValue);
            data.SetStartReceiptChainValue("K2");
            Assert.Equal(RKSComponentTests.ChainValue("K2"), data.LastChainValue);
        }

        [Theory]
        [InlineData(0ul)]
        [InlineData(1234ul)]
        [InlineData(ulong.MaxValue)]
        public void TurnoverIsEncryptedAsABigEndianBlockWithTheReceiptsIV(ulong amount)
        {
            // The IV comes from the cash register id and the receipt number, so the same amount
            // under receipt "8" must give a different cipher.
            string encrypted = new SignatureData().EncryptTurnover(amount, Key, "K1", "7");
            // The result is one 16-byte block for any amount from 0 to ulong.MaxValue.
            Assert.Equal(16, Convert.FromBase64String(encrypted).Length);
            // Turnover reads a split receipt line: cash register at index 2, receipt number at 3
            // and the encrypted turnover at 10.
            Assert.Equal(amount, RKSComponentTests.Turnover(new[] { "", "", "K1", "7", "", "", "", "", "", "", encrypted }, Key));
            Assert.NotEqual(encrypted, new SignatureData().EncryptTurnover(amount, Key, "K1", "8"));
        }

        [Fact]
        public void OCRCodeTurnsSignatureTurnoverAndChainValueIntoBase32()
        {
            SignatureData data = Receipt();
            data.Signature = "Zg";
            string before = data.ToString();
            // The OCR code rewrites the Base64 fields as Base32 of the same bytes, padded with "="
            // to a multiple of eight characters, and appends the signature the same way.
            Assert.Equal(before.Replace("Zm9vYmFy", "MZXW6YTBOI======").Replace("Zm8=", "MZXQ====") + "_MY======", data.GetOCRCode());
            // Building the OCR code must leave the payload unchanged.
            Assert.Equal(before, data.ToString());
        }

        [Fact]
        public void SetTaxesTakesTheLastAmountPerRateAndResetsOnBadData()
        {
            ReceiptTax taxes = new ReceiptTax();
            // Rate id 1 appears twice. The later amount 2 replaces 100, so the sum is 1+2+4+8+16 =
            // 31.
            taxes.SetTaxes("[{rkstaxid:0,amount:1},{rkstaxid:1,amount:100},{rkstaxid:2,amount:4},{rkstaxid:3,amount:8},{rkstaxid:4,amount:16},{rkstaxid:1,amount:2}]");
            Assert.Equal("1|2|4|8|16", $"{taxes.NullRate}|{taxes.NormalRate}|{taxes.Discount1Rate}|{taxes.Discount2Rate}|{taxes.SpecialRate}");
            Assert.Equal(31, taxes.CalculateTax());

            // A non-numeric amount zeroes all rates, including the 5 read just before it.
            taxes.SetTaxes("[{rkstaxid:1,amount:5},{rkstaxid:1,amount:'x'}]");
            Assert.Equal(0, taxes.CalculateTax());
            taxes.SetTaxes("[{rkstaxid:1,amount:-5}]");
            // An empty string also resets the rates, so the -5 set before it is gone.
            taxes.SetTaxes("");
            Assert.Equal(0, taxes.NormalRate);
        }

        [Theory]
        [InlineData(-1234, "-12,34")]
        [InlineData(5, "0,05")]
        [InlineData(-5, "-0,05")]
        [InlineData(100, "1,00")]
        public void FormatWritesCentsWithACommaAndTheSignInFront(long amount, string text)
        {
            Assert.Equal(text, new ReceiptTax().Format(amount));
        }

        private static ReceiptDocument Document(ReceiptDocument.ReceiptTypes type, ulong no)
        {
            // Each payload is "p" plus the receipt number, so the compact strings show which
            // receipt landed in which group.
            return new ReceiptDocument(type) { ReceiptNo = no, JWSHeader = "h", JWSPayload = "p" + no, Signature = "s", Content = new BsonDocument("turnover", 1) };
        }

        [Fact]
        public void DataCaptureProtocolGroupsByCertificateAndExportsPayAndVoidOnly()
        {
            DataCaptureProtocol dcp = new DataCaptureProtocol("Firma");
            BsonArray group = dcp.CreateReceiptGroup("CERT", "CA");
            dcp.AddReceipt(group, Document(ReceiptDocument.ReceiptTypes.Pay, 2));
            dcp.AddBadReceipt(Document(ReceiptDocument.ReceiptTypes.Void, 3));
            // A group with an empty certificate authority string must still appear in the export.
            dcp.CreateReceiptGroup("CERT2", "");
            foreach (ReceiptDocument.ReceiptTypes type in new[] { ReceiptDocument.ReceiptTypes.Pay, ReceiptDocument.ReceiptTypes.Void, ReceiptDocument.ReceiptTypes.Monthly, ReceiptDocument.ReceiptTypes.TraineePay })
            {
                // Receipt numbers are the type's value plus ten. The receiptno list of the export
                // then tells which types were kept.
                dcp.AddReceiptToExport(Document(type, (ulong)type + 10));
            }

            string folder = Path.Combine(Path.GetTempPath(), "rks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Assert.True(dcp.ExportToFile(Path.Combine(folder, "dep.json"), Path.Combine(folder, "receipts.json")));
                JArray groups = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(folder, "dep.json")))["Belege-Gruppe"];
                // The group of bad receipts comes first, with no certificate and no authorities.
                // The created groups follow in the order they were made.
                Assert.Equal("|;CERT|CA;CERT2|", string.Join(";", groups.Select(g => $"{g["Signaturzertifikat"]}|{string.Join(",", g["Zertifizierungsstellen"])}")));
                // The voided bad receipt 3 sits in the first group. CERT holds receipt 2, and
                // CERT2 stays empty. Receipts added to the export do not appear in this file.
                Assert.Equal("h.p3.s;h.p2.s;", string.Join(";", groups.Select(g => string.Join(",", g["Belege-kompakt"]))));
                string receipts = File.ReadAllText(Path.Combine(folder, "receipts.json"));
                Assert.Contains("\"company\" : \"Firma\"", receipts);
                // Receipt numbers come out as doubles. Splitting relies on the writer's `"key" :
                // value` spacing.
                Assert.Equal(new[] { "11.0", "12.0" }, receipts.Split("\"receiptno\" : ").Skip(1).Select(r => r.Split(',')[0]));

                // A missing folder makes the export return false and record the reason instead of
                // throwing.
                Assert.False(dcp.ExportToFile(Path.Combine(folder, "missing", "dep.json"), Path.Combine(folder, "r.json")));
                Assert.NotEmpty(dcp.ExceptionMessage);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
