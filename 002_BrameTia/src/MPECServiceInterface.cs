/*
 * Hosts the service: it reads its settings, loads the configured components and starts a TCP host
 * server whose events drive all work. Each request first passes a logon check by terminal id.
 * Requests to "mpeccorecomponent" are handled here (logon, logoff, table close, checks); all
 * others are sent by reflection to a public method of a loaded component, named like the command.
 * The answer is written back to the request's stream as one UTF-8 line. Events that components
 * raise during a call are either pushed to devices at once or queued and flushed after a
 * successful answer.
 */
using System;
using System.Collections.Generic;
using BrameTia.Communication;
using BrameTia.Encoder;
using BrameTia.Events;
using BrameTia.Plugin;
using NLog;
using BrameTia.POS;
using System.Configuration;
using System.Threading.Tasks;
using BrameTia.BrivaNiaCoreComponent;
using System.Reflection;
using System.Threading;
using BrameTia.SQL;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;

namespace BrameTia
{
    public class MPECServiceInterface
    {
        /// <summary>
        /// Not used by the code in this class.
        /// </summary>
        private static readonly object HostServerLock = new object();
        private MPECHostServer HostServer;
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private const string ServicePortConfigName = "serviceport";
        private const string ServiceStartDelayConfigName = "startdelay";
        private int ServicePort;
        private ComponentCatalog ComponentsCatalog = new ComponentCatalog();
        private POSDeviceManager DeviceManager = new POSDeviceManager();
        /// <summary>
        /// Delayed component events collected during one component call. They are sent only after a
        /// successful response and are cleared after every dispatch, whatever the outcome.
        /// </summary>
        private List<MPECEvent> ComponentEventCollection = new List<MPECEvent>();

        public MPECServiceInterface()
        {
        }

        /// <summary>
        /// Must run before Start, because it creates HostServer. A missing "global" connection
        /// string is only logged. Failure to read settings, load components or create the server
        /// makes it return false.
        /// </summary>
        public bool Initialize()
        {
            string dbconnectionstring = "";

            try
            {
                dbconnectionstring = ConfigurationManager.ConnectionStrings["global"].ConnectionString;
            }
            catch (Exception)
            {
                Log.Info("No global db connection string 'global' found.");

            }

            try
            {

                // With no "serviceport" app setting the port is 8000; "startdelay" defaults to 0
                // ms.
                ServicePort = GetSetting(ServicePortConfigName, 8000);
                int Delay = GetSetting(ServiceStartDelayConfigName, 0);

                Log.Info($"Path: {Environment.CurrentDirectory} ServicePort: {ServicePort} GlobalDB: {HidePassword(dbconnectionstring)}");

                // Blocks the calling thread for the configured delay before any component is
                // loaded.
                Task.Delay(Delay).Wait();

                // Components are wired to AddComponentEvent and SendComponentEvent by name through
                // reflection, which is why those two handlers are public.
                ComponentsCatalog.CollectComponents(this);
                HostServer = new MPECHostServer(ServicePort);
                HostServer.RequestReady += RequestReadyHandler;
                HostServer.NewConnection += NewConnectionHandler;
                HostServer.ConnectionLost += ConnectionClosedHandler;

                return true;
            }
            catch (Exception ex)
            {
                LogDeepException(Log, ex);
                return false;
            }
        }

        public void Start()
        {
            Log.Info("Starting service... Waiting4Clients\r\n");
            HostServer.Start();
        }

        /// <summary>
        /// Masks a non-empty password as "*****" for logging. A string the builder cannot parse
        /// gives "".
        /// </summary>
        private static string HidePassword(string connectionstring)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionstring);
                if (!string.IsNullOrEmpty(builder.Password)) { builder.Password = "*****"; }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Converts the app setting with the type's converter using invariant culture, for example
        /// "9000" to 9000 for an int. Blank or missing settings give the default. Text that is not
        /// a number is logged and also gives the default; any other exception propagates to the
        /// caller.
        /// </summary>
        private T GetSetting<T>(string key, T defaultsetting)
        {
            try
            {
                string setting = ConfigurationManager.AppSettings[key];
                if (string.IsNullOrWhiteSpace(setting))
                {
                    return defaultsetting;
                }
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(setting);
            }
            catch (Exception ex) when (ex is FormatException || ex.InnerException is FormatException)
            {
                // The type converter wraps the FormatException of a text that is not a number.
                LogDeepException(Log, ex, $"Setting: {key} not valid.");
                return defaultsetting;
            }
        }

        private void NewConnectionHandler(object sender, EventArgs args)
        {

            MPECEventArgs eventargs = args as MPECEventArgs;

            Log.Debug($"New connection #{eventargs.SocketId} in tid {Thread.CurrentThread.ManagedThreadId}");
        }

        /// <summary>
        /// Removes the device bound to the closed socket. The returned text is logged as its serial
        /// number.
        /// </summary>
        private void ConnectionClosedHandler(object sender, int socketid)
        {

            string msg = DeviceManager.DisposeDevice(socketid);
            Log.Debug($"Connection #{socketid} closed  in tid {Thread.CurrentThread.ManagedThreadId}");
            Log.Debug($"Device disposed. Serialno #{msg}");
        }

