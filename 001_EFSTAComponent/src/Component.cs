using BrameTia.Encoder;
using BrameTia.Plugin;
using BrameTia.SQL;
using BrameTia.BrivaNiaCoreComponent;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using NLog;
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Net;

namespace EFSTAComponent
{
    #region Component Class
    /// <summary>
    /// Plugin entry class. Configure must succeed before PayTable is called, because RestServiceAPI
    /// is only assigned there.
    /// </summary>
    [MPECComponentClass(Info = "EFSTA", State = 1)]
    public class Component : BrivaNiaComponent
    {
        #region Attibutes
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private Uri RestServiceAPI;
        #endregion

        #region Constructor
        /// <summary>
        /// <para>Initialize the <see cref="Component"/>class.</para>
        /// </summary>
        /// <param name="name"></param>
        public Component(String name) : base(name)
        {
            // Hands this class's NLog logger to the base component, so base-class messages go to
            // the same log.
            MPECLog = Log;
            // Database messages are routed into the component log. The handler is never removed,
            // so it lives as long as POSDatabase holds it.
            POSDatabase.LogMessage += WriteLog;
        }
        #endregion

        /// <summary>
        /// <para>Configure the national caissa connection from name. The <see cref="ConfigurationSection"/> will be cast to specific configuration <see cref="Configuration"/> and read the configuration.</para>
        /// <para>First the REST-Service will be tested with a GET request on /state path.</para>
        /// <para>Then the LocalStorage table will be to check or create in the Database.</para>
        /// </summary>
        /// <param name="section"></param>
        /// <returns type="bool">true, if the configuration was successfull</returns>
        public bool Configure(ConfigurationSection section)
        {
            // An "as" cast gives null for any other section type. The later options.RestAPI access
            // then throws, and the general catch turns that into false.
            var options = section as Configuration;
            try
            {
                // The Uri constructor throws on an empty or relative address. That is caught below
                // as a failed configuration.
                RestServiceAPI = new Uri(options.RestAPI);
                // Blocking on the async check keeps Configure synchronous. If the service cannot
                // be reached, the database is not touched at all.
                var check = EFSTAServiceAvailable();
                check.Wait();
                if (!check.Result)
                {
                    Log.Error("EFSTA Service not available.");
                    return false;
                }
                Log.Info(String.Format("REST Service Location: {0}", RestServiceAPI));

                // The connection is opened here and closed once the table check is done. A failure
                // to open it ends configuration without creating the table.
                if(!POSDatabase.InitiateSQLDatabase(GetDBConnectionString()))
                {
                    return false;
                }
                // The table is named after the component, so two configured instances with
                // different names keep separate counters.
                LocalStorage table = new LocalStorage(ComponentName);
                POSDatabase.CheckDBTable(table);
                POSDatabase.CloseConnection();
                Log.Info("Database checked successfull.");
                return true;
            }
            catch (SqlException ex)
            {
                Log.Error(ex.Message);
                return false;
            }
            catch (ConfigurationErrorsException ex)
            {
                Log.Error(ex.BareMessage);
                Log.Error(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return false;
            }
        }

        private async Task<bool> EFSTAServiceAvailable()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage message_service = await client.GetAsync(new Uri(String.Format("{0}://{1}/state", RestServiceAPI.Scheme, RestServiceAPI.Authority)));
                    // Any non-2xx status throws here and ends up as false. This method never
                    // throws.
                    message_service.EnsureSuccessStatusCode();
                    Log.Info(await message_service.Content.ReadAsStringAsync());
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Checking EFSTA Service: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Returns the current counter and stores the counter plus one in the row with Id 1. On the
        /// first call it writes 2 and returns "1", so the sequence goes 1, 2, 3, and so on. Any
        /// error is logged and passed on to PayTableAsync, which answers the request as failed.
        /// </summary>
        private String GetNextTransactionNumber()
        {
            try
            {
                LocalStorage id_record = new LocalStorage(ComponentName);
                String result = "";
                // Only the row with Id 1 holds the counter. The command builder derives the INSERT
                // and UPDATE statements from this SELECT.
                using (SqlDataAdapter id_adapter = POSDatabase.BuildAdapter(String.Format("SELECT * FROM {0} WHERE Id={1}", id_record.TableName, 1)))
                {
                    using (SqlCommandBuilder builder = new SqlCommandBuilder(id_adapter))
                    {
                        if (id_adapter.Fill(id_record) == 0)
                        {
                            var doc = new BsonDocument();
                            // The first receipt uses number 1, so the stored value is already the
                            // next number, 2.
                            doc.Add("transactionno", 2);
                            id_record.DataContent = doc.ToJson();
                            id_record.AddRecord();
                            result = "1";
                        }
                        else
                        {
                            // The Data column holds the counter as JSON, such as {"transactionno":
                            // 5}. Here 5 is returned and 6 is written back.
                            var doc = BsonSerializer.Deserialize<BsonDocument>((string)id_record.Rows[0]["Data"]);
                            var id = doc.GetValue("transactionno");
                            long new_id = id.ToInt64() + 1;
                            doc.Set("transactionno", new_id);
                            id_record.Rows[0]["Data"] = doc.ToJson();
                            result = id.ToString();
                        }
                        // Writes either the new row or the changed row. Without this call the same
                        // number would be handed out again.
                        id_adapter.Update(id_record);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                // No receipt goes to the service without its number.
                throw;
            }
        }

        /// <summary>
        /// <para>Process a valid receipt json to the EFSTA service.</para>
        /// <para>Build a valid <see cref="TransactionDocument"/> and process to the <see cref="RestServiceAPI"/>.</para>
        /// <para><b>Request:</b></para>
        /// <list type="">
        ///     <listheader>
        ///         <item>
        ///             name: paytable
        ///         </item>
        ///     </listheader>
        ///     <item>
        ///         <term>string: orders</term>
        ///         <description>Bson array of ordered positions.</description>
        ///     </item>
        ///     <item>
        ///         <term>string: taxrateamounts</term>
        ///         <description>Bson array of taxes.</description>
        ///     </item>
        ///     <item>
        ///         <term>string: paydata</term>
        ///         <description>Bson array of pay documents.</description>
        ///     </item>
        ///     <item>
        ///         <term>string: receipttimestamp</term>
        ///         <description>ISO 8601 Timestamp witch UTC Offset.</description>
        ///     </item>
        ///     <item>
        ///         <term>string: transactionlocation</term>
        ///         <description>Location Identification.</description>
        ///     </item>
        ///     <item>
        ///         <term>string: terminalid</term>
        ///         <description>Terminal Identification.</description>
        ///     </item>
        ///     <item>
        ///         <term>string: tableamount</term>
        ///         <description>Amount.</description>
        ///     </item>
        /// </list>
        /// <para><b>Response:</b></para>
        /// <para>On success the response data contains the keys 'efstasequenceno', 'efstaerrorcode', 'efstafiscalno', 'efstafiscallabel' and 'efstatransactionno'.</para>
        /// <para><b>Response Error</b></para>
        /// <para>If the response xml file contains an error message, the response data will include non success "RequestSuccesfully":"false" and the keys 'efstaerrorcode' and 'usermessage'.</para>
        /// </summary>
        /// <param name="requestdata">Json data request.</param>
        /// <returns type="DataContainer"></returns>
        [MPECMethod(Info = "PayTable", State = 1)]
        public DataContainer PayTable(DataContainer requestdata)
        {
            // MethodLock serialises payments, so two receipts cannot read the same counter before
            // it is updated.
            lock (MethodLock)
            {
                // Waits synchronously for the async work, because the plugin method signature is
                // synchronous.
                var r = PayTableAsync(requestdata);
                r.Wait();
                return r.Result;
            }
        }

        #region Receipt Attributes
        private const string TransactionLocationAttributeName = "transactionlocation";                                              
        private const string TerminalIDAttributeName = "terminalid";                                                                              
        private const string ReceiptTimestampAttributeName = "receipttimestamp";                                                                       
        private const string OrdersAttributeName = "orders";                                                                       
        public const string TaxRateAmountsAttributeName = "taxrateamounts";                                                          
        public const string TableAmountAttributeName = "tableamount";                                                             
        public const string PayDataAttributeName = "paydata";
        #endregion

        private async Task<DataContainer> PayTableAsync(DataContainer requestdata)
        {
            DataContainer responsedata = new DataContainer();
            try
            {
                var doc = new TransactionDocument();
                doc.Timestamp = requestdata.GetString(ReceiptTimestampAttributeName);
                doc.TransactionLocation = requestdata.GetString(TransactionLocationAttributeName);
                doc.TerminalId = requestdata.GetString(TerminalIDAttributeName);
                doc.Orders = requestdata.GetString(OrdersAttributeName);
                doc.Taxes = requestdata.GetString(TaxRateAmountsAttributeName);
                doc.TableAmount = requestdata.GetString(TableAmountAttributeName);
                doc.Pays = requestdata.GetString(PayDataAttributeName);
                // The number is taken before the request is sent. A failed post still uses up the
                // number, which is never handed out again.
                doc.TransactionNumber = GetNextTransactionNumber();
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
                    // StringContent sends the XML with a text/plain content type. Only the Accept
                    // header asks for XML back.
                    var message = new StringContent(doc.Create());
                    HttpResponseMessage httpresponse = await client.PostAsync(RestServiceAPI, message);

                    ResponseDocument responsedoc = new ResponseDocument();
                    // The body is parsed whatever the status code, so error details can be logged.
                    // If parsing fails, the result-code reads below throw on the null node and
                    // land in the catch.
                    if (!responsedoc.SetContent(await httpresponse.Content.ReadAsStringAsync()))
                    {
                        Log.Error("not a valid xml response");
                        responsedata.RequestSuccesfully = false;
                    }

                    if (httpresponse.IsSuccessStatusCode)
                    {
                        if (responsedoc.IsResultOk())
                        {
                            // These keys are only added when the result code is "OK".
                            responsedata.Add("efstasequenceno", responsedoc.GetSequenceNumber());
                            responsedata.Add("efstaerrorcode", responsedoc.GetErrorCode());
                            responsedata.Add("efstafiscalno", responsedoc.GetFiscalId());
                            responsedata.Add("efstafiscallabel", responsedoc.GetFiscalLabel());
                            responsedata.Add("efstatransactionno", doc.TransactionNumber);
                            responsedata.RequestSuccesfully = true;
                            Log.Info("Paytable request success.");
                        }
                        else
                        {
                            // For a non-OK result code on an HTTP success, the caller gets the
                            // service error code and user message.
                            responsedata.Add("efstaerrorcode", responsedoc.GetErrorCode());
                            responsedata.Add("usermessage", responsedoc.GetUserMessage());
                            responsedata.RequestSuccesfully = false;
                            Log.Error(String.Format("Errorcode: {0} Message: {1}", responsedoc.GetErrorCode(), responsedoc.GetUserMessage()));
                        }
                        Log.Info("Http response ok.");
                    }
                    else
                    {
                        // On an HTTP error status, the error is only logged. No error keys are
                        // added to the response.
                        Log.Error(String.Format("Bad response! Errorcode: {0} Message: {1}", responsedoc.GetErrorCode(), responsedoc.GetUserMessage()));
                        responsedata.RequestSuccesfully = false;
                    }
                }
            }
            catch (XmlException ex)
            {
                LogDeepException(ex);
                responsedata.RequestSuccesfully = false;
            }
            catch (WebException ex)
            {
                LogDeepException(ex);
                responsedata.RequestSuccesfully = false;
            }
            catch (Exception ex)
            {
                // No exception escapes. Every failure ends as RequestSuccesfully false.
                LogDeepException(ex);
                responsedata.RequestSuccesfully = false;
            }
            return responsedata;
        }
    }
    #endregion
}
