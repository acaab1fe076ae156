using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace BrameTia.Tests
{
    /// <summary>
    /// The rks component loaded by the service, with the MongoDB stand-in (stubs/mongodb, after
    /// npm install there) and the virtual reader with its signature card.
    /// </summary>
    public class RKSComponentTests : IClassFixture<RKSComponentTests.MongoDBAndService>, IDisposable
    {
        public sealed class MongoDBAndService : IDisposable
        {
            public int MongoPort = ServiceHost.FreePort();
            public Process MongoDB;
            public ServiceHost Service;

            public MongoDBAndService()
            {
                MongoDB = StartMongoDB(MongoPort);
                Service = StartService(MongoPort);
            }

            public void Dispose()
            {
                Service.Dispose();
                MongoDB.Kill();
            }
        }

        private MongoDBAndService Stand;
        private Terminal Terminal;
        /// <summary>
        /// A random name per test, used at once as the collection, the cash register and the
        /// terminal id.
        /// </summary>
        private string Collection = "K" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public RKSComponentTests(MongoDBAndService stand)
        {
            Stand = stand;
            Terminal = stand.Service.Connect();
            // Every test starts with its terminal logged on.
            Terminal.Send("logondevice", "mpeccorecomponent", Collection, new { devicetype = "CashRegister" });
        }

        public void Dispose()
        {
            Terminal.Dispose();
        }

        private static Process StartMongoDB(int port)
        {
            // Five folders up from the test output folder is the folder that holds stubs, so this
            // depends on the build output layout.
            string folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "mongodb"));
            Process mongodb = Process.Start(new ProcessStartInfo("node", $"start.mjs {port}") { WorkingDirectory = folder, RedirectStandardOutput = true });
            if (!(mongodb.StandardOutput.ReadLine() ?? "").Contains("listening"))
            {
                throw new InvalidOperationException("The MongoDB stand-in did not start.");
            }
            return mongodb;
        }

        /// <summary>
        /// The stand-in's failCommand fail point: the named commands answer a time-out (error 50)
        /// while the mode ("alwaysOn", or {times: n}) lasts.
        /// </summary>
        private static void FailCommands(int port, BsonValue mode, params string[] commands)
        {
            new MongoClient($"mongodb://127.0.0.1:{port}").GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument
            {
                { "configureFailPoint", "failCommand" },
                { "mode", mode },
                { "data", new BsonDocument { { "failCommands", new BsonArray(commands) }, { "errorCode", 50 } } },
            });
        }

        private static ServiceHost StartService(int mongoport, Action<XDocument> configure = null)
        {
            return new ServiceHost(config =>
            {
                config.Descendants("mongodb").Single().SetAttributeValue("port", mongoport);
                configure?.Invoke(config);
            });
        }

        private string Config(string attribute)
        {
            // Reads the config as the service got it, after StartService changed it, so the AES
            // key is the one in use.
            return (string)XDocument.Load(Path.Combine(Stand.Service.Folder, "BrameTiaService.dll.config")).Descendants("rks").Single().Attribute(attribute);
        }

        private JObject Send(string request, Dictionary<string, object> extra = null)
        {
            // collectionname and cashregister default to the test's collection; entries in extra
            // override them.
            Dictionary<string, object> parameters = new Dictionary<string, object> { ["collectionname"] = Collection, ["cashregister"] = Collection };
            foreach (KeyValuePair<string, object> kv in extra ?? new Dictionary<string, object>())
            {
                parameters[kv.Key] = kv.Value;
            }
            return Terminal.Send(request, "rks", Collection, parameters);
        }

        private JObject Pay(long amount, string request = "PayTable", string flag = null)
        {
            // Amounts are in cents: the rate field shows 7000 as "70,00" and -400 as "-4,00".
            Dictionary<string, object> p = new Dictionary<string, object>
            {
                ["taxrateamounts"] = new[] { new { rkstaxid = 1, amount = amount } },
                ["orders"] = new[] { new { article = "Tea", price = amount } },
            };
            if (flag != null)
            {
                p[flag] = "1";
            }
            return Send(request, p);
        }

        /// <summary>
        /// Fields of the machine code: [2] register, [3] number, [5..9] rates, [10] turnover, [11] serial, [12] chain value, [13] signature.
        /// </summary>
        private static string[] Fields(JObject response)
        {
            Assert.Equal(0, (int)response["state"]);
            return ((string)response["data"]["rksmachinecode"]).Split('_');
        }

        internal static string B64Url(byte[] data)
        {
            // Base64url without padding, the encoding JWS uses.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string Jws(string machinecode)
        {
            // The last field is the signature and everything before it is the signed payload. The
            // JWS is rebuilt from a fixed ES256 header, the payload, and the signature converted
            // from base64 to base64url.
            int cut = machinecode.LastIndexOf('_');
            return $"{B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\"}"))}.{B64Url(Encoding.UTF8.GetBytes(machinecode.Substring(0, cut)))}.{B64Url(Convert.FromBase64String(machinecode.Substring(cut + 1)))}";
        }

        internal static string ChainValue(string text)
        {
            // The first 8 bytes of SHA-256 in base64: 8 bytes give 12 characters, the last one
            // '='.
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);
        }

        private static byte[] FromB64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            // Pads back to a multiple of 4; for example, 10 characters get two '='.
            return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
        }

        internal static bool Verifies(string jws, X509Certificate2 certificate)
        {
            string[] parts = jws.Split('.');
            using (ECDsa key = certificate.GetECDsaPublicKey())
            {
                // By default VerifyData expects the signature as r followed by s (IEEE P1363), the
                // form JWS uses.
                return key.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), FromB64Url(parts[2]), HashAlgorithmName.SHA256);
            }
        }

        /// <summary>
        /// Decrypts the turnover field: AES-CFB over one block is the block XOR AES(IV).
        /// </summary>
        internal static ulong Turnover(string[] fields, string aeskey)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(aeskey);
                // The IV is the first 16 bytes of SHA-256 over the register id followed by the
                // receipt number. Encrypting that one block in ECB without padding gives AES(IV).
                byte[] stream = aes.EncryptEcb(SHA256.HashData(Encoding.UTF8.GetBytes(fields[2] + fields[3])).Take(16).ToArray(), PaddingMode.None);
                byte[] cipher = Convert.FromBase64String(fields[10]);
                ulong value = 0;
                // All 16 bytes pass through a ulong, so the first 8 are shifted out and only the
                // last 8 remain. A cipher shorter than 16 bytes throws.
                for (int i = 0; i < 16; i++)
                {
                    value = (value << 8) | (byte)(cipher[i] ^ stream[i]);
                }
                return value;
            }
        }

        private X509Certificate2 Card()
        {
            return X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Stand.Service.Folder, "signaturecard.pem")));
        }

        /// <summary>
        /// "find" and "insert": the certificate's lookup or insert on a new database fails.
        /// </summary>
        [Theory]
        [InlineData("mongodb")]
        [InlineData("aeskey")]
        [InlineData("find")]
        [InlineData("insert")]
        public void ConfigureStaysOfflineWithoutMongoDBWithABadAESKeyOrWhenTheCertificateIsNotStored(string fault)
        {
            int port = fault == "aeskey" ? Stand.MongoPort : ServiceHost.FreePort();
            using (Process mongodb = fault == "find" || fault == "insert" ? StartMongoDB(port) : null)
            {
                try
                {
                    if (mongodb != null)
                    {
                        FailCommands(port, "alwaysOn", fault);
                    }
                    using (ServiceHost service = StartService(port, config => { if (fault == "aeskey") { config.Descendants("rks").Single().SetAttributeValue("aeskey", Convert.ToBase64String(new byte[16])); } }))
                    using (Terminal t = service.Connect())
                    {
                        t.Send("logondevice", "mpeccorecomponent", "T1", new { devicetype = "CashRegister" });
                        Assert.Equal(1, (int)t.Send("componentavailable", "mpeccorecomponent", "T1", new { component = "rks" })["state"]);
                    }
                }
                finally
                {
                    // Killed in finally so a failed assertion leaves no process behind.
                    mongodb?.Kill();
                }
            }
        }

        [Fact]
        public void PayTableChainsSignedReceiptsOnTheStartReceipt()
        {
            Assert.Equal(0, (int)Terminal.Send("componentavailable", "mpeccorecomponent", Collection, new { component = "rks" })["state"]);
            JObject first = Pay(1000);
            // The first sale of a new collection brings the start receipt along as embedded JSON;
            // the start receipt takes number 1 and the sale number 2.
            JObject start = JObject.Parse((string)first["data"]["embeddedreceipt"]);
            Assert.Equal("Startbeleg", (string)start["receiptname"]);
            // The start receipt chains on the collection name, since no receipt comes before it.
            Assert.Equal(ChainValue(Collection), ((string)start["rksmachinecode"]).Split('_')[12]);
            Assert.All(new[] { "rksreceiptno", "rksdocumentid", "rksmachinecode", "rksocrcode", "timestamp" }, key => Assert.NotNull(first["data"][key]));

            List<string> codes = new List<string> { (string)start["rksmachinecode"], (string)first["data"]["rksmachinecode"] };
            codes.Add((string)Pay(250)["data"]["rksmachinecode"]);
            codes.Add((string)Pay(5000, flag: "traineereceipt")["data"]["rksmachinecode"]);
            codes.Add((string)Pay(7000, flag: "summaryneutral")["data"]["rksmachinecode"]);
            string[][] fields = codes.Select(c => c.Split('_')).ToArray();

            // The start receipt, three sales with 250, 5000 and 7000, then the summaryneutral
            // sale.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, fields.Select(f => f[3]));
            // The turnover is a running sum in cents: 0 at the start receipt, then 1000, then 1000
            // + 250 = 1250.
            Assert.Equal(new ulong[] { 0, 1000, 1250 }, fields.Take(3).Select(f => Turnover(f, Config("aeskey"))));
            // A trainee receipt carries "TRA" in base64 instead of an encrypted turnover, and its
            // 5000 is not added.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("TRA")), fields[3][10]);
            // The summaryneutral amount shows in the rate field as 70,00, but the turnover stays
            // at 1250.
            Assert.Equal(1250ul, Turnover(fields[4], Config("aeskey")));
            Assert.Equal("70,00", fields[4][5]);
            for (int i = 1; i < codes.Count; i++)
            {
                // Each receipt chains on the whole JWS of the one before it, and each is signed
                // with the card's key.
                Assert.Equal(ChainValue(Jws(codes[i - 1])), fields[i][12]);
                Assert.True(Verifies(Jws(codes[i]), Card()));
            }
        }

        [Fact]
        public void ADatabaseErrorFailsTheSaleAndTheNextOneGoesOnWithTheChain()
        {
            // The control document of a new collection is not stored: nothing is signed on it.
            FailCommands(Stand.MongoPort, new BsonDocument("times", 1), "insert");
            // The sale fails with 3, and the next one still gets the start receipt and number 2,
            // so the failed attempt used up no number.
            Assert.Equal(3, (int)Pay(100)["state"]);
            JObject first = Pay(100);
            Assert.Equal("Startbeleg|2", $"{JObject.Parse((string)first["data"]["embeddedreceipt"])["receiptname"]}|{Fields(first)[3]}");

            // A time-out while the control document is looked up starts no second chain.
            FailCommands(Stand.MongoPort, new BsonDocument("times", 1), "find");
            // After the failed find, the next sale embeds no second start receipt and, as number
            // 3, chains on sale 2.
            Assert.Equal(3, (int)Pay(100)["state"]);
            JObject next = Pay(100);
            Assert.Null(next["data"]["embeddedreceipt"]);
            Assert.Equal($"3|{ChainValue(Jws((string)first["data"]["rksmachinecode"]))}", $"{Fields(next)[3]}|{Fields(next)[12]}");
        }

        [Fact]
        public void OrdersAreStoredAsSent()
        {
            // Quotes and a backslash in the article must be stored unchanged.
            JArray orders = new JArray(new JObject { ["article"] = "Tea \"Earl Grey\" 1\\2", ["price"] = 100 });
            foreach (string request in new[] { "PayTable", "RestoreTable" })
            {
                Fields(Send(request, new Dictionary<string, object> { ["taxrateamounts"] = new[] { new { rkstaxid = 1, amount = 100 } }, ["orders"] = orders }));
            }
            IMongoCollection<BsonDocument> receipts = new MongoClient($"mongodb://127.0.0.1:{Stand.MongoPort}").GetDatabase("MatrixDB").GetCollection<BsonDocument>(Collection);
            // RestoreTable is stored with receipttype Void and PayTable with Pay.
            Assert.Equal(new[] { "Pay|Tea \"Earl Grey\" 1\\2", "Void|Tea \"Earl Grey\" 1\\2" }, receipts.Find(new BsonDocument("receipttype", new BsonDocument("$in", new BsonArray { "Pay", "Void" }))).ToList()
                .Select(r => $"{r["receipttype"]}|{r["content"]["orders"][0]["article"]}"));
        }

        [Fact]
        public void RestoreTableSignsAVoidReceiptAndAddsItsTaxes()
        {
            Pay(1000);
            // -400 cents after 1000: number 3 after start receipt 1 and sale 2, the rate field
            // shows -4,00, and the turnover is 1000 - 400 = 600.
            string[] f = Fields(Pay(-400, "RestoreTable"));
            Assert.Equal("3", f[3]);
            Assert.Equal("-4,00", f[5]);
            Assert.Equal(600ul, Turnover(f, Config("aeskey")));
        }

        [Fact]
        public void GetStartReceiptAnswersReceiptOneOfTheCollection()
        {
            JObject response = Terminal.Send("GetStartReceipt", "rks", Collection, new { collectionname = Collection });
            string[] f = Fields(response);
            // The answer also carries the AES key from the config.
            Assert.Equal("Startbeleg|1|" + Config("aeskey"), $"{response["data"]["receiptname"]}|{response["data"]["rksreceiptno"]}|{response["data"]["aeskey"]}");
            Assert.Equal(ChainValue(Collection), f[12]);
            Assert.True(Verifies(Jws((string)response["data"]["rksmachinecode"]), Card()));
        }

        [Theory]
        [InlineData("CreateMonthReceipt", "Monatsbeleg")]
        [InlineData("CreateYearReceipt", "Jahresbeleg")]
        [InlineData("CreateControlReceipt", "Kontrollbeleg")]
        public void SpecialReceiptsAreZeroReceiptsInTheChain(string request, string name)
        {
            string pay = (string)Pay(1234)["data"]["rksmachinecode"];
            JObject response = Send(request);
            string[] f = Fields(response);
            // Number 3 follows start receipt 1 and the sale as 2. The turnover of 1234 is answered
            // in plain form and also kept encrypted.
            Assert.Equal($"{name}|3|1234", $"{response["data"]["receiptname"]}|{response["data"]["rksreceiptno"]}|{response["data"]["turnover"]}");
            Assert.Equal("0,00|0,00|0,00|0,00|0,00", string.Join("|", f.Skip(5).Take(5)));
            Assert.Equal(1234ul, Turnover(f, Config("aeskey")));
            // All five rate fields are 0,00, and the receipt chains on the sale like any other.
            Assert.Equal(ChainValue(Jws(pay)), f[12]);
        }

        [Fact]
        public void CreateEndReceiptSealsTheCollection()
        {
            Pay(100);
            Assert.Equal("Schlussbeleg", (string)Send("CreateEndReceipt")["data"]["receiptname"]);
            // After the end receipt, both sales and special receipts are refused with 1001.
            Assert.Equal(1001, (int)Pay(100)["state"]);
            Assert.Equal(1001, (int)Send("CreateMonthReceipt")["state"]);
        }

        [Fact]
        public void WithoutTheCardReceiptsAreMarkedAndTheCollectiveReceiptFollows()
        {
            Pay(100);
            string card = Path.Combine(Stand.Service.Folder, "signaturecard.pem");
            // Without the PEM file the card is unavailable. finally moves it back so later tests
            // on the shared service can still sign.
            File.Move(card, card + ".out");
            try
            {
                for (int no = 3; no <= 4; no++)
                {
                    JObject failed = Pay(100);
                    string[] f = Fields(failed);
                    Assert.Equal("1", (string)failed["data"]["signaturedevicefailed"]);
                    // Failed receipts keep their numbers 3 and 4, serial 0, and the base64 text as
                    // their signature.
                    Assert.Equal($"{no}|0|{Convert.ToBase64String(Encoding.UTF8.GetBytes("Sicherheitseinrichtung ausgefallen"))}", $"{f[3]}|{f[11]}|{f[13]}");
                }
            }
            finally
            {
                File.Move(card + ".out", card);
            }
            JObject back = Pay(100);
            JObject collective = JObject.Parse((string)back["data"]["embeddedreceipt"]);
            // The first sale with the card back embeds collective receipt 5, which lists 3 and 4;
            // the sale itself gets 6.
            Assert.Equal("Sammelbeleg|5", $"{collective["receiptname"]}|{collective["rksreceiptno"]}");
            Assert.Equal(new[] { "3", "4" }, collective["receipts"].Select(r => (string)r["receiptno"]));
            Assert.Equal("6", Fields(back)[3]);
            Assert.Null(back["data"]["signaturedevicefailed"]);

            // The failed receipts keep their payload, are exported as bad receipts, and each
            // receipt chains on the one before it.
            string folder = Path.Combine(Stand.Service.Folder, "export-" + Collection);
            Directory.CreateDirectory(folder);
            Assert.Equal(0, (int)Send("ExportDEP", new Dictionary<string, object> { ["exportpath"] = folder })["state"]);
            JArray groups = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(folder, "dep-export.json")))["Belege-Gruppe"];
            string[] jws = groups[0]["Belege-kompakt"].Concat(groups[1]["Belege-kompakt"]).Select(r => (string)r).ToArray();
            string[][] payloads = jws.Select(r => Encoding.UTF8.GetString(FromB64Url(r.Split('.')[1])).Split('_')).ToArray();
            // Group 0 holds the failed receipts 3 and 4, and group 1 the signed ones: 1, 2, 5 and
            // 6.
            Assert.Equal(new[] { "3|0", "4|0", "1", "2", "5", "6" }, payloads.Select((f, i) => i < 2 ? $"{f[3]}|{f[11]}" : f[3]));
            Assert.Equal(ChainValue(jws[0]), payloads[1][12]);
            // Receipt 5 chains on receipt 4 in the other group.
            Assert.Equal(ChainValue(jws[1]), payloads[4][12]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportDEPWritesVerifiableFilesIntoTheExportPath(bool dates)
        {
            Pay(100);
            Pay(200);
            string folder = Path.Combine(Stand.Service.Folder, "export-" + Collection);
            Directory.CreateDirectory(folder);
            Dictionary<string, object> p = new Dictionary<string, object> { ["exportpath"] = folder };
            if (dates)
            {
                // The range spans every receipt, so the result is the same with or without dates.
                p["fromdate"] = "2000-01-01 00:00:00";
                p["todate"] = "2100-01-01 00:00:00";
            }
            Assert.Equal(0, (int)Send("ExportDEP", p)["state"]);

            JArray groups = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(folder, "dep-export.json")))["Belege-Gruppe"];
            // Group 0 holds only receipts that failed to sign, and there are none here.
            Assert.Empty(groups[0]["Belege-kompakt"]);
            X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)groups[1]["Signaturzertifikat"]));
            JArray receipts = (JArray)groups[1]["Belege-kompakt"];
            // The start receipt and the two sales.
            Assert.Equal(new[] { "1", "2", "3" }, receipts.Select(r => Encoding.UTF8.GetString(FromB64Url(((string)r).Split('.')[1])).Split('_')[3]));
            Assert.All(receipts, r => Assert.True(Verifies((string)r, certificate)));
            using (X509Chain chain = new X509Chain())
            {
                // The chain is built with that CA as the only root and with no revocation check.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Stand.Service.Folder, "A-Trust-Registrierkasse-CA.cer")));
                Assert.True(chain.Build(certificate));
            }

            JObject crypt = JObject.Parse(File.ReadAllText(Path.Combine(folder, "cryptcontainer.json")));
            Assert.Equal(Config("aeskey"), (string)crypt["base64AESKey"]);
            // The crypt container maps the certificate's serial number to the same certificate as
            // the export group.
            Assert.Equal((string)groups[1]["Signaturzertifikat"], (string)crypt["certificateOrPublicKeyMap"][certificate.SerialNumber]["signatureCertificateOrPublicKey"]);
            string receiptexport = File.ReadAllText(Path.Combine(folder, "receiptexport.json"));
            // receiptexport writes numbers as doubles with spaces around the colon. It holds sale
            // 3 but not start receipt 1.
            Assert.Contains("\"receiptno\" : 3.0", receiptexport);
            Assert.DoesNotContain("\"receiptno\" : 1.0", receiptexport);
        }
    }
}