        /// <summary>
        /// Handler for a component's ComponentEvent: it writes the event straight away as one UTF-8
        /// line to the device named by ReceiverId.
        /// </summary>
        public void SendComponentEvent(object sender, EventArgs e)
        {
            ComponentEventArgs eventargs = e as ComponentEventArgs;

            MPECEvent ev = new MPECEvent(eventargs.EventName, eventargs.ComponentTypeName);
            ev.AddData(eventargs.GetPayload());
            ev.ReceiverId = eventargs.ReceiverId;

            DeviceManager.SendComponentEvent(Encoding.UTF8.GetBytes(ev.ToString() + "\r\n"), eventargs.ReceiverId);
        }

        /// <summary>
        /// Handler for a component's DelayedComponentEvent: it only queues the event, and
        /// RequestReadyHandler sends it once the current call succeeds.
        /// </summary>
        public void AddComponentEvent(object sender, EventArgs e)
        {
            ComponentEventArgs eventargs = e as ComponentEventArgs;

            MPECEvent ev = new MPECEvent(eventargs.EventName, eventargs.ComponentTypeName);
            ev.AddData(eventargs.GetPayload());
            ev.ReceiverId = eventargs.ReceiverId;

            ComponentEventCollection.Add(ev);
        }


        /// <summary>
        /// Central dispatch for each received request, raised by the host server. The outcome is
        /// always reported through SendResponse with a state code. On the paths below, 0 means
        /// success, 1 an unavailable component, 2 an unknown core command, 4 a missing component or
        /// method or a thrown exception, and 5 a terminal that is not logged on.
        /// </summary>
        private void RequestReadyHandler(object sender, EventArgs args)
        {

            MPECEventArgs eventargs = args as MPECEventArgs;
            MPECRequest request = eventargs.Request;
            string command = request.GetRequestName();
            string component = request.GetComponentName();
            string tid = request.GetTerminalID();

            Log.Debug($"Get Request {command.ToUpper()} @ socket {eventargs.SocketId} from Terminal: #{tid} in thread #({Thread.CurrentThread.ManagedThreadId})");
            Log.Debug($"{eventargs.Request.ToString()}");

            // An unknown terminal may only send logondevice; anything else is answered with state
            // 5 and not processed.
            if (!DeviceManager.Exists(tid))
            {
                if (command != "logondevice")
                {
                    Log.Info($"Terminal: {tid} not logged on.");
                    SendResponse(eventargs, state: 5);
                    return;
                }
            }

            if (component == "mpeccorecomponent")
            {
                switch (command)
                {
                    // Relays a CloseTable event with table, party and waiter to another logged-on
                    // terminal. The caller gets state 0 even when the target is not logged on.
                    case "closetable":
                        string targetterminalid = request.GetParameter("targetterminalid");
                        if (DeviceManager.Exists(targetterminalid))
                        {
                            ComponentEventArgs ev = new ComponentEventArgs("CoreComponent", "CoreComponent", "CloseTable");
                            ev.ReceiverId = targetterminalid;
                            ev.Add("tableno", request.GetParameter("tableno"));
                            ev.Add("partyno", request.GetParameter("partyno"));
                            ev.Add("waiterid", request.GetParameter("waiterid"));
                            SendComponentEvent(this, ev);
                        }
                        else
                        {
                            Log.Info($"Terminal: {tid} not logged on.");
                        }
                        SendResponse(eventargs, state: 0);
                        return;

                    // A new terminal gets a device created from the "devicetype" parameter and
                    // bound to this socket and stream.
                    case "logondevice":

                        if (!DeviceManager.Exists(tid))
                        {
                            POSDevice d = POSDeviceManager.CreatePOSDevice(request.GetParameter("devicetype"));
                            d.SerialNumber = tid;
                            d.SocketId = eventargs.SocketId;
                            d.Stream = eventargs.Stream;
                            DeviceManager.Insert(d);
                            Log.Info($"New terminal: {tid} logged on.");
                        }
                        else
                        {
                            POSDevice d = DeviceManager.GetDeviceWithSerial(tid);
                            // A known terminal on a different socket counts as a reconnect: the
                            // device is rebound so later events go to the new stream.
                            if (d.SocketId != eventargs.SocketId)
                            {
                                Log.Info($"Change socket for terminal: {tid} from {d.SocketId} to {eventargs.SocketId}");
                                d.SocketId = eventargs.SocketId;
                                d.Stream = eventargs.Stream;
                            }
                            else
                            {
                                Log.Info($"Terminal: {tid} already logged on.");
                            }
                        }
                        SendResponse(eventargs, state: 0);
                        return;

                    case "logoffdevice":

                        // Logging off an unknown terminal is not an error and still answers with
                        // state 0.
                        if (DeviceManager.Exists(tid))
                        {
                            DeviceManager.Remove(DeviceManager.GetDeviceWithSerial(tid));
                        }
                        Log.Info($"Terminal: {tid} Logged off.");
                        SendResponse(eventargs, state: 0);
                        return;

                    case "delaytest":
                        // this is for manual test only

                        // simulate a long running task/simulation
                        string strdelay = request.GetParameter("delay");
                        // No "delay" parameter means a 6000 ms wait; the wait blocks this
                        // handler's thread.
                        if (strdelay.Length == 0)
                        {
                            strdelay = "6000";
                        }
                        Task.Delay(int.Parse(strdelay)).Wait();
                        SendResponse(eventargs, state: 0);
                        return;

                    case "componentavailable":
                        if (ComponentsCatalog.ComponentAvailable(request.GetParameter("component")))
                        {
                            SendResponse(eventargs);
                        }
                        else
                        {
                            SendResponse(eventargs, state: 1);
                        }
                        return;

                    // Unknown core commands get state 2.
                    default:
                        Log.Error($"Unknown service command: {command}");
                        SendResponse(eventargs, state: 2);
                        return;
                }
            }

            try
            {
                // Component names are matched case-insensitively by the catalog.
                BrivaNiaComponent component4call = ComponentsCatalog.GetComponent($"{component}");
                if (component4call == null)
                {
                    Log.Error($"Component {component} not found");
                    SendResponse(eventargs, state: 4);
                    return;
                }

                // The lookup is by exact, case-sensitive public method name equal to the command.
                MethodInfo method4call = component4call.GetType().GetMethod(command);
                if (method4call == null)
                {
                    Log.Error($"{command} not found in {component}");
                    SendResponse(eventargs, state: 4);
                    return;
                }

                // execute component method
                DataContainer datacontainer = method4call.Invoke(component4call, new object[1] { new DataContainer(request.GetParameters()) }) as DataContainer;
                // The method receives a DataContainer built from the request parameters. A result
                // that is not a DataContainer ends up in the catch with state 4. On success the
                // response is written before the queued events are sent.
                if (datacontainer.RequestSuccesfully)
                {
                    Log.Info($"Response result for {command.ToUpper()} Terminal #{tid} : OK");
                    SendResponse(eventargs, 0, datacontainer);

                    // any events for external hardware to perform

                    foreach (MPECEvent ev in ComponentEventCollection)
                    {
                        // Each queued event goes to the device named by its own ReceiverId, not
                        // necessarily the requesting terminal.
                        DeviceManager.SendComponentEvent(Encoding.UTF8.GetBytes(ev.ToString() + "\r\n"), ev.ReceiverId);
                    }
                }
                else
                {
                    Log.Info($"Response result for {command.ToUpper()} Terminal #{tid} : FAILED!!!");
                    // A failed call reports the component's own ErrorCode as the state.
                    SendResponse(eventargs, datacontainer.ErrorCode, datacontainer);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the invoked method arrive wrapped by reflection; flattening the
                // chain puts the component's own message into the log.
                LogDeepException(Log, ex);
                SendResponse(eventargs, state: 4);
            }
            finally
            {
                // Clearing here drops queued events after a failure too, so they never leak into
                // the next request.
                ComponentEventCollection.Clear();
            }
        }

        private void DelayTest()
        {
        }

        /// <summary>
        /// The message always starts with the custom text and " - ", for example " - Timeout" when
        /// no text is given.
        /// </summary>
        protected void LogDeepException(Logger logger, Exception ex, string customtext = "")
        {
            string msg = $"{customtext} - {ex.Message}";
            Exception Innerex = ex.InnerException;
            while (Innerex != null)
            {
                msg += $"\r\n{Innerex.Message}";
                Innerex = Innerex.InnerException;
            }
            if (logger != null) logger.Error(msg);
        }

        /// <summary>
        /// Writes a response for the request's own command name with the given state and optional
        /// data, ending in CRLF. Errors while writing are logged and not rethrown, so a broken
        /// connection does not stop the dispatcher.
        /// </summary>
        private void SendResponse(MPECEventArgs eventargs, int state = 0, DataContainer datacontainer = null)
        {
            try
            {
                if (eventargs.Stream.CanWrite)
                {

                    MPECResponse response = new MPECResponse(eventargs.Request.GetRequestName(), state);
                    response.AddData(datacontainer);

                    byte[] resp = Encoding.UTF8.GetBytes(response.ToString() + "\r\n");
                    eventargs.Stream.Write(resp, 0, resp.Length);

                    // logging

                    string command = eventargs.Request.GetRequestName();
                    Log.Debug($"Send Response: {command.ToUpper()} @ socket {eventargs.SocketId} from Terminal: #{eventargs.Request.GetTerminalID()} in thread #({Thread.CurrentThread.ManagedThreadId})");
                    Log.Debug($"{response.ToString()}");
                }
                else
                {
                    Log.Info("Cant write response!!!!");
                }
            }
            catch (Exception ex)
            {
                LogDeepException(Log, ex);
            }
        }


    }
}
