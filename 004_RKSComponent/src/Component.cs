/*
 * Plugin component that signs cash-register receipts with a signature device and stores them in
 * MongoDB collections, together with one control document for each register. Configure opens the
 * database, registers the document class maps, initializes the device and records its certificate.
 * Each public method takes the component lock and blocks on its async counterpart. The receipt
 * methods load or create the control document, reconcile device outages, sign a new receipt
 * chained to the last chain value, replace the control document and only then insert the receipt.
 * ExportDEP reads receipts and certificates back out into export files under a requested path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Configuration;
using System.Reflection;
using System.Globalization;

using BrameTia.Configure;
using BrameTia.Plugin;
using BrameTia.Encoder;
using BrameTia.BrivaNiaCoreComponent;

using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Core;
using MongoDB.Driver.Core.Configuration;

using RKSComponent.Documents;
using RKSComponent.Signature;

using NLog;

using System.Security.Permissions;
using System.IO;

namespace RKSComponent
{
    /// <summary>
    /// RKSComponent class.
    /// </summary>
    [MPECComponentClass(Info = "RKS", State = PluginClassState.Released)]
    public class Component : BrivaNiaComponent
    {
        /// <summary>
        /// Receipt collection of the register being served; every async request method reassigns it
        /// from the request's "collectionname" value, so it refers to the collection of the most
        /// recent request.
        /// </summary>
        private IMongoCollection<RKSDocument> ReceiptCollection;
        /// <summary>
        /// Certificate collection; Configure fetches it when a reader name is set, and both export
        /// methods fetch it again, so exporting does not depend on Configure having reached that
        /// step.
        /// </summary>
        private IMongoCollection<CertificateDocument> CertificateCollection;

        /// <summary>
        /// Field names used in raw filters: the document key, and the stored type value that
        /// separates the control document from the receipts sharing one collection.
        /// </summary>
        private const string DocumentIDName = "_id";
        private const string DocumentTypeName = "_t";

        /// <summary>
        /// Signature device created in Configure; the request methods cast it to the chip-card type
        /// to sign receipts, read the AES key and check availability. Configure leaves it unset
        /// when no reader name is configured.
        /// </summary>
        private ISignatureDevice SignatureDevice;

        
        /// <summary>
        /// Gets or sets mongo db.
        /// </summary>
        private IMongoDatabase MongoDB { get; set; }

        /// <summary>
        /// Gets or sets mongo db client.
        /// </summary>
        private MongoClient DBClient { get; set; }

        /// <summary>
        /// Logger
        /// </summary>
        private static Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Request attributes read as integers; only the value 1 turns on trainee or
        /// summary-neutral handling.
        /// </summary>
        private const string SummaryNeutralAttributeName = "summaryneutral";
        private const string TraineeReceiptAttributeName = "traineereceipt";

        /// <summary>
        /// TaxRateAmounts DataContainer attribute name.
        /// </summary>
        public const string TaxRateAmountsAttributeName = "taxrateamounts";

        /// <summary>
        /// Cashregister DataContainer attribute name.
        /// </summary>
        public const string CashRegisterAttributeName = "cashregister";

        /// <summary>
        /// Certificates collection name.
        /// </summary>
        public const string CertificatesCollectionName = "rkscertificates";

        /// <summary>
        /// Order Contents attribute name.
        /// </summary>
        public const string OrdersContentAttributeName = "orders";

        /// <summary>
        /// ExportFromDate DataContainer attribute name.
        /// </summary>
        public const string ExportFromDateAttributeName = "fromdate";

        /// <summary>
        /// ExportToDate DataContainer attribute name.
        /// </summary>
        public const string ExportToDateAttributeName = "todate";

        /// <summary>
        /// Name of the flag on receipts signed while the control document records a device outage;
        /// it is also the response key, sent with the value "1".
        /// </summary>
        private const string SignatureDeviceFailedAttributeName = "signaturedevicefailed";

        /// <summary>
        /// Serial number of the certificate whose receipt group is being filled during an export;
        /// cleared at the start of each ExportDEP so that a receipt with any non-empty serial opens
        /// a fresh group.
        /// </summary>
        private string ExportDEPCertSerialNo = "";
        /// <summary>
        /// Company name from the configuration, handed to the data capture protocol when an export
        /// starts.
        /// </summary>
        private string CompanyName = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="Component"/> class.
        /// </summary>
        /// <param name="name">string plugId</param>
        public Component(string name) : base(name)
        {
        }

        /// <summary>
        /// The configure
        /// </summary>
        /// <param name="section">ConfigurationSection reference</param>
        /// <returns>bool value</returns>
        public bool Configure(ConfigurationSection section)
        {
            // The section is read as this component's Configuration type; the company name is kept
            // for later exports before the database is touched.
            var configuration = (section as Configuration);
            CompanyName = configuration.CompanyName;

            try
            {
                // Connection settings come from the MongoDB section; only host, port and user are
                // logged.
                var dbconfig = configuration.MongoDB;
                Log.Info(string.Format("MongoDBHost: {0} MongoDBPort: {1} MongoDBUser: {2}", dbconfig.Host, dbconfig.Port, dbconfig.User));
                var settings = new MongoClientSettings();
                settings.Server = new MongoServerAddress(dbconfig.Host, dbconfig.Port);
                // Credentials are added only when both user and password are non-empty, otherwise
                // the client connects without authentication. They authenticate against the same
                // database the component opens below.
                if (!string.IsNullOrEmpty(dbconfig.User) && !string.IsNullOrEmpty(dbconfig.Password))
                {
                    settings.Credentials = new MongoCredential[] { MongoCredential.CreateCredential("MatrixDB", dbconfig.User, dbconfig.Password) };
                }

                // Server selection gives up after six seconds, so an unreachable server makes the
                // ping below fail with a TimeoutException within that time.
                settings.ClusterConfigurator = builders => builders.ConfigureCluster(clustersettings => clustersettings.With(serverSelectionTimeout: TimeSpan.FromSeconds(6)));
                this.DBClient = new MongoClient(settings);
                this.MongoDB = this.DBClient.GetDatabase("MatrixDB");
                // Creating the client and getting the database do not contact the server; this
                // ping is the first round trip and makes Configure fail when the database cannot
                // be reached.
                this.MongoDB.RunCommand<BsonDocument>("{ping:1}");

                ////Regster class map
                BsonClassMap.RegisterClassMap<RKSDocument>().AutoMap();
                BsonClassMap.RegisterClassMap<CertificateDocument>().AutoMap();


                // With an empty reader name Configure succeeds after the database check, without
                // creating a signature device or fetching the certificate collection.
                if (configuration.CardReaderName.Length == 0)
                {
                    Log.Info("No readername was given.");
                    return true;
                }

                this.SignatureDevice = new ATrustChipCard();                
                // A device that fails to initialize makes Configure return false, although the
                // database connection and class maps are already set up.
                if (!this.SignatureDevice.Initialize(configuration))
                {
                    Log.Error("Initialize signaturedevice failed.");
                    return false;
                }

                Log.Info("Signaturedevice initialized.");

                // The certificate collection must be set before CheckCertificate, which reads it
                // and may insert into it.
                this.CertificateCollection = this.MongoDB.GetCollection<CertificateDocument>(CertificatesCollectionName);
                  
                // Blocking with Wait delivers a lookup or insert error wrapped in an
                // AggregateException, which the general catch below turns into false.
                this.CheckCertificate().Wait();
                
                return true;
            }
            catch (TimeoutException te)
            {
                // A server selection timeout, such as from the ping after six seconds, lands here
                // and fails Configure.
                Log.Error("!!!MongoDB not found or MongoDb Service not started.");
                Log.Error(te.Message);
                return false;
            }
            catch (Exception e)
            {
                // Any other failure, including device and certificate errors, is logged with the
                // same database message and also fails Configure.
                Log.Error(e, "MongoDB not found or MongoDb Service not started.");
                Log.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Configure waits for the lookup and the insert, so a failure of either makes Configure
        /// fail. Only a missing entry leads to an insert.
        /// </summary>
        private async Task CheckCertificate()
        {
            // Certificates are looked up by the device's user certificate serial number, so a card
            // already recorded is not inserted again on a later Configure.
            BsonDocument filter = new BsonDocument("usercertificateserialno", this.SignatureDevice.CertificateSerialnumber);
            CertificateDocument certificatedocument = null;
            try
            {
                // FirstAsync throws InvalidOperationException when the filter matches nothing, and
                // the catch below treats that as the not-found case.
                certificatedocument = await this.CertificateCollection.Find(filter).FirstAsync();    
                Log.Info(string.Format("Certificate {0} found.", this.SignatureDevice.CertificateSerialnumber));
            }
            catch (InvalidOperationException)
            {
                // The new entry holds the serial plus the user and root certificates read from the
                // device; exports later read both back for receipt groups and the user certificate
                // for the crypt container.
                certificatedocument = new CertificateDocument(this.SignatureDevice.CertificateSerialnumber, this.SignatureDevice.GetUserCertificateData(),
                        this.SignatureDevice.GetRootCertificateData());
                await this.CertificateCollection.InsertOneAsync(certificatedocument);
                Log.Info(string.Format("New certificate {0} inserted.", this.SignatureDevice.CertificateSerialnumber));     
            }  
        }

        /// <summary>
        /// Create table receipt.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "PayTable", State = PluginObjectState.Released)]
        public DataContainer PayTable(DataContainer requestdata)
        {
            // Each public method holds the component lock for the whole async run and blocks on
            // it. The async methods reassign shared fields such as ReceiptCollection and
            // ExportDEPCertSerialNo, so one request finishes before another can switch them.
            // Errors inside their try blocks come back as a response with RequestSuccesfully
            // false.
            lock (this.MethodLock)
            {
                var task = this.PayTableAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Restore table receipt.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "RestoreTable", State = PluginObjectState.Released)]
        public DataContainer RestoreTable(DataContainer requestdata)
        {
            lock (this.MethodLock)
            {
                var task = this.RestoreTableAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Create DEP export
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "ExportDEP", State = PluginObjectState.Released)]
        public DataContainer ExportDEP(DataContainer requestdata)
        {
            // Export runs under the same lock as receipt signing, so no receipt is signed through
            // this component while an export is reading.
            lock (this.MethodLock)
            {
                var task = this.ExportDEPAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Create month report
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "CreateMonthReceipt", State = PluginObjectState.Released)]
        public DataContainer CreateMonthReceipt(DataContainer requestdata)
        {
            lock (this.MethodLock)
            {
                var task = this.CreateMonthReceiptAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Create year receipt.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "CreateYearReceipt", State = PluginObjectState.Released)]
        public DataContainer CreateYearReceipt(DataContainer requestdata)
        {
            lock (this.MethodLock)
            {
                var task = this.CreateYearReceiptAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Create end receipt.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "CreateEndReceipt", State = PluginObjectState.Released)]
        public DataContainer CreateEndReceipt(DataContainer requestdata)
        {
            lock (this.MethodLock)
            {
                var task = this.CreateEndReceiptAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Create control receipt.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "CreateControlReceipt", State = PluginObjectState.Released)]
        public DataContainer CreateControlReceipt(DataContainer requestdata)
        {
            lock (this.MethodLock)
            {
                var task = this.CreateControlReceiptAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Get start receipt.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>DataContainer reference</returns>
        [MPECMethod(Info = "GetStartReceipt", State = PluginObjectState.Released)]
        public DataContainer GetStartReceipt(DataContainer requestdata)
        {
            lock (this.MethodLock)
            {
                var task = this.GetStartReceiptAsync(requestdata);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// Exports the data capture protocol, the receipts and the crypt container.
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>Task<DataContainer></returns>
        private async Task<DataContainer> ExportDEPAsync(DataContainer requestdata)
        {
            // Receipts come from the collection named in the request; certificates come from the
            // shared certificate collection.
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));
            this.CertificateCollection = this.MongoDB.GetCollection<CertificateDocument>(RKSComponent.Component.CertificatesCollectionName);

            try
            {
                var dcp = new DataCaptureProtocol(this.CompanyName);

                // Clearing the group serial makes the first exported receipt open a new receipt
                // group instead of appending to a group left over from an earlier export.
                this.ExportDEPCertSerialNo = "";
                var datestart = requestdata.GetString(ExportFromDateAttributeName);
                var dateend = requestdata.GetString(ExportToDateAttributeName);
                // A date range is used only when both dates are given; if either string is empty,
                // the export covers the whole collection.
                if (datestart.Length != 0 && dateend.Length != 0)
                { 
                    // Dates are parsed with the current culture; a string without a zone is taken
                    // as UTC, and ToUniversalTime turns a string with its own offset into UTC so
                    // it compares with the stored timestamps.
                    DateTime fromdate = DateTime.Parse(datestart, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
                    DateTime todate = DateTime.Parse(dateend, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
                    var builder = Builders<RKSDocument>.Filter;

                    // Both bounds are inclusive, and only documents whose type value is "receipt"
                    // match, which keeps the control document out of a range export.
                    var filter = builder.Gte("timestamp", fromdate) & builder.Lte("timestamp", todate) & builder.Eq(DocumentTypeName, "receipt");

                    await this.ReceiptCollection.Find(filter).ForEachAsync(doc =>
                    {                                          
                        this.ExportReceipt(doc, dcp);                        
                    });
                }
                else 
                { 
                    var filter = new BsonDocument();
                    // Without a range there is no type filter; Skip(1) drops the first document
                    // the cursor returns. GetControlDocumentAsync inserts the control document
                    // before the start receipt.
                    await this.ReceiptCollection.Find(filter).Skip(1).ForEachAsync(doc =>
                    {
                        this.ExportReceipt(doc, dcp);
                    });
                }

                // Export file names are fixed and combined with the export path from the request.
                string filenameexport = Path.Combine(requestdata.GetString("exportpath"), "dep-export.json");
                string filenamereceiptexport = Path.Combine(requestdata.GetString("exportpath"), "receiptexport.json");
                // A failed protocol write is only logged; the file names still go into the
                // response, and RequestSuccesfully ends up true unless an exception is thrown.
                if (!dcp.ExportToFile(filenameexport, filenamereceiptexport))
                {
                    Log.Error(dcp.ExceptionMessage, MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    Log.Info(string.Format("Datacaptureprotocol export successful to {0}", filenameexport), MethodBase.GetCurrentMethod().Name);
                }

                responsedata.Add("depexportname", filenameexport);

                filenameexport = Path.Combine(requestdata.GetString("exportpath"), "cryptcontainer.json");                
                // The result is read through Result. ExportCryptContainer catches its own errors,
                // so false is its only failure signal, and here it is only logged.
                if (!this.ExportCryptContainer(filenameexport).Result)
                {
                    Log.Error("Cryptcontainer export failed");
                }
                else
                {
                    Log.Info("Cryptcontainer successful.");
                }

                responsedata.Add("cryptcontainerexportname", filenameexport);
                responsedata.Add("receiptsexportname", filenamereceiptexport);
                responsedata.RequestSuccesfully = true;
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// Writes an indented JSON document holding the chip card's AES key under "base64AESKey"
        /// and a "certificateOrPublicKeyMap" with one entry for each stored certificate. Any
        /// exception is logged and turns into false.
        /// </summary>
        private async Task<bool> ExportCryptContainer(string filename)
        {
            try
            {
                BsonDocument root = new BsonDocument();

                var chipcard = this.SignatureDevice as ATrustChipCard;
                root.Add("base64AESKey", chipcard.AESKey);

                var mapdoc = new BsonDocument();
                var certs = new BsonDocument();
                
                // With an empty filter the map lists every certificate ever recorded, not only
                // those used by the exported receipts.
                this.CertificateCollection = this.MongoDB.GetCollection<CertificateDocument>(RKSComponent.Component.CertificatesCollectionName);
                var filter = new BsonDocument();
                await this.CertificateCollection.Find(filter).ForEachAsync(certificate =>
                {
                    this.ExportCertificate(certificate, certs);
                });

                mapdoc.Add("certificateOrPublicKeyMap", certs);
                // AddRange copies the map element into the root, giving the shape { base64AESKey,
                // certificateOrPublicKeyMap: { serial: { ... } } }.
                root.AddRange(mapdoc);
                var writersettings = new JsonWriterSettings();
                writersettings.Indent = true;
                // File.CreateText creates or overwrites the file, so an earlier crypt container at
                // the same path is replaced.
                using (StreamWriter sw = File.CreateText(filename))
                {
                    sw.Write(root.ToJson(writersettings));
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, MethodBase.GetCurrentMethod().Name);
                return false;
            }            
        }

        /// <summary>
        /// Adds one map entry named by the certificate serial, holding the serial again as "id",
        /// the fixed device type "CERTIFICATE" and the user certificate; the root certificate is
        /// not part of this map.
        /// </summary>
        private void ExportCertificate(CertificateDocument certificatedoc, BsonDocument certificatesdoc)
        {
            BsonDocument doc = new BsonDocument {
                { certificatedoc.UserCertificateSerialNo, new BsonDocument { 
                    { "id", certificatedoc.UserCertificateSerialNo }, 
                    { "signatureDeviceType", "CERTIFICATE" }, { "signatureCertificateOrPublicKey", certificatedoc.UserCertificate } }
                    } 
                };
            certificatesdoc.AddRange(doc);
        }

        /// <summary>
        /// Exports a receipt in RKS-DCP file format
        /// </summary>
        private void ExportReceipt(RKSDocument doc, DataCaptureProtocol dcp)
        { 
            // Every receipt goes into the plain receipt export first, and the grouping below only
            // decides which signature group it joins. Consecutive receipts with the same
            // certificate serial share a group and a change of serial opens a new one, so serials
            // A, A, B, A give three groups with two, one and one receipts.
            var receiptdoc = doc as ReceiptDocument;               
                
            dcp.AddReceiptToExport(receiptdoc);

            // Receipts with the serial "0" are listed as bad and join no group.
            if (receiptdoc.CertificateSerialNo == "0")
            {
                dcp.AddBadReceipt(receiptdoc);
            }
            else
            {                    
                if (receiptdoc.CertificateSerialNo != this.ExportDEPCertSerialNo)
                {
                    // The certificate is looked up only when the serial changes; a serial with no
                    // stored certificate also lists the receipt as bad and leaves the current
                    // group and serial as they were.
                    var certdoc = this.GetCertificateDocument(receiptdoc.CertificateSerialNo);
                    if (certdoc == null)
                    {
                        dcp.AddBadReceipt(receiptdoc);
                    }
                    else
                    { 
                        var receiptgroup = dcp.CreateReceiptGroup(certdoc.UserCertificate, certdoc.RootCertificate);
                        dcp.AddReceipt(receiptgroup, receiptdoc);
                        // The new group becomes the current one, and keeping its serial sends the
                        // following receipts with that serial to the else branch without another
                        // lookup.
                        dcp.ReceiptGroup = receiptgroup;
                        this.ExportDEPCertSerialNo = receiptdoc.CertificateSerialNo;
                    }
                }
                else
                {
                    dcp.AddReceipt(dcp.ReceiptGroup, receiptdoc);
                }
            }          
        }

        /// <summary>
        /// Returns the stored certificate for a serial, or null when none matches or the lookup
        /// fails. First throws when nothing matches, and that is logged as an error like any other
        /// failure.
        /// </summary>
        private CertificateDocument GetCertificateDocument(string certificateserialno)
        {
            CertificateDocument certdoc = null;
            try
            { 
                BsonDocument filter = new BsonDocument("usercertificateserialno", certificateserialno);
                certdoc = this.CertificateCollection.Find(filter).First();
            }
            catch (Exception e)
            {
                Log.Error(e.Message, MethodBase.GetCurrentMethod().Name);
            }

            return certdoc;
        }

        /// <summary>
        /// Tracks device outages on the in-memory control document, which the caller then stores
        /// with its ReplaceOneAsync. When an outage is found, NextReceiptNo is kept as the first
        /// failed number; once the device is back, a collective receipt listing the failed receipts
        /// is signed, inserted and chained. An outage starting at NextReceiptNo 7, with receipts 7,
        /// 8 and 9 signed during it, gives collective receipt 10 listing those three, and
        /// NextReceiptNo becomes 11.
        /// </summary>
        private async Task CheckSignatureDevice(string cashregistername, ControlDocument controldocument)
        {          
            var chipcard = this.SignatureDevice as ATrustChipCard;
            if (chipcard.IsDeviceAvailable())
            {
                // Nothing changes when the device is available and no outage is recorded.
                if (controldocument.SignatureDeviceFailed)
                {
                    //////////////////////////////////////////////////////
                    /// AT DEP Sammelbeleg
                    //////////////////////////////////////////////////////

                    //Table with all receiptndumbers that had to fill with dummy signature.
                    var filter = Builders<RKSDocument>.Filter.Gte("receiptno", controldocument.FirstFailedReceiptId) &
                                 Builders<RKSDocument>.Filter.Eq(SignatureDeviceFailedAttributeName, true);
                    // The filter matches receipt numbers from the first failed one upward that
                    // carry the failed flag, so receipts from before the outage are not listed.
                    List<RKSDocument> faildreceipts = this.ReceiptCollection.Find(filter).ToList();                    

                    BsonArray receipts = new BsonArray();
                    // Each listed receipt keeps its machine code and number, with turnover fixed
                    // at "0" in the list.
                    foreach (var document in faildreceipts)
                    {
                        var receiptdoc = document as ReceiptDocument;
                        BsonDocument receipt = new BsonDocument
                        {
                            { "machinecode", receiptdoc.MachineCode },                        
                            { "receiptno", receiptdoc.ReceiptNo.ToString() }, 
                            { "turnover", "0" }
                        };
                        receipts.Add(receipt);
                    }

                    ReceiptDocument zeroreceipt = new ReceiptDocument(ReceiptDocument.ReceiptTypes.Collective);
                    // The collective receipt is signed with an empty tax set, the current turnover
                    // counter as its code, NextReceiptNo as its number and LastChainValue as its
                    // chain input, the same way CreateZeroReceipt signs.
                    SignatureData sd = chipcard.CreateReceipt(new ReceiptTax(), string.Format("{0}", controldocument.TurnoverCount),
                        cashregistername, string.Format("{0}", controldocument.NextReceiptNo), controldocument.LastChainValue);

                    zeroreceipt.Content = new BsonDocument().Add("receipts", receipts);
                    zeroreceipt.ReceiptNo = controldocument.NextReceiptNo;
                    zeroreceipt.CertificateSerialNo = sd.CertificateSerial;
                    zeroreceipt.ReceiptData = sd.ToString();
                    zeroreceipt.JWSHeader = sd.JWSHeader;
                    zeroreceipt.Signature = sd.Signature;
                    zeroreceipt.JWSPayload = sd.JWSPayload;
                    zeroreceipt.MachineCode = sd.GetMachineCode();
                    zeroreceipt.OCRCode = sd.GetOCRCode();

                    // The collective receipt is inserted straight away; the control document
                    // fields changed below are stored only by the caller's ReplaceOneAsync.
                    await this.ReceiptCollection.InsertOneAsync(zeroreceipt);

                    //embbed the zero receipt document into the control document.
                    ControlDocument cdoc = controldocument;
                    // The same list plus the collective receipt's number, OCR code, timestamp and
                    // turnover stays on the control document, so the caller can return it as
                    // "embeddedreceipt".
                    var embeddedreceipt = new BsonDocument {
                            { "receipts", receipts },
                            { "receiptname", "Sammelbeleg" },
                            { "rksreceiptno", zeroreceipt.ReceiptNo.ToString() },
                            { "rksocrcode", zeroreceipt.OCRCode },
                            { "timestamp", zeroreceipt.Timestamp.ToString() },
                            { "turnover", controldocument.TurnoverCount.ToString() }
                        };
                    cdoc.EmbeddedReceipt = embeddedreceipt;

                    // Chaining on the collective receipt and advancing the number puts the
                    // caller's receipt right after it; clearing the failure fields ends the
                    // outage.
                    controldocument.LastChainValue = sd.CalculateChainValue();
                    controldocument.NextReceiptNo++;
                    controldocument.FirstFailedReceiptId = 0;
                    controldocument.SignatureDeviceFailed = false;
                }
            }
            else
            {
                // Only the first call during an outage records FirstFailedReceiptId, so later
                // calls keep the start of the range; receipts signed in the meantime copy the
                // failed flag from the control document.
                if (controldocument.SignatureDeviceFailed == false)
                {
                    controldocument.SignatureDeviceFailed = true;
                    controldocument.FirstFailedReceiptId = controldocument.NextReceiptNo;
                }
            }
        }

        /// <summary>
        /// 1.CreateSignatureDevice
        /// 2.CreateHashValueOfReceipt
        /// 3.CreateReceipt
        ///  - parse OrderContent
        ///  - create RKSDocument
        ///  - create ReceiptContent RKSDocument
        /// 4.SaveSignedReceipt
        /// </summary>
        /// <param name="requestdata">DataContainer reference</param>
        /// <returns>Task<DataContainer></returns>
        private async Task<DataContainer> PayTableAsync(DataContainer requestdata)
        {
            // A receipt is inserted only after the replace of its control document is
            // acknowledged, and both use the number and chain value computed in this call.
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));

            try
            {                
                ////SUMM: 1

                //SUMM: 1.1 StartBeleg -> comes in control document                    
                var cashregistername = requestdata.GetString(CashRegisterAttributeName);                    
                // A null control document means it could neither be read nor created; the response
                // then carries no receipt fields.
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }
                
                ////SUMM: 2

                await this.CheckSignatureDevice(cashregistername, controldocument);           

                ////SUMM: 3
                bool istraineereceipt = false;
                if (requestdata.GetIntData(TraineeReceiptAttributeName) == 1)
                { 
                    istraineereceipt = true;
                }

                bool issummaryneutralreceipt = false;
                if (requestdata.GetIntData(SummaryNeutralAttributeName) == 1)
                {
                    issummaryneutralreceipt = true;
                }                

                ////SUMM: 3.1
                ReceiptTax taxrates = new ReceiptTax();
                taxrates.SetTaxes(requestdata.GetString(TaxRateAmountsAttributeName));

                ////SUMM: 3.2
                string receiptcode = "";
                ReceiptDocument newreceipt = null;
                // Trainee receipts use the code "TRA" and leave the turnover counter alone. Other
                // receipts add the tax amount to the counter unless they are summary-neutral, then
                // use the counter as their code: with a counter of 1500 and CalculateTax returning
                // 250 the counter becomes 1750 and the code is "1750", while a summary-neutral
                // receipt keeps 1500 and uses "1500".
                if (istraineereceipt)
                {
                    newreceipt = new ReceiptDocument(ReceiptDocument.ReceiptTypes.TraineePay);
                    receiptcode = "TRA";
                }
                else
                {
                    //Controldocument.talstatus exist only onece in the database.
                    //For combinatorbuild it must ignored also.
                    if (issummaryneutralreceipt == false)
                    { 
                        controldocument.TurnoverCount += (ulong)taxrates.CalculateTax();
                    }

                    receiptcode = controldocument.TurnoverCount.ToString();
                    newreceipt = new ReceiptDocument(ReceiptDocument.ReceiptTypes.Pay);
                }

                ////SUMM: 3.3
                //// Signatureclass is ATrustChipCard 
                var chipcard = this.SignatureDevice as ATrustChipCard;

                // The number is read before the increment below, so the receipt gets the current
                // NextReceiptNo; a control document at 2 gives receipt 2 and moves on to 3.
                ulong receiptno = controldocument.NextReceiptNo;
                // Signing takes the previous chain value, which links this receipt to the one
                // before it; the new chain value is computed from the result further down.
                var signaturedata = chipcard.CreateReceipt(taxrates, receiptcode, cashregistername, string.Format("{0}", receiptno), controldocument.LastChainValue);

                ////SUMM: 3.4
                newreceipt.ReceiptNo = receiptno;
                newreceipt.CertificateSerialNo = signaturedata.CertificateSerial;
                newreceipt.ReceiptData = signaturedata.ToString();                
                newreceipt.JWSHeader = signaturedata.JWSHeader;
                newreceipt.Signature = signaturedata.Signature;
                newreceipt.JWSPayload = signaturedata.JWSPayload;
                newreceipt.MachineCode = signaturedata.GetMachineCode();

                // The orders string is parsed as BSON as it was sent, with its escapes.
                var orderscombined = BsonSerializer.Deserialize<BsonArray>(requestdata.GetString(OrdersContentAttributeName));                
                newreceipt.Content = new BsonDocument().Add(OrdersContentAttributeName, orderscombined);

                ////SUMM: 5. SaveSignedReceipt                
                newreceipt.SignatureDeviceFailed = controldocument.SignatureDeviceFailed;

                // The chain value and number advance only in memory here; they reach the database
                // with the replace below.
                controldocument.LastChainValue = signaturedata.CalculateChainValue();
                controldocument.NextReceiptNo++;

                //// Replace the control document into the reciept collection.
                var filter = new BsonDocument(DocumentIDName, controldocument.Key);
                // The control document is replaced by its key before the receipt is inserted. If
                // the replace is not acknowledged, nothing is inserted, and the response gets no
                // fields and no success flag from this block.
                var result = await this.ReceiptCollection.ReplaceOneAsync(filter, controldocument);

                if (result.IsAcknowledged)
                {
                    await this.ReceiptCollection.InsertOneAsync(newreceipt);

                    responsedata.Add("rksreceiptno", receiptno.ToString());
                    responsedata.Add("rksdocumentid", newreceipt.Key.ToString());
                    responsedata.Add("rksmachinecode", newreceipt.MachineCode);
                    responsedata.Add("rksocrcode", signaturedata.GetOCRCode());
                    responsedata.Add("timestamp", newreceipt.Timestamp.ToString());
                    // The flag is reported as "1" only while the control document still records an
                    // outage after CheckSignatureDevice.
                    if (controldocument.SignatureDeviceFailed)
                    {
                        responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                    }

                    // The embedded receipt is not stored with the control document, so only the
                    // response of the call that created the start or collective receipt returns it.
                    if (controldocument.EmbeddedReceipt != null)
                    {
                        responsedata.Add("embeddedreceipt", controldocument.EmbeddedReceipt.ToJson());
                    }

                    responsedata.RequestSuccesfully = result.IsAcknowledged;
                }
            }
            catch (AccessViolationException ave)
            {
                // AccessViolationException comes from GetControlDocumentAsync when the control
                // document is sealed, and it is answered with error code 1001.
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// Same flow as PayTableAsync, except that the stored receipt type is TraineeVoid or Void.
        /// Non-trainee, non-summary-neutral calls still add the CalculateTax result to the turnover
        /// counter.
        /// </summary>
        private async Task<DataContainer> RestoreTableAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));

            try
            {
                ////SUMM: 1.1 StartBeleg -> comes in control document                    
                var cashregistername = requestdata.GetString(CashRegisterAttributeName);                
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }
                                                
                ////SUMM: 2

                await this.CheckSignatureDevice(cashregistername, controldocument);            
                
                ////SUMM: 3
                bool istraineereceipt = false;
                if (requestdata.GetIntData(TraineeReceiptAttributeName) == 1)
                {
                    istraineereceipt = true;
                }

                bool issummaryneutralreceipt = false;
                if (requestdata.GetIntData(SummaryNeutralAttributeName) == 1)
                {
                    issummaryneutralreceipt = true;
                }
                
                ////SUMM: 3.1
                ReceiptTax taxrates = new ReceiptTax();
                taxrates.SetTaxes(requestdata.GetString(TaxRateAmountsAttributeName));

                ////SUMM: 3.2
                string receiptcode = "";
                ReceiptDocument newreceipt = null;
                if (istraineereceipt)
                {
                    newreceipt = new ReceiptDocument(ReceiptDocument.ReceiptTypes.TraineeVoid);
                    receiptcode = "TRA";
                }
                else
                {
                    //Controldocument.talstatus exist only onece in the database.
                    //For combinatorbuild it must ignored also.
                    if (issummaryneutralreceipt == false)
                    { 
                        controldocument.TurnoverCount += (ulong)taxrates.CalculateTax();
                    }

                    receiptcode = controldocument.TurnoverCount.ToString();
                    newreceipt = new ReceiptDocument(ReceiptDocument.ReceiptTypes.Void);
                }

                ////SUMM: 3.3
                //// Signatureclass is ATrustChipCard 
                var chipcard = this.SignatureDevice as ATrustChipCard;
                ulong receiptno = controldocument.NextReceiptNo;
                var signaturedata = chipcard.CreateReceipt(taxrates, receiptcode, cashregistername, string.Format("{0}", receiptno), controldocument.LastChainValue);

                ////SUMM: 3.4
                newreceipt.ReceiptNo = receiptno;
                newreceipt.CertificateSerialNo = signaturedata.CertificateSerial;
                newreceipt.ReceiptData = signaturedata.ToString();                
                newreceipt.JWSHeader = signaturedata.JWSHeader;
                newreceipt.Signature = signaturedata.Signature;
                newreceipt.JWSPayload = signaturedata.JWSPayload;
                newreceipt.MachineCode = signaturedata.GetMachineCode();

                var orderscombined = BsonSerializer.Deserialize<BsonArray>(requestdata.GetString(OrdersContentAttributeName));                
                newreceipt.Content = new BsonDocument().Add(OrdersContentAttributeName, orderscombined);

                ////SUMM: 5. SaveSignedReceipt                
                newreceipt.SignatureDeviceFailed = controldocument.SignatureDeviceFailed;

                controldocument.LastChainValue = signaturedata.CalculateChainValue();
                controldocument.NextReceiptNo++;

                //// Replace the control document into the reciept collection.
                var filter = new BsonDocument(DocumentIDName, controldocument.Key);
                var result = await this.ReceiptCollection.ReplaceOneAsync(filter, controldocument);
                if (result.IsAcknowledged)
                {
                    await this.ReceiptCollection.InsertOneAsync(newreceipt);

                    responsedata.Add("rksreceiptno", receiptno.ToString());
                    responsedata.Add("rksdocumentid", newreceipt.Key.ToString());
                    responsedata.Add("rksmachinecode", newreceipt.MachineCode);
                    responsedata.Add("rksocrcode", signaturedata.GetOCRCode());
                    responsedata.Add("timestamp", newreceipt.Timestamp.ToString());

                    if (controldocument.SignatureDeviceFailed)
                    {
                        responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                    }

                    if (controldocument.EmbeddedReceipt != null)
                    {
                        responsedata.Add("embeddedreceipt", controldocument.EmbeddedReceipt.ToJson());
                    }

                    responsedata.RequestSuccesfully = result.IsAcknowledged;
                }
            }
            catch (AccessViolationException ave)
            {
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        private async Task<DataContainer> GetStartReceiptAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();

            // Here the collection name also serves as the register name passed to
            // GetControlDocumentAsync, and no device check runs.
            var cashregistername = requestdata.GetString("collectionname");
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(cashregistername);                     

            try
            {
                // Reading the control document first means a missing one is created here along
                // with the start receipt, which the lookup below then finds.
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }

                var chipcard = this.SignatureDevice as ATrustChipCard;

                // The start receipt is found by its receipt type; FirstAsync throws when there is
                // none, and the general catch turns that into a failed response.
                var filter = new BsonDocument("receipttype", ReceiptDocument.ReceiptTypes.Start.ToString());                
                var startreceipt = await this.ReceiptCollection.Find(filter).FirstAsync();
                var receiptdoc = startreceipt as ReceiptDocument;

                responsedata.Add("receiptname", "Startbeleg");
                responsedata.Add("rksreceiptno", receiptdoc.ReceiptNo);
                // The OCR code comes from the content that GetControlDocumentAsync wrote for the
                // start receipt, and turnover is reported as 0.
                responsedata.Add("rksocrcode", receiptdoc.Content.GetElement("ocrcode").Value.ToString());
                responsedata.Add("rksmachinecode", receiptdoc.MachineCode);
                responsedata.Add("turnover", 0);                
                responsedata.Add("aeskey", chipcard.AESKey);
                responsedata.Add("timestamp", receiptdoc.Timestamp.ToString());                                
                if (receiptdoc.SignatureDeviceFailed)
                {
                    responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                }

                responsedata.RequestSuccesfully = true;
            }
            catch (AccessViolationException ave)
            {
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// Signs a zero receipt of type Control through CreateZeroReceipt and stores it in the same
        /// replace-then-insert order as PayTableAsync; the response reports the turnover counter,
        /// which a zero receipt does not change.
        /// </summary>
        private async Task<DataContainer> CreateControlReceiptAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));

            try
            {

                var cashregistername = requestdata.GetString(CashRegisterAttributeName);
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }

                await this.CheckSignatureDevice(cashregistername, controldocument);                

                var newreceipt = this.CreateZeroReceipt(controldocument, ReceiptDocument.ReceiptTypes.Control, cashregistername);

                var filter = new BsonDocument(DocumentIDName, controldocument.Key);
                var result = await this.ReceiptCollection.ReplaceOneAsync(filter, controldocument);
                if (result.IsAcknowledged)
                {
                    await this.ReceiptCollection.InsertOneAsync(newreceipt);

                    if (controldocument.SignatureDeviceFailed)
                    {
                        responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                    }

                    if (controldocument.EmbeddedReceipt != null)
                    {
                        responsedata.Add("embeddedreceipt", controldocument.EmbeddedReceipt.ToJson());
                    }

                    responsedata.Add("receiptname", "Kontrollbeleg");
                    responsedata.Add("rksreceiptno", newreceipt.ReceiptNo);
                    responsedata.Add("rksocrcode", newreceipt.OCRCode);
                    responsedata.Add("rksmachinecode", newreceipt.MachineCode);
                    responsedata.Add("turnover", controldocument.TurnoverCount);
                    responsedata.Add("timestamp", newreceipt.Timestamp.ToString());                
                    responsedata.RequestSuccesfully = result.IsAcknowledged;
                }                
            }
            catch (AccessViolationException ave)
            {
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// Monthly variant of the zero-receipt flow in CreateControlReceiptAsync; only the receipt
        /// type and the receipt name differ.
        /// </summary>
        private async Task<DataContainer> CreateMonthReceiptAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));             

            try
            {
                var cashregistername = requestdata.GetString(CashRegisterAttributeName);
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }

                await this.CheckSignatureDevice(cashregistername, controldocument);                
                var newreceipt = this.CreateZeroReceipt(controldocument, ReceiptDocument.ReceiptTypes.Monthly, cashregistername);

                var filter = new BsonDocument(DocumentIDName, controldocument.Key);
                var result = await this.ReceiptCollection.ReplaceOneAsync(filter, controldocument);
                if (result.IsAcknowledged)
                {
                    await this.ReceiptCollection.InsertOneAsync(newreceipt);

                    if (controldocument.SignatureDeviceFailed)
                    {
                        responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                    }

                    if (controldocument.EmbeddedReceipt != null)
                    {
                        responsedata.Add("embeddedreceipt", controldocument.EmbeddedReceipt.ToJson());
                    }

                    responsedata.Add("receiptname", "Monatsbeleg");
                    responsedata.Add("rksreceiptno", newreceipt.ReceiptNo);
                    responsedata.Add("rksocrcode", newreceipt.OCRCode);
                    responsedata.Add("rksmachinecode", newreceipt.MachineCode);
                    responsedata.Add("turnover", controldocument.TurnoverCount);
                    responsedata.Add("timestamp", newreceipt.Timestamp.ToString());
                    responsedata.RequestSuccesfully = result.IsAcknowledged;
                }
            }
            catch (AccessViolationException ave)
            {
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// Yearly variant of the same zero-receipt flow.
        /// </summary>
        private async Task<DataContainer> CreateYearReceiptAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));
            try
            {
                var cashregistername = requestdata.GetString(CashRegisterAttributeName);
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }

                await this.CheckSignatureDevice(cashregistername, controldocument);               
                var newreceipt = this.CreateZeroReceipt(controldocument, ReceiptDocument.ReceiptTypes.Yearly, cashregistername);
                var filter = new BsonDocument(DocumentIDName, controldocument.Key);
                var result = await this.ReceiptCollection.ReplaceOneAsync(filter, controldocument);
                if (result.IsAcknowledged)
                {
                    await this.ReceiptCollection.InsertOneAsync(newreceipt);

                    if (controldocument.SignatureDeviceFailed)
                    {
                        responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                    }

                    if (controldocument.EmbeddedReceipt != null)
                    {
                        responsedata.Add("embeddedreceipt", controldocument.EmbeddedReceipt.ToJson());
                    }

                    responsedata.Add("receiptname", "Jahresbeleg");
                    responsedata.Add("rksreceiptno", newreceipt.ReceiptNo);
                    responsedata.Add("rksocrcode", newreceipt.OCRCode);
                    responsedata.Add("rksmachinecode", newreceipt.MachineCode);
                    responsedata.Add("turnover", controldocument.TurnoverCount);
                    responsedata.Add("timestamp", newreceipt.Timestamp.ToString());                                      
                    responsedata.RequestSuccesfully = result.IsAcknowledged;
                }
            }
            catch (AccessViolationException ave)
            {
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// End variant of the zero-receipt flow, which also seals the control document.
        /// </summary>
        private async Task<DataContainer> CreateEndReceiptAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();
            this.ReceiptCollection = this.MongoDB.GetCollection<RKSDocument>(requestdata.GetString("collectionname"));
            
            try
            {
                var cashregistername = requestdata.GetString(CashRegisterAttributeName);
                var controldocument = await this.GetControlDocumentAsync(cashregistername);
                if (controldocument == null)
                {
                    return responsedata;
                }

                await this.CheckSignatureDevice(cashregistername, controldocument);               
                var newreceipt = this.CreateZeroReceipt(controldocument, ReceiptDocument.ReceiptTypes.End, cashregistername);
                // The seal is set before the replace, so it is stored together with the end
                // receipt's chain update. Afterwards GetControlDocumentAsync throws for this
                // collection, and the signing and start receipt requests on it answer with error
                // code 1001.
                controldocument.DatabaseSealed = true;

                var filter = new BsonDocument(DocumentIDName, controldocument.Key);
                var result = await this.ReceiptCollection.ReplaceOneAsync(filter, controldocument);
                if (result.IsAcknowledged)
                {
                    await this.ReceiptCollection.InsertOneAsync(newreceipt);

                    if (controldocument.SignatureDeviceFailed)
                    {
                        responsedata.Add(SignatureDeviceFailedAttributeName, "1");
                    }

                    if (controldocument.EmbeddedReceipt != null)
                    {
                        responsedata.Add("embeddedreceipt", controldocument.EmbeddedReceipt.ToJson());
                    }

                    responsedata.Add("receiptname", "Schlussbeleg");
                    responsedata.Add("rksreceiptno", newreceipt.ReceiptNo);
                    responsedata.Add("rksocrcode", newreceipt.OCRCode);
                    responsedata.Add("rksmachinecode", newreceipt.MachineCode);
                    responsedata.Add("turnover", controldocument.TurnoverCount);
                    responsedata.Add("timestamp", newreceipt.Timestamp.ToString());                    
                    responsedata.RequestSuccesfully = result.IsAcknowledged;
                }
            }
            catch (AccessViolationException ave)
            {
                Log.Error(ave.Message);
                responsedata.RequestSuccesfully = false;
                responsedata.ErrorCode = 1001;

            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), MethodBase.GetCurrentMethod().Name);
                responsedata.RequestSuccesfully = false;
            }

            return responsedata;
        }

        /// <summary>
        /// Builds and signs a receipt with no taxes at NextReceiptNo, using the turnover counter as
        /// its code and keeping the counter as a double under "turnover". It advances the chain
        /// value and number on the control document, leaves the counter unchanged and writes
        /// nothing; the caller replaces the control document and inserts the receipt. With
        /// NextReceiptNo 42 the receipt gets number 42 and the control document moves to 43.
        /// </summary>
        private ReceiptDocument CreateZeroReceipt(ControlDocument controldocument, ReceiptDocument.ReceiptTypes type, string cashregistername)
        {            
            ReceiptDocument newreceipt = new ReceiptDocument(type);
            var chipcard = this.SignatureDevice as ATrustChipCard;
            SignatureData signaturedata = chipcard.CreateReceipt(new ReceiptTax(), string.Format("{0}", controldocument.TurnoverCount),
                        cashregistername, string.Format("{0}", controldocument.NextReceiptNo), controldocument.LastChainValue);
                        
            newreceipt.ReceiptNo = controldocument.NextReceiptNo;
            newreceipt.CertificateSerialNo = signaturedata.CertificateSerial; 
            newreceipt.ReceiptData = signaturedata.ToString();
            newreceipt.JWSHeader = signaturedata.JWSHeader;
            newreceipt.Signature = signaturedata.Signature;
            newreceipt.JWSPayload = signaturedata.JWSPayload;
            newreceipt.MachineCode = signaturedata.GetMachineCode();
            newreceipt.OCRCode = signaturedata.GetOCRCode();
            BsonDocument content = new BsonDocument();
            content.Add("turnover", (double)controldocument.TurnoverCount);
            newreceipt.Content = content;

            newreceipt.SignatureDeviceFailed = controldocument.SignatureDeviceFailed;
            controldocument.LastChainValue = signaturedata.CalculateChainValue();
            controldocument.NextReceiptNo++;

            return newreceipt;
        }

        /// <summary>
        /// Returns the collection's control document, creating it together with the start receipt
        /// when the collection has none. A sealed control document raises AccessViolationException
        /// to the caller, and a failed creation returns null.
        /// </summary>
        private async Task<ControlDocument> GetControlDocumentAsync(string cashregistername)
        {
            ControlDocument controldocument = null;
            try
            {
                // Only the first document whose type value is "control" is used.
                var filter = new BsonDocument(DocumentTypeName, RKSDocument.DocumentTypes.control.ToString());
                var cursor = this.ReceiptCollection.Find(filter);
                var control = await cursor.FirstAsync();
                controldocument = control as ControlDocument;
                // A sealed control document stops the request here, before any device check or
                // signature.
                if (controldocument.DatabaseSealed)
                {
                    Log.Info("Database is sealed!");
                    throw new AccessViolationException("Database is selaed");
                }
            }
            catch (AccessViolationException ae)
            {
                // The message is written to the console and rethrown in a new
                // AccessViolationException, which the callers' own catch blocks turn into error
                // code 1001.
                Console.WriteLine(ae.Message);
                throw new AccessViolationException(ae.Message);
            }
            catch (InvalidOperationException)
            {
                // Only an empty lookup (FirstAsync finds no control document) leads here and
                // creates the control document and start receipt; a read error reaches the caller.
                try
                {
                    //Is throwed by .First() in case the controldocument not exist.
                    //Now create the control and the startreceipt and insert it.
                    controldocument = new ControlDocument();

                    // This runs against the new control document before the start receipt is
                    // signed. If the card is missing, the start receipt is marked as failed and
                    // the failed range begins at receipt 1, which is the default NextReceiptNo
                    // before it is set to 2.
                    await this.CheckSignatureDevice(cashregistername, controldocument);                    
                    ReceiptDocument startreceipt = new ReceiptDocument(ReceiptDocument.ReceiptTypes.Start);
                    
                    var chipcard = this.SignatureDevice as ATrustChipCard;
                    // The start receipt is signed with the device's own start-receipt call instead
                    // of CreateReceipt and gets number 1, with no chain value passed in.
                    SignatureData signaturedata = chipcard.CreateStartReceipt(cashregistername);                     
                    startreceipt.ReceiptNo = 1;
                    startreceipt.ReceiptData = signaturedata.ToString();
                    startreceipt.Signature = signaturedata.Signature;
                    startreceipt.JWSHeader = signaturedata.JWSHeader;
                    startreceipt.JWSPayload = signaturedata.JWSPayload;
                    startreceipt.CertificateSerialNo = signaturedata.CertificateSerial;                    
                    startreceipt.MachineCode = signaturedata.GetMachineCode();
                    startreceipt.OCRCode = signaturedata.GetOCRCode();
                    startreceipt.SignatureDeviceFailed = controldocument.SignatureDeviceFailed;

                    // GetStartReceiptAsync later reads the OCR code back from this content.
                    BsonDocument content = new BsonDocument
                    {    
                        { "turnover", (double)controldocument.TurnoverCount },
                        { "ocrcode", startreceipt.OCRCode },
                        { "aeskey", chipcard.AESKey }
                    };
                    startreceipt.Content = content;

                    // This copy returns through the first caller's response: the same control
                    // document object is handed back, so PayTableAsync and the other callers find
                    // EmbeddedReceipt set and add it.
                    var embeddedreceipt = new BsonDocument
                    {      
                        { "receiptname", "Startbeleg" },
                        { "rksreceiptno", "1" },
                        { "rksocrcode", startreceipt.OCRCode },
                        { "rksmachinecode", startreceipt.MachineCode },      
                        { "turnover", "0" },
                        { "timestamp", startreceipt.Timestamp.ToString() },
                        { "aeskey", chipcard.AESKey },                        
                        { SignatureDeviceFailedAttributeName, startreceipt.SignatureDeviceFailed }
                    };
                    controldocument.EmbeddedReceipt = embeddedreceipt;

                    controldocument.LastChainValue = signaturedata.CalculateChainValue();
                    // Setting NextReceiptNo to 2 and the chain value from the start receipt makes
                    // the first later receipt number 2, chained on the start receipt.
                    controldocument.NextReceiptNo = 2;                    
                    // The control document is inserted before the start receipt; if either insert
                    // throws, the catch below returns null.
                    await this.ReceiptCollection.InsertOneAsync(controldocument);
                    await this.ReceiptCollection.InsertOneAsync(startreceipt);
                }
                catch (Exception e)
                { 
                    Log.Error(e, MethodBase.GetCurrentMethod().Name);
                    // The caller answers a failure instead of signing on a control document that
                    // was not stored.
                    controldocument = null;
                }
            }

            return controldocument;
        }
    }
}
