/*
 * Bridges phone lines exposed through TAPI to web clients over a SignalR server, and keeps a
 * second, encrypted TCP connection to the PBX for call forwarding, do-not-disturb and license
 * checks. StartManager initializes TAPI on a background thread, collects the matching lines into
 * Devices keyed by extension number, opens the PBX socket and starts the web server. A client
 * first registers through Client_Message and Get_ClientMessage, which record its SignalR
 * connection in ConnectList, check its license over the PBX socket, then attach the TAPI event
 * handlers and monitor the line. Later JSON commands are dispatched by their Name to Process*
 * methods that act on the device's tracked calls. TAPI events and PBX socket replies become entity
 * objects, serialized to JSON and pushed to the connection registered under the device id.
 * Per-device DeviceInfo fields (CallInfo, HoldCall, RKey, LyncVersion, IsVaild) are written by
 * event and socket threads and read by command handlers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Hosting;
using Owin;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using JulMar.Atapi;

namespace TAPIManager
{
    /// <summary>
    /// Derives from PBXManager and overrides GetUserCount, StartManager and StopManager; the rest
    /// of the members are private plumbing plus a few public entry points called by the hub and the
    /// host.
    /// </summary>
    public class TAPIManager : PBXManager
    {   
        
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed manager.
        /// </summary>
        public static TAPIManager Instance = null;

        /// <summary>
        /// Host part of the SignalR URL built in StartServer; the constructor throws when the
        /// setting is blank.
        /// </summary>
        public static string GatewayIP = null;
        /// <summary>
        /// Default SignalR port, replaced by the GatewayPort setting only when that setting parses
        /// as an integer.
        /// </summary>
        public static int GatewayPort = 808;
        /// <summary>
        /// Default value only; StartServer overwrites it with the gateway IP and port before
        /// starting the web app.
        /// </summary>
        public static string ServerURI = "http://localhost:8080";
        /// <summary>
        /// Maps a client user id to its Connect_User_State (SignalR connection key and last
        /// registration time); Send_Message looks recipients up here, so a client only receives
        /// device events if it registered under a user id equal to the device id.
        /// </summary>
        public static Hashtable ConnectList = new Hashtable();

        /// <summary>
        /// Address of the PBX side channel used for forwarding, DND and license messages; required,
        /// like GatewayIP.
        /// </summary>
        private string PBXIP = null;
        /// <summary>
        /// Default side-channel port, replaced by the PBXPort setting only when it parses as an
        /// integer.
        /// </summary>
        private int PBXPort = 9992;

        /// <summary>
        /// Created in StartManager; StopManager calls Shutdown on it, so StopManager needs
        /// StartManager to have run first.
        /// </summary>
        private TapiManager tapi = null;
        private Form _form = null;
        /// <summary>
        /// The side-channel TCP socket; replaced with a new Socket object on each connect or
        /// reconnect attempt.
        /// </summary>
        private Socket PBXSocket = null;

        /// <summary>
        /// Set true by extraSocketCallback on a successful connect and false on a failed one.
        /// </summary>
        private bool m_isConnectedToPbxByExtra = false;
        /// <summary>
        /// True while ReconnectExtraSocket runs; senders poll it in WaitReconnectExtraSocket and
        /// ConnectExtraSocket uses it to decide whether to block until the connect completes.
        /// </summary>
        private bool m_isReconnecting = false;
        /// <summary>
        /// Cleared by StopManager so the receive loop exits instead of reconnecting after the
        /// socket is closed.
        /// </summary>
        private bool m_work = true;

        /// <summary>
        /// Keyed by the first address of each TAPI line; filled once in StartManager and never
        /// cleared here.
        /// </summary>
        private DeviceInfoCollection _devices;
        public DeviceInfoCollection Devices
        {
            get { return _devices; }
        }

        /// <summary>
        /// Completion flag shared between the TAPI initialization thread and the waiting loop in
        /// StartManager; it is set whether initialization succeeded or failed.
        /// </summary>
        public static bool Check_Threadend = false;
        /// <summary>
        /// Number of lines added to Devices during the last StartManager, reported in the start-up
        /// log.
        /// </summary>
        public static int PhoneRegCount = 0;

        /// <summary>
        /// Runs without a host form; the form is only stored, not used by the shown members.
        /// </summary>
        public TAPIManager()
            :this(null)
        {

        }

        /// <summary>
        /// Reads the gateway and PBX settings; a blank GatewayIP or PBXIP throws before any state
        /// beyond the static fields is set.
        /// </summary>
        public TAPIManager(Form form)
        {
            this._form = form;

            // Assigned before validation, so Instance points at this object even when the
            // constructor then throws.
            Instance = this;

            //Gateway IP, 값이 없으면 exception 발생
            GatewayIP = GetAppSetting("GatewayIP");
            if (string.IsNullOrWhiteSpace(GatewayIP))
                throw new Exception("Not Set GatewayIP Address.");

            int n;
            // A missing or non-numeric port setting keeps the default, e.g. "abc" leaves
            // GatewayPort at 808.
            if (Int32.TryParse(GetAppSetting("GatewayPort"), out n))
            {
                GatewayPort = n;
            }

            //PBX IP, 값이 없으면 exception 발생
            PBXIP = GetAppSetting("PBXIP");
            if (string.IsNullOrWhiteSpace(PBXIP))
                throw new Exception("Not Set PBXIP Address.");

            if (Int32.TryParse(GetAppSetting("PBXPort"), out n))
            {
                PBXPort = n;
            }

            // Created last, so a constructor that throws on a missing address leaves no device
            // collection behind.
            _devices = new DeviceInfoCollection();
        }

        /// <summary>
        /// Counts discovered phone lines, not registered clients; any exception, such as a null
        /// collection, yields 0.
        /// </summary>
        public override int GetUserCount()
        {
            try
            {
                return Devices.Items.Count();
            }
            catch
            {
                return 0;
            }
        }


        /// <summary>
        /// Thread body for TAPI initialization; failures are only logged, so StartManager continues
        /// with whatever lines TAPI exposes.
        /// </summary>
        public void Thread_tapiInitialize()
        {
            try
            {
                tapi.Initialize();
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Fault, "PBX  Initialize Failed", ex.ToString());
            }
            // Set after the try/catch so the waiting loop in StartManager always ends, even on
            // failure.
            Check_Threadend = true;
          
        }
        /// <summary>
        /// Start-up sequence: TAPI initialize, line discovery, side-channel connect, then the
        /// SignalR server on a pool thread; the order matters because discovery needs an
        /// initialized TapiManager and the server should only accept clients once Devices is
        /// filled.
        /// </summary>
        public override void StartManager()
        {
            m_work = true;
            WriteLog(LogType.Information, "PBX  Initialize Start", "Wait a minete please *** all job Stop");

            tapi = new TapiManager("SolviZo RCC Gateway", TapiVersion.V21);
            // Cleared before the thread starts so the wait below cannot see a stale true from an
            // earlier start.
            Check_Threadend = false;
            
            Thread tapiInitializeThread = new Thread(new ThreadStart(Thread_tapiInitialize));
            tapiInitializeThread.IsBackground = true;
            tapiInitializeThread.Start();
            // Polls every 100 ms and pumps the Windows message queue with DoEvents so a hosting
            // form stays responsive while Initialize runs on the background thread.
            while (true)
            {
                Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
                if (Check_Threadend ==true)
                {
                    break;
                }
            }

            // Reset so a restart reports only this run's count; Devices itself is not cleared, so
            // TryAdd skips lines already present.
            PhoneRegCount = 0;
		    foreach (TapiLine line in tapi.Lines)
		    {
			    // Keeps only lines from one specific service provider whose name carries a
			    // terminal-type tag; the video phone tags are matched case-insensitively, the
			    // others with exact case.
			    if (line.Capabilities.ProviderInfo == "LDK Service Provider" && ((line.Name.Contains("(IPKTU)")
                    || line.Name.Contains("(DKT)") || line.Name.Contains("(SIP)") || line.Name.ToUpper().Contains("(VIDEOPHONE)")
                    || line.Name.ToUpper().Contains("(VIDEO PHONE)") || line.Name.Contains("(SLT)"))))
			    {
                    DeviceInfo info = new DeviceInfo();
				    info.Line = line;
				    // The extension number of the line's first address becomes both the device id
				    // and the dictionary key.
				    info.DeviceID = line.Addresses[0].Address;
				    // TryAdd returns false for an existing key, yet PhoneRegCount still
				    // increments, so the count reflects matching lines rather than new entries.
				    this.Devices.Items.TryAdd(line.Addresses[0].Address, info);
                    PhoneRegCount++;
			    }
            }

            // Starts an asynchronous connect; it does not block here because m_isReconnecting is
            // false at start-up.
            ConnectExtraSocket();

            WriteLog(LogType.Information, "PBX  Initialize End", "Reg Count = "+PhoneRegCount.ToString());
            // Runs the server start on a pool thread, so StartManager returns before the web app
            // is listening.
            Task.Run(() => StartServer());
        }
        /// <summary>
        /// Shuts TAPI down first, then clears m_work before closing the socket so the receive loop
        /// sees the stop flag when Receive fails and does not reconnect.
        /// </summary>
        public override void StopManager()
        {
            
            tapi.Shutdown();

            m_work = false;
            if (SignalR != null)
                SignalR.Dispose();
            if (PBXSocket != null)
                PBXSocket.Close();
        }


        /// <summary>
        /// Builds the SignalR URL from the gateway settings and starts the OWIN web app; the
        /// started app is kept in the SignalR property so StopManager can dispose it.
        /// </summary>
        private void StartServer()
        {
            ServerURI = "http://" + GatewayIP + ":" + GatewayPort.ToString();

            try
            {
                SignalR = WebApp.Start(ServerURI);
            }
            catch (TargetInvocationException ex)
            {
                // WebApp.Start wraps listener errors such as a missing URL reservation in
                // TargetInvocationException, so the operator is shown the netsh command that
                // reserves the URL, and the server stays down.
                MessageBox.Show("Run -->CMD(Administrator)  'netsh http add urlacl url=http://'" + GatewayIP + ":" + GatewayPort.ToString() + "/ user=Everyone'  -->> try to start server again");
                this.WriteLog(LogType.Fault, "Server failed to start. A server is already running on " + ServerURI, ex.ToString());
                return;
            }     
            WriteLog(LogType.Information, "Server started at " + ServerURI, "");

           
        }


        /// <summary>
        /// Holds the running web app; null until StartServer succeeds.
        /// </summary>
        public static System.IDisposable SignalR { get; set; }

        /// <summary>
        /// Reads the command's Name property and deserializes the whole message again into the
        /// matching RCCEntity type, then hands it to its Process* method; unknown names are ignored
        /// but still logged.
        /// </summary>
        private void ProcessClientCommand(string message)
        {
            // Parsed untyped first only to read Name; the typed deserialization in each case uses
            // the original text.
            JObject json = (JObject)JsonConvert.DeserializeObject(message);

            string cmdName = (string)json.Property("Name").Value;
            // Names are compared exactly, including the "RCCEntity." prefix.
            switch (cmdName)
            {
                case "RCCEntity.MakeCall":
                    var makeCall = JsonConvert.DeserializeObject<RCCEntity.MakeCall>(message);
                    ProcessMakeCall(makeCall);
                    break;
                case "RCCEntity.AnswerCall":
                    var answerCall = JsonConvert.DeserializeObject<RCCEntity.AnswerCall>(message);
                    ProcessAnswerCall(answerCall);
                    break;
                case "RCCEntity.SetDoNotDisturb":
                    var setDND = JsonConvert.DeserializeObject<RCCEntity.SetDoNotDisturb>(message);
                    ProcessSetDND(setDND);
                    break;
                case "RCCEntity.GetForwarding":
                    var getForward = JsonConvert.DeserializeObject<RCCEntity.GetForwarding>(message);
                    ProcessGetForward(getForward);
                    break;
                case "RCCEntity.GetDoNotDisturb":
                    var getDND = JsonConvert.DeserializeObject<RCCEntity.GetDoNotDisturb>(message);
                    ProcessGetDoNotDisturb(getDND);
                    break;
                case "RCCEntity.SetForwarding":
                    var setForward = JsonConvert.DeserializeObject<RCCEntity.SetForwarding>(message);
                    ProcessSetForward(setForward);
                    break;
                case "RCCEntity.DirectPickup":
                    var directPickup = JsonConvert.DeserializeObject<RCCEntity.DirectPickup>(message);
                    ProcessDirectPickup(directPickup);
                    break;
                case "RCCEntity.HoldCall":
                    var holdCall = JsonConvert.DeserializeObject<RCCEntity.HoldCall>(message);
                    ProcessHoldCall(holdCall);
                    break;
                case "RCCEntity.RetrieveCall":
                    var retrieveCall = JsonConvert.DeserializeObject<RCCEntity.RetrieveCall>(message);
                    ProcessRetrieveCall(retrieveCall);
                    break;
                case "RCCEntity.ClearConnection":
                    var clearConnection = JsonConvert.DeserializeObject<RCCEntity.ClearConnection>(message);
                    ProcessClearConnection(clearConnection);
                    break;
                case "RCCEntity.DeflectCall":
                    var deflectCall = JsonConvert.DeserializeObject<RCCEntity.DeflectCall>(message);
                    ProcessDeflectCall(deflectCall);
                    break;
                case "RCCEntity.ConsultationCall":
                    var consultationCall = JsonConvert.DeserializeObject<RCCEntity.ConsultationCall>(message);
                    ProcessConsultationCall(consultationCall);
                    break;
                case "RCCEntity.TransferCall":
                    var transferCall = JsonConvert.DeserializeObject<RCCEntity.TransferCall>(message);
                    ProcessTransferCall(transferCall);
                    break;
                case "RCCEntity.ReconnectCall":
                    var reconnectCall = JsonConvert.DeserializeObject<RCCEntity.ReconnectCall>(message);
                    ProcessReconnectCall(reconnectCall);
                    break;
                case "RCCEntity.SingleStepTransferCall":                                    
                    // Runs on the thread pool because ProcessSingleStepTransferCall uses the
                    // blocking BlindTransfer, which would otherwise hold up the caller.
                    ThreadPool.QueueUserWorkItem(id =>
                    {
                        var singleStepTransferCall = JsonConvert.DeserializeObject<RCCEntity.SingleStepTransferCall>(message);
                        ProcessSingleStepTransferCall(singleStepTransferCall);
                    });
                    break;
                default:
                    break;
            }

            // Logged after dispatch with the prefix removed, e.g. "RCCEntity.HoldCall" is logged
            // as "HoldCall".
            WriteLog(LogType.Request, cmdName.Replace("RCCEntity.", ""), json.ToString());
        }        

        /// <summary>
        /// Records a newly created call as the device's current call and the raising line as its
        /// line; this handler is attached per line in Get_ClientMessage.
        /// </summary>
        private void tapi_NewCall(object sender, NewCallEventArgs pEvent)
        {
            DeviceInfo info = FindDevice(pEvent.Call.Address.Address);
            info.CallInfo = pEvent.Call;
            // The sender is the TapiLine that raised the event, so the device keeps a reference to
            // the line actually delivering calls.
            info.Line = (TapiLine)sender;
            string msg = string.Format("Privilege:{0}, Address:{1}, caller:{2}, called:{3}, callhandle:{4}",
                pEvent.Privilege.ToString(), pEvent.Call.Address.Address, pEvent.Call.CallerId, pEvent.Call.CalledId, pEvent.Call.CallHandleValue);
            WriteLog(LogType.Information, "PBX-->>NewCall", msg);
        }


        /// <summary>
        /// Sends a call state event when caller, called or connected information arrives after the
        /// state change, for calls that tapi_CallStateChanged held back because ids were still
        /// empty.
        /// </summary>
        private void tapi_CallInfoChanged(object sender, CallInfoChangeEventArgs pEvent)
        {
            DeviceInfo info = FindDevice(pEvent.Call.Address.Address);
            string msg;
            try
            {
                bool success = false;
                string sendid = string.Empty;
                // Works from the stored info.CallInfo, not the event's call, so the device must
                // already have a tracked call; otherwise the exception is swallowed and only the
                // log below is written.
                string callHandle = info.CallInfo.CallHandleValue.ToString();
                // For a connected call only a ConnectedId change is reported; other changes during
                // the connection produce no client event.
                if (info.CallInfo.CallState == CallState.Connected)
                {
                    if ((pEvent.Change & CallInfoChangeTypes.ConnectedId) == CallInfoChangeTypes.ConnectedId)
                    {
                        success = true;
                    }
                }
                else if (info.CallInfo.CallState == CallState.Offering ||
                         info.CallInfo.CallState == CallState.Ringback ||
                         info.CallInfo.CallState == CallState.Busy)
                {
                    // In ringing, ringback or busy states a reason or id change replaces the
                    // tracked call with the event's call before reporting.
                    if ((pEvent.Change & CallInfoChangeTypes.CallReason) == CallInfoChangeTypes.CallReason
                        || (pEvent.Change & CallInfoChangeTypes.CallerId) == CallInfoChangeTypes.CallerId
                        || (pEvent.Change & CallInfoChangeTypes.CalledId) == CallInfoChangeTypes.CalledId)
                    {
                        info.CallInfo = pEvent.Call;
                        success = true;
                    }
                }

                if (success)
                {


                    // For an external call without caller id whose caller name starts with "CO",
                    // that name is used as the caller and connected number.
                    if (info.CallInfo.CallOrigin == CallOrigins.External)
                    {
                        if (string.IsNullOrEmpty(info.CallInfo.CallerId) && info.CallInfo.CallerName.IndexOf("CO") == 0)
                            sendid = info.CallInfo.CallerName;
                    }

                    // A busy call with CallReason 0 is reported as state "Dnd" instead of "Busy".
                    if ((info.CallInfo.CallState == CallState.Busy) && (info.CallInfo.CallReason == 0))
                    {
                        if (!string.IsNullOrEmpty(sendid))
                        {
                            SendCallStateEvent("Dnd", info.CallInfo.Address.Address, sendid, info.CallInfo.CallerName,
                                info.CallInfo.CalledId, info.CallInfo.CalledName, sendid, sendid, callHandle);
                        }
                        else
                        {
                            SendCallStateEvent("Dnd", info.CallInfo.Address.Address, info.CallInfo.CallerId, info.CallInfo.CallerName,
                                info.CallInfo.CalledId, info.CallInfo.CalledName, info.CallInfo.ConnectedId, info.CallInfo.ConnectedName, callHandle);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sendid))
                        {
                            SendCallStateEvent(info.CallInfo.CallState.ToString(), info.CallInfo.Address.Address, sendid, info.CallInfo.CallerName,
                                info.CallInfo.CalledId, info.CallInfo.CalledName, sendid, sendid, callHandle);
                        }
                        else
                        {
                            // Without the trunk-name substitution the whole tracked call is
                            // reported as is.
                            SendCallStateEvent(info.CallInfo);
                        }
                    }
                    
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Always logs the event, even when reporting failed; the Replace calls below
                // annotate flag names in the Change text with the call's values, e.g. "CallerId,
                // CalledId" becomes "CallerId:1001, CalledId:2002".
                msg = string.Format("Change:{0}, Address:{1}, caller:{2}, called:{3}, callhandle:{4}",
                    pEvent.Change.ToString(), pEvent.Call.Address.Address, pEvent.Call.CallerId, pEvent.Call.CalledId, pEvent.Call.CallHandleValue);
                msg = msg.Replace("CallOrigin", "CallOrigin:"+pEvent.Call.CallOrigin.ToString());
                msg = msg.Replace("CallReason", "CallReason:" + pEvent.Call.CallReason.ToString());
                msg = msg.Replace("CallerId", "CallerId:" + pEvent.Call.CallerId);
                msg = msg.Replace("CalledId", "CalledId:" + pEvent.Call.CalledId);

                WriteLog(LogType.Information, "PBX-->>CallInfoChanged", msg);
            }
        }

        /// <summary>
        /// Updates the device's tracked calls from a state change and reports it to the client;
        /// ringing states with incomplete ids are held back for tapi_CallInfoChanged to report.
        /// </summary>
        private void tapi_CallStateChanged(object sender, CallStateEventArgs pEvent)
        {
            // The device lookup may return null; the inner try below then swallows the failed
            // assignment and the outer flow continues with the event's own call.
            DeviceInfo info = FindDevice(pEvent.Call.Address.Address);
            string msg;
            try
            {
                string sendid = string.Empty;
                string callHandle = pEvent.Call.CallHandleValue.ToString();
                // Same trunk-name substitution as in tapi_CallInfoChanged, computed from the
                // event's call.
                if (pEvent.Call.CallOrigin == CallOrigins.External)
                {
                    if (string.IsNullOrEmpty(pEvent.Call.CallerId) && pEvent.Call.CallerName.IndexOf("CO") == 0)
                        sendid = pEvent.Call.CallerName;
                }

                try
                {
                    // Held calls go to HoldCall, which ProcessTransferCall later completes against
                    // the active call.
                    if (pEvent.CallState == CallState.OnHold || pEvent.CallState == CallState.OnHoldPendingTransfer)
                    {
                        info.HoldCall = pEvent.Call;
                    }
                    else if (pEvent.CallState == CallState.Offering || pEvent.CallState == CallState.Connected ||
                             pEvent.CallState == CallState.Ringback || pEvent.CallState == CallState.Busy)
                    {
                        // Active and ringing states replace CallInfo, the call most command
                        // handlers act on.
                        info.CallInfo = pEvent.Call;
                        // Busy with CallReason 0 is reported as "Dnd" and the handler returns
                        // early; the finally block still logs.
                        if ((pEvent.CallState == CallState.Busy) && (pEvent.Call.CallReason == 0))
                        {
                            if (!string.IsNullOrEmpty(sendid))
                            {
                                SendCallStateEvent("Dnd", pEvent.Call.Address.Address, sendid, pEvent.Call.CallerName,
                                    pEvent.Call.CalledId, pEvent.Call.CalledName, sendid, sendid, callHandle);
                            }
                            else
                            {
                                SendCallStateEvent("Dnd", pEvent.Call.Address.Address, pEvent.Call.CallerId, pEvent.Call.CallerName,
                                    pEvent.Call.CalledId, pEvent.Call.CalledName, pEvent.Call.ConnectedId, pEvent.Call.ConnectedName, callHandle);
                            }
                            return;
                        }
                    }
                }
                catch
                {
                }

                // Ringing, ringback or busy calls missing a caller or called id, and without a
                // trunk name, send nothing yet; the later CallerId or CalledId change reaches
                // tapi_CallInfoChanged, which reports it.
                if ((pEvent.CallState == CallState.Offering ||
                     pEvent.CallState == CallState.Ringback || pEvent.CallState == CallState.Busy) &&
                    (
                        (string.IsNullOrEmpty(pEvent.Call.CallerId) || string.IsNullOrEmpty(pEvent.Call.CalledId))
                        && string.IsNullOrEmpty(sendid))
                    )
                {                    
                    return;
                }


                // With a trunk name the event is built field by field so the name stands in for
                // caller and connected numbers.
                if (!string.IsNullOrEmpty(sendid))
                {
                    SendCallStateEvent(pEvent.CallState.ToString(), pEvent.Call.Address.Address, sendid, pEvent.Call.CallerName,
                        pEvent.Call.CalledId, pEvent.Call.CalledName, sendid, sendid, callHandle);
                    return;
                }

                // All other states, such as disconnected or idle, are sent with the call's own
                // fields.
                SendCallStateEvent(pEvent.Call);
                
            }
            catch (Exception)
            {
                // Any failure while building or sending is logged with the state only; the finally
                // log still follows.
                WriteError("CallState", pEvent.CallState.ToString());
            }
            finally
            {                
                msg = string.Format("CallState:{0}, Address:{1}, caller:{2}, called:{3}, callhandle:{4}",
                    pEvent.CallState.ToString(), pEvent.Call.Address.Address, pEvent.Call.CallerId, pEvent.Call.CalledId, pEvent.Call.CallHandleValue);
                WriteLog(LogType.Information, "PBX-->>CallState", msg);
            }
        }

        
        /// <summary>
        /// Builds a CallStateEvent from separate values and sends it to the client registered for
        /// deviceId.
        /// </summary>
        private void SendCallStateEvent(string state, string deviceId, string callerNumber, string callerName, string calledNumber, string calledName, string connectedNumber = null, string connectedName = null, string callHandle = null)
        {
            RCCEntity.CallStateEvent callStateEvent = new RCCEntity.CallStateEvent();
            callStateEvent.DeviceID = deviceId;
            callStateEvent.CallerNumber = callerNumber;
            // Each empty name falls back to its number, e.g. caller "1001" with no name is sent
            // with CallerName "1001".
            if (string.IsNullOrEmpty(callerName))
                callStateEvent.CallerName = callerNumber;
            else callStateEvent.CallerName = callerName;
            callStateEvent.CalledNumber = calledNumber;
            if (string.IsNullOrEmpty(calledName))
                callStateEvent.CalledName = calledNumber;
            else callStateEvent.CalledName = calledName;
            callStateEvent.ConnectedNumber = connectedNumber;
            if (string.IsNullOrEmpty(connectedName))
                callStateEvent.ConnectedName = connectedNumber;
            else callStateEvent.ConnectedName = connectedName;
            callStateEvent.State = state;
            callStateEvent.CallID = callHandle;            
            // Routed by device id; SendMessageWithDeviceID throws when the id is not in Devices.
            SendMessageWithDeviceID(deviceId, callStateEvent);
        }

        /// <summary>
        /// Same as the overload above but takes every value, including the state name and call
        /// handle, from the TapiCall.
        /// </summary>
        private void SendCallStateEvent(TapiCall call)
        {
            RCCEntity.CallStateEvent callStateEvent = new RCCEntity.CallStateEvent();
            callStateEvent.DeviceID = call.Address.Address;            
            callStateEvent.CallerNumber = call.CallerId;
            if(string.IsNullOrEmpty(call.CallerName))            
                callStateEvent.CallerName = call.CallerId;
            else callStateEvent.CallerName = call.CallerName;
            callStateEvent.CalledNumber = call.CalledId;
            if (string.IsNullOrEmpty(call.CalledName))
                callStateEvent.CalledName = call.CalledId;
            else callStateEvent.CalledName = call.CalledName;
            callStateEvent.ConnectedNumber = call.ConnectedId;
            if (string.IsNullOrEmpty(call.ConnectedName))
                callStateEvent.ConnectedName = call.ConnectedId;
            else callStateEvent.ConnectedName = call.ConnectedName;
            callStateEvent.State = call.CallState.ToString();
            callStateEvent.CallID = call.CallHandleValue.ToString();            
            SendMessageWithDeviceID(callStateEvent.DeviceID, callStateEvent);
        }

        /// <summary>
        /// Reports the DND state to the device's client; the flag is sent as the text "true" or
        /// "false".
        /// </summary>
        private void SendDNDEvent(string deviceId, bool isDnd)
        {
            RCCEntity.DoNotDisturbEvent doNotDisturbEvent = new RCCEntity.DoNotDisturbEvent();
            doNotDisturbEvent.DeviceID = deviceId;
            if (isDnd)
            {
                doNotDisturbEvent.DoNotDisturbOn = "true";
            }
            else
            {
                doNotDisturbEvent.DoNotDisturbOn = "false";
            }

            SendMessageWithDeviceID(deviceId, doNotDisturbEvent);
        }

        /// <summary>
        /// Reports forwarding as immediate forwarding: a non-blank destination means forwarding is
        /// on to that number, blank means off with an empty destination.
        /// </summary>
        private void SendForwardEvent(string deviceId, string destNum)
        {
            RCCEntity.ForwardingEvent forwardingEvent = new RCCEntity.ForwardingEvent();
            forwardingEvent.DeviceID = deviceId;
            forwardingEvent.ForwardingType = "forwardImmediate";
            if (!string.IsNullOrWhiteSpace(destNum))
            {
                forwardingEvent.ForwardStatus = "true";
                forwardingEvent.ForwardTo = destNum;
            }
            else
            {
                forwardingEvent.ForwardStatus = "false";
                forwardingEvent.ForwardTo = string.Empty;
            }

            SendMessageWithDeviceID(deviceId, forwardingEvent);
        }

        /// <summary>
        /// Tells the device's client whether the license check passed.
        /// </summary>
        private void SendLicenseCheckEvent(string deviceId, bool p)
        {
            RCCEntity.LicenseCheckEvent licenseCheckEvent = new RCCEntity.LicenseCheckEvent();
            licenseCheckEvent.DeviceID = deviceId;
            licenseCheckEvent.IsValid = p;

            SendMessageWithDeviceID(deviceId, licenseCheckEvent);
        }

        /// <summary>
        /// Sends a forwarding command over the side channel; it does not wait for an answer,
        /// because the PBX reply is handled by ReceiveExtraSocketResponse and turned into a
        /// forwarding event.
        /// </summary>
        private void SetForward(string deviceId, bool setForward, string forwardDestination)
        {
            try
            {                
                // Waits out any reconnect in progress so the send does not hit a socket that is
                // being replaced.
                this.WaitReconnectExtraSocket();

                // A synchronous reconnect; if it still fails, the Send below throws and the error
                // is only logged.
                if (PBXSocket == null || !PBXSocket.Connected)
                    ReconnectExtraSocket();

                string s;
                // For device 1001 turning forwarding on to 2002 the plain text is
                // "1001:FWD_SET(1):2002"; turning it off still appends the destination, e.g.
                // "1001:FWD_SET(0):2002".
                string sFormat = "{0}:FWD_SET({1}):{2}";
                if (setForward)
                {
                    s = string.Format(sFormat, deviceId, 1, forwardDestination);
                }
                else
                {
                    s = string.Format(sFormat, deviceId, 0, forwardDestination);
                }

                // Encrypted text is sent as ASCII bytes, so the encryption output must be
                // ASCII-safe.
                string enc = CryptoManager.Encrypt(s);

                Byte[] message = Encoding.ASCII.GetBytes(enc);

                PBXSocket.Send(message, 0, message.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Error, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Asks the PBX for the device's forwarding state, e.g. "1001:FWD_INFO"; the answer arrives
        /// asynchronously on the receive loop.
        /// </summary>
        private void GetForward(string deviceId)
        {
            try
            {
                this.WaitReconnectExtraSocket();
                if (PBXSocket == null || !PBXSocket.Connected)
                    ReconnectExtraSocket();

                string sFormat = "{0}:FWD_INFO";
                string s = string.Format(sFormat, deviceId);

                string enc = CryptoManager.Encrypt(s);

                Byte[] message = Encoding.ASCII.GetBytes(enc);

                PBXSocket.Send(message, 0, message.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Error, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends a DND on or off command, e.g. "1001:DND_SET(1)"; the PBX reply becomes a DND event
        /// through ProcessExtraSocketResponseMessage.
        /// </summary>
        private void SetDND(string deviceId, bool setDnd)
        {
            try
            {
                this.WaitReconnectExtraSocket();
                if (PBXSocket == null || !PBXSocket.Connected)
                    ReconnectExtraSocket();

                string s;
                string sFormat = "{0}:DND_SET({1})";
                if (setDnd)
                {
                    s = string.Format(sFormat, deviceId, 1);
                }
                else
                {
                    s = string.Format(sFormat, deviceId, 0);
                }
                string enc = CryptoManager.Encrypt(s);

                Byte[] message = Encoding.ASCII.GetBytes(enc);

                PBXSocket.Send(message, 0, message.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Error, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Asks the PBX for the device's DND state, e.g. "1001:DND_INFO"; the answer arrives on the
        /// receive loop.
        /// </summary>
        private void GetDND(string deviceId)
        {
            try
            {
                this.WaitReconnectExtraSocket();
                if (PBXSocket == null || !PBXSocket.Connected)
                    ReconnectExtraSocket();

                string sFormat = "{0}:DND_INFO";
                string s = string.Format(sFormat, deviceId);
                string enc = CryptoManager.Encrypt(s);

                Byte[] message = Encoding.ASCII.GetBytes(enc);

                PBXSocket.Send(message, 0, message.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Error, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends a license request with a fresh random key and blocks for up to about a minute
        /// until ProcessExtraSocketResponseMessage records the PBX reply in info.
        /// </summary>
        private bool CheckValidLicense(string deviceId, string lyncVersion, DeviceInfo info)
        {
            try
            {
                // Cleared first because CheckSubValidLicense treats a non-empty LyncVersion as the
                // arrival of the reply.
                info.IsVaild = false;
                info.LyncVersion = string.Empty;

                this.WaitReconnectExtraSocket();

                // With no connection the check fails immediately after starting a reconnect; the
                // client gets no license event in this case.
                if (PBXSocket == null || !PBXSocket.Connected)
                {
                    ReconnectExtraSocket();
                    return false;
                }

                int random_number;
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    byte[] randomBytes = new byte[4];
                    rng.GetBytes(randomBytes);
                    // Maps four random bytes into 1000..9998, a four-digit key; e.g. a value of
                    // 9000 gives 1000 + 9000 % 8999 = 1001.
                    random_number = 1000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 8999);
                }

                // Stored so the reply handler can match the echoed key against this request.
                info.RKey = random_number;
                

                // Plain text is "device:version:key", e.g. "1001:Lync2013:4821".
                string s = CreateLicense(deviceId, lyncVersion, random_number.ToString());
                string enc = CryptoManager.Encrypt(s);
                
                Byte[] message = Encoding.ASCII.GetBytes(enc);

                PBXSocket.Send(message, 0, message.Length, SocketFlags.None);

                // Allows 60 seconds for the reply before reporting the license as invalid.
                if (CheckSubValidLicense(info, 60))
                    return true;

                return false;
                
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Error, ex.Message, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Polls info.LyncVersion every 500 ms until the reply handler fills it or the time runs
        /// out, then sends the license event and returns the result.
        /// </summary>
        private bool CheckSubValidLicense(DeviceInfo info, int timeout)
        {
           
            Thread.Sleep(100);
            // With timeout 60, i starts at 120 and the loop body runs for i from 120 down to 2, at
            // most 119 polls or about 59.5 seconds.
            int i = timeout * 2;

            while (i-- > 1)
            {
                if (info.LyncVersion != string.Empty)
                    break;

                Thread.Sleep(500);
            }

            // i reaches 0 only when the loop condition failed; a break leaves i at 1 or more, so 0
            // means no reply arrived.
            if (i == 0)
            {
                WriteLog(LogType.Information, info.DeviceID + " is invalid", "License Check Timeout");
                this.SendLicenseCheckEvent(info.DeviceID, false);
                return false;
            }
            else
            {
                if (info.LyncVersion.Trim() != string.Empty)
                {
                    if (info.IsVaild)
                    {
                        WriteLog(LogType.Information, info.DeviceID + " is valid", "License Type:" + info.LyncVersion);
                        this.SendLicenseCheckEvent(info.DeviceID, true);
                    }
                    else
                    {
                        WriteLog(LogType.Information, info.DeviceID + " is invalid", "License Type:" + info.LyncVersion);
                        this.SendLicenseCheckEvent(info.DeviceID, false);
                        return false;
                    }
                }
            }

            return true;
            
        }

        /// <summary>
        /// Colon-separated request text; the reply parser expects the same first three fields
        /// followed by a result code.
        /// </summary>
        private static string CreateLicense(string deviceId, string lyncVersion, string key)
        {
            return string.Format("{0}:{1}:{2}", deviceId, lyncVersion, key);
        }

        /// <summary>
        /// Opens a new TCP socket to the PBX with keep-alive probes and starts an asynchronous
        /// connect handled by extraSocketCallback.
        /// </summary>
        private void ConnectExtraSocket()
        {
            try
            {
                IPAddress ipAddress = IPAddress.Parse(PBXIP);
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, PBXPort);

                PBXSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                    ProtocolType.Tcp);

                int size = sizeof(uint);
                uint keepAliveOn = 1;
                uint keepAliveInterval = 10000; // Send a packet once every 10 seconds.
                uint retryInterval = 1000; // If no response, resend every second.
                byte[] inOptionValues = new byte[size * 3]; // 4 * 3 = 12
                Array.Copy(BitConverter.GetBytes(keepAliveOn), 0, inOptionValues, 0, size);
                Array.Copy(BitConverter.GetBytes(keepAliveInterval), 0, inOptionValues, size, size);
                Array.Copy(BitConverter.GetBytes(retryInterval), 0, inOptionValues, size * 2, size);
                // KeepAliveValues takes three 32-bit values: enable flag, idle time before the
                // first probe and interval between probes, both in milliseconds.
                PBXSocket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);

                // The socket itself is passed as state so the callback can check and close the
                // same instance.
                IAsyncResult connecting = PBXSocket.BeginConnect(remoteEP, new AsyncCallback(extraSocketCallback), PBXSocket);
                // Blocks only during a reconnect so callers of ReconnectExtraSocket find the
                // connection attempt finished when it returns.
                if (m_isReconnecting)
                    connecting.AsyncWaitHandle.WaitOne();
            }
            catch (Exception ex)
            {
                WriteLog(LogType.Error, ex.Message, ex.StackTrace);
            }


        }

        /// <summary>
        /// Completion handler for BeginConnect: on success it starts the receive loop, on failure
        /// it closes the socket and retries after one second, which repeats until a connect
        /// succeeds.
        /// </summary>
        public void extraSocketCallback(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                Socket client = ar.AsyncState as Socket;
                if (client.Connected)
                {
                    m_isConnectedToPbxByExtra = true;
                    WriteLog(LogType.Information, "Extra socket connected.", "Extra socket for License, FWD, DND, ...");

                    // Receiving runs on a pool thread because ReceiveExtraSocketResponse loops
                    // until the socket fails or the manager stops.
                    ThreadPool.QueueUserWorkItem(m => {
                        ReceiveExtraSocketResponse();
                    });
                }
                else
                {

                    // The failed socket is closed before ReconnectExtraSocket replaces PBXSocket
                    // with a new one.
                    this.m_isConnectedToPbxByExtra = false;
                    client.Close();

                    Thread.Sleep(1000);

                    this.ReconnectExtraSocket();
                }
            }               
        }

        /// <summary>
        /// Blocks while a reconnect is running, checking once a second, then pauses a further 300
        /// ms before the caller sends.
        /// </summary>
        private void WaitReconnectExtraSocket()
        {
            while (m_isReconnecting)
            {
                Thread.Sleep(1000);
            }

            Thread.Sleep(300);
        }
        
        /// <summary>
        /// Marks the reconnect so senders wait, runs a connect that blocks until it finishes, then
        /// clears the mark.
        /// </summary>
        private void ReconnectExtraSocket()
        {
            m_isReconnecting = true;

            this.ConnectExtraSocket();
            WriteLog(LogType.Information, "Extra socket try to reconnect.", "Extra socket for License, FWD, DND, ...");

            m_isReconnecting = false;                
        }

        /// <summary>
        /// Reads side-channel replies until the connection fails or m_work is cleared; each Receive
        /// call is treated as one whole encrypted message.
        /// </summary>
        public void ReceiveExtraSocketResponse()
        {
            while (true)
            {
                try
                {
                    // A fresh zeroed buffer each time so byteArrayDefrag can find the end of the
                    // data by its trailing zeros.
                    byte[] inData = new byte[1024];
                    // Receive returns 0 when the PBX closes the connection; throwing turns that
                    // into the same reconnect path as a socket error.
                    if (PBXSocket.Receive(inData, 0, inData.Length, SocketFlags.None) == 0)
                        throw new SocketException((int)SocketError.ConnectionReset);
                    
                    // The last non-zero byte marks the message end, e.g. 20 bytes of data followed
                    // by zeros gives index 19 and a 20-character string.
                    int lastIndex = byteArrayDefrag(inData);
                    string s = System.Text.Encoding.ASCII.GetString(inData, 0, lastIndex + 1);

                    this.ProcessExtraSocketResponseMessage(s);
                }
                catch (Exception)
                {
                    // The reconnect starts a new connect whose callback launches a fresh receive
                    // loop, so this loop always exits after an error.
                    if (m_work)
                        this.ReconnectExtraSocket();
                    break;
                }

                Thread.Sleep(100);

                if (!m_work)
                    break;
            }
        }

        /// <summary>
        /// Decrypts one side-channel reply and dispatches by content: forwarding replies become
        /// forwarding events, DND replies become DND events, and four-field replies are license
        /// answers stored in the matching DeviceInfo.
        /// </summary>
        private void ProcessExtraSocketResponseMessage(string message)
        {
            // Ignores empty and one-character reads, such as the single byte produced from an
            // all-zero buffer.
            if (message.Length < 2)
                return;

            string dec = CryptoManager.Decrypt(message);

            // A reply "1001:FWD_SET(1):2002" reports forwarding on to 2002; a two-field reply has
            // no destination and is reported as off.
            if (dec.Contains("FWD_SET"))
            {
                string deviceId = string.Empty;
                bool isForward = false;
                string destNumber = string.Empty;

                string[] sParts = dec.Split(':');

                // Any other field count leaves deviceId empty and forwarding off, and the event is
                // still sent with that empty id.
                if (sParts.Length == 3)
                {
                    deviceId = sParts[0];
                    isForward = sParts[1] == "FWD_SET(1)" ? true : false;
                    destNumber = sParts[2];
                }
                if (sParts.Length == 2)
                {
                    deviceId = sParts[0];
                    isForward = sParts[1] == "FWD_SET(1)" ? true : false;
                }

                this.SendForwardEvent(deviceId, isForward ? destNumber : string.Empty);
            }            

            // A reply "1001:DND_SET(1)" reports DND on; only the two-field form is parsed.
            if (dec.Contains("DND_SET"))
            {
                string deviceId = string.Empty;
                bool isDnd = false;

                string[] sParts = dec.Split(':');

                if (sParts.Length == 2)
                {
                    deviceId = sParts[0];
                    isDnd = sParts[1] == "DND_SET(1)" ? true : false;
                }

                this.SendDNDEvent(deviceId, isDnd);
            }
            else
            {
                // Every reply without DND_SET reaches this branch, including forwarding replies,
                // which are skipped here because they never have four fields.
                string[] sParts = dec.Split(':');

                // License replies have the form "device:version:key:result", e.g.
                // "1001:Lync2013:4821:ACK".
                if (sParts.Length == 4)
                {
                    string deviceId = sParts[0];
                    string lyncVersion = sParts[1];
                    string rKey = sParts[2];
                    string resultCode = sParts[3];

                    DeviceInfo info = FindDevice(deviceId);
                    info.LyncVersion = sParts[1];
                    // Valid only when the echoed key equals the key stored by CheckValidLicense
                    // and the result is ACK in any case; any mismatch marks the device invalid.
                    if (info != null && info.RKey.ToString() == rKey && resultCode.ToUpper() == "ACK")
                    {                        
                        info.IsVaild = true;
                    }
                    else
                    {
                        info.IsVaild = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the last non-zero byte, or 0 when every byte is zero, so callers
        /// read indexes 0..end.
        /// </summary>
        public static int byteArrayDefrag(byte[] sData)
        {
            int end = 0;

            for (int i = 0; i < sData.Length; i++)
            {
                if (sData[i] != 0x0)
                {
                    end = i;
                }
            }

            return end;
        }

        /// <summary>
        /// Entry for messages from a hub client: the ID holds a user id and a SignalR connection
        /// key separated by the 0x03 character, and IDs without exactly two parts are ignored.
        /// </summary>
        public void Client_Message(string ID, string Message)
        {

            string[] idParts = ID.Split('\x03');

            if (idParts.Length == 2)
            {

                // Both registration messages only record or refresh the user's connection.
                if (Message == "Client_REG_Time")
                {                    
                    Add_ConnectList(idParts[0], idParts[1]);
                }
                else if (Message == "Client_REG")
                {
                    Add_ConnectList(idParts[0], idParts[1]);
                }
                else
                {
                    // Re_start answers the sending connection with an OnConnected message and does
                    // no further processing.
                    if (Message == "Re_start")
                    {
                        GlobalHost.ConnectionManager.GetHubContext<MyHub>().Clients.Clients(new List<string>() { idParts[1] }).addMessage("OnConnected", idParts[1]);
                        return;
                    }

                    // Any other message registers the user on first contact before it is
                    // processed.
                    if (!ConnectList.ContainsKey(idParts[0]))
                    {
                        Add_ConnectList(idParts[0], idParts[1]);
                    }

                    // Passes the full ID on; Get_ClientMessage uses only its first part when it
                    // needs to reply.
                    Get_ClientMessage(ID, Message);
                }
            }
        }
        /// <summary>
        /// Records the user's current connection key; when a user id re-registers from a different
        /// connection, the previous connection is told "No DeviceRegister" before being replaced.
        /// </summary>
        private void Add_ConnectList(string ID, string Key)
        {
            try
            {
                Connect_User_State U_State = new Connect_User_State();
                U_State.ConnectKey = Key;
                U_State.UserID = ID;
                U_State.LastConnectTime = DateTime.Now;

                if (ConnectList.ContainsKey(ID))
                {

                    // Only a changed key triggers the notice; re-registering from the same
                    // connection just refreshes LastConnectTime.
                    if (((Connect_User_State)ConnectList[ID]).ConnectKey != Key)
                    {

                        string val = ((Connect_User_State)ConnectList[ID]).ConnectKey;

                        try
                        {
                            // Send errors to the old connection are ignored so the new
                            // registration still proceeds.
                            GlobalHost.ConnectionManager.GetHubContext<MyHub>().Clients.Clients(new List<string>() { val }).addMessage("No DeviceRegister" , val);
                        }
                        catch { }
                    }
                    ConnectList[ID] = U_State;
                }
                else
                {
                    ConnectList.Add(U_State.UserID, U_State);
                }
            }
            catch (TargetInvocationException)
            {                
                WriteLog(LogType.Error, "Client Reg False " + ID , "");
            }
        }

        /// <summary>
        /// Copies a structure's bytes by marshalling it into a temporary unmanaged buffer of
        /// Marshal.SizeOf bytes, e.g. a structure of two ints gives 8 bytes.
        /// </summary>
        public byte[] GetVariant(object obj)
        {
            int size = Marshal.SizeOf(obj);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(obj, buffer, false);
            byte[] result = new byte[size];
            Marshal.Copy(buffer, result, 0, size);
            Marshal.FreeHGlobal(buffer);
            return result;
        }

        /// <summary>
        /// Requests Monitor privilege on the call; a TapiException makes it return false, and the
        /// command handlers then abandon the operation.
        /// </summary>
        private bool AdjustCallPrivilege(TapiCall call)
        {
            try
            {
                call.Privilege = Privilege.Monitor;

                return true;
            }
            catch (TapiException)
            {
            }

            return false;
        }

        /// <summary>
        /// Handles a device registration message of the form "DEVICEID:1001,X:Lync2013", in which
        /// only the value after each colon is used; any other non-blank message is treated as a
        /// JSON command.
        /// </summary>
        public void Get_ClientMessage(string ID, string message)
        {
            if (message.StartsWith("DEVICEID"))
            {
                string deviceId = null;
                string lyncVersion = null;

                // Anything other than exactly two comma parts, each with exactly one colon, leaves
                // the values null and throws below.
                string[] messages = message.Split(',');
                if (messages.Length == 2)
                {
                    var sParam1 = messages[0].Split(':');
                    if (sParam1.Length == 2)
                    {
                        deviceId = sParam1[1];
                    }

                    var sParam2 = messages[1].Split(':');
                    if (sParam2.Length == 2)
                    {
                        lyncVersion = sParam2[1];
                    }
                }



                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    throw new System.IO.InvalidDataException("DeviceId 값이 제대로 전달되지 않았습니다.");
                }
                if (string.IsNullOrWhiteSpace(lyncVersion))
                {
                    throw new System.IO.InvalidDataException("LyncVersion 값이 제대로 전달되지 않았습니다.");
                }
                // The test version name is mapped to Lync2010 before the license check.
                if(lyncVersion.ToLower() == "lynctest")
                    lyncVersion="Lync2010";
                // The default KeyValuePair for an unknown id has a null Value, which the check
                // below treats as an unregistered device.
                var temp = Devices.Items.FirstOrDefault(d => d.Key == deviceId);
                DeviceInfo info = temp.Value;
                if (info == null)
                {
                    WriteLog(LogType.Error, "No DeviceRegister", "Register Info is null");
                    // The reply goes to the user id, the part before the 0x03 separator.
                    string[] idParts = ID.Split('\x03');
                    if (idParts.Length >= 1)
                    {
                        WriteLog(LogType.Information, "Send Message 'No DeviceRegister'  ", "Device ID = " + idParts[0]);
                        Send_Message(idParts[0], "No DeviceRegister");
                    }
                    
                    return;
                }

                    try
                    {
                        // A positive TAPIIdentifier marks a line registered earlier, so it is
                        // closed and the mark cleared before registering again.
                        if (info.TAPIIdentifier > 0 )
                        {
                            

                            if (info.Line.IsOpen)
                            {
                                info.Line.Close();
                            }


                            info.TAPIIdentifier = 0;
                        }
                    }
                    catch { }
               
                    // A failed license check leaves the line unmonitored; the client already got
                    // the license event from CheckSubValidLicense.
                    if (!CheckValidLicense(deviceId, lyncVersion, info))
                        return;                

                // Marks the device as registered so a later registration closes the line first.
                info.TAPIIdentifier = 100;

                try
                {
                        // Removing before adding keeps one subscription per handler even when the
                        // same device registers again; removing a handler that was never added
                        // does nothing.
                        info.Line.NewCall -= new EventHandler<NewCallEventArgs>(tapi_NewCall);
                        info.Line.CallInfoChanged -= new EventHandler<CallInfoChangeEventArgs>(tapi_CallInfoChanged);
                        info.Line.CallStateChanged -= new EventHandler<CallStateEventArgs>(tapi_CallStateChanged);
                        

                        info.Line.NewCall += new EventHandler<NewCallEventArgs>(tapi_NewCall);
                        info.Line.CallInfoChanged += new EventHandler<CallInfoChangeEventArgs>(tapi_CallInfoChanged);
                        info.Line.CallStateChanged += new EventHandler<CallStateEventArgs>(tapi_CallStateChanged);
                    


                        // Monitor opens the line so call events start reaching the handlers above.
                        info.Line.Monitor();
                    }
                    catch (TapiException)
                    {						
						// A second attempt after a TAPI failure; if it fails again the exception
						// leaves this method.
						info.Line.Monitor();
                    }


                WriteLog(LogType.Request, "DeviceRegister", "Register " + info.DeviceID);
            }
            else
            {
                // Blank messages are dropped; everything else must be a JSON command with a Name
                // property.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    ProcessClientCommand(message);
                }
            }



        }

        /// <summary>
        /// Dials from the calling device's first address; an unknown device, a missing line or a
        /// TAPI error ends silently.
        /// </summary>
        private void ProcessMakeCall(RCCEntity.MakeCall makeCall)
        {
            DeviceInfo info = FindDevice(makeCall.CallingDevice);
            if (info != null)
            {
                try
                {
                    TapiLine line = info.Line;
                    if (line != null)
                    {
                        line.Addresses[0].MakeCall(makeCall.CalledDirectoryNumber);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Answers the device's tracked call asynchronously; errors reported when the answer
        /// completes are ignored.
        /// </summary>
        private void ProcessAnswerCall(RCCEntity.AnswerCall answerCall)
        {
            DeviceInfo info = FindDevice(answerCall.DeviceID);
            if (info != null)
            {
                var call = info.CallInfo;
                if (call != null)
                {
                    if (!AdjustCallPrivilege(call))
                        return;

                    call.BeginAnswer(ar =>
                    {
                        try
                        {
                            call.EndAnswer(ar);
                        }
                        catch (TapiException)
                        {
                        }
                    }, null);
                }
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts the text "true" or "false" in any case and throws on other
        /// text.
        /// </summary>
        private void ProcessSetForward(RCCEntity.SetForwarding setForwarding)
        {
            SetForward(setForwarding.Device, Convert.ToBoolean(setForwarding.ActivateForward), setForwarding.ForwardDN);
        }

        private void ProcessGetForward(RCCEntity.GetForwarding getForwarding)
        {
            this.GetForward(getForwarding.Device);
        }

        /// <summary>
        /// DoNotDisturbOn arrives as text and is converted the same way as ActivateForward.
        /// </summary>
        private void ProcessSetDND(RCCEntity.SetDoNotDisturb setDoNotDisturb)
        {
            SetDND(setDoNotDisturb.DeviceID, Convert.ToBoolean(setDoNotDisturb.DoNotDisturbOn));
        }

        private void ProcessGetDoNotDisturb(RCCEntity.GetDoNotDisturb getDoNotDisturb)
        {
            this.GetDND(getDoNotDisturb.Device);
        }

        /// <summary>
        /// Drops a connected call on the device's first address, or the tracked call when none is
        /// connected, e.g. with one held and one connected call the connected one is dropped.
        /// </summary>
        private void ProcessClearConnection(RCCEntity.ClearConnection clearConnection)
        {
            DeviceInfo info = FindDevice(clearConnection.DeviceID);

            if (info != null)
            {
                TapiCall call = null;
                // Takes the first connected call in the address's list and stops searching.
                foreach (TapiCall c in info.Line.Addresses[0].Calls)
                {
                    if (c != null)
                    {
                        if (c.CallState == CallState.Connected)
                        {
                            call = c;
                            break;
                        }
                    }
                }

                if (call == null)
                {
                    call = info.CallInfo;
                }

                if (call != null)
                {
                    try
                    {
                        if (!AdjustCallPrivilege(call))
                            return;

                        call.BeginDrop(ar =>
                        {
                            try
                            {
                                call.EndDrop(ar);
                            }
                            catch (TapiException)
                            {
                            }
                        }, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Picks up the call ringing at PickUpDeviceID from the requesting device's first address;
        /// TAPI errors are ignored.
        /// </summary>
        private void ProcessDirectPickup(RCCEntity.DirectPickup directPickup)
        {
            DeviceInfo info = FindDevice(directPickup.RequestingDevice);
            if (info != null)
            {
                try 
                {
                    info.Line.Addresses[0].Pickup(directPickup.PickUpDeviceID, null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deflects by answering the tracked call and then blind-transferring it to the new
        /// destination.
        /// </summary>
        private void ProcessDeflectCall(RCCEntity.DeflectCall deflectCall)
        {
            DeviceInfo info = FindDevice(deflectCall.DeviceID);

            if (info != null)
            {
                var call = info.CallInfo;
                if (call != null)
                {
                    if (!AdjustCallPrivilege(call))
                        return;

                    call.BeginAnswer(ar =>
                    {
                        try
                        {
                            call.EndAnswer(ar);
                        }
                        catch (TapiException)
                        {
                        }
                    }, null);

                    // The loop body runs for retry 3000 down to 0, up to 3001 checks at 100 ms,
                    // about 300 seconds, and the transfer below is attempted whether or not the
                    // call connected.
                    int retry = 3000;
                    while (!(retry-- < 0))
                    {
                        if (call.CallState == CallState.Connected)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }

                    // Blind transfer with country code 0, completed asynchronously with errors
                    // ignored.
                    call.BeginBlindTransfer(deflectCall.NewDestination, 0, ar =>
                    {
                        try
                        {
                            call.EndBlindTransfer(ar);
                        }
                        catch (TapiException)
                        {
                        }
                    }, null);
                }
            }
        }

        /// <summary>
        /// Blind-transfers the source device's tracked call to TransferredTo, unless that
        /// destination is a known device that already has an active call; then nothing happens.
        /// </summary>
        private void ProcessSingleStepTransferCall(RCCEntity.SingleStepTransferCall singleStepTransferCall)
        {
            try
            {
                // An unknown destination, such as an outside number, falls to the else branch and
                // is transferred without a busy check.
                DeviceInfo info = FindDevice(singleStepTransferCall.TransferredTo);
                if (info != null)
                {
                    //If the destiantion already has a call, it interrups next call, thus the current call is aborted immedately. Otherwise, next call should be made
                    if (info.CallInfo == null || info.CallInfo.CallState == CallState.Idle || info.CallInfo.CallState == CallState.Disconnected)
                    {
                        // The source device is looked up only once the destination is known to be
                        // free.
                        DeviceInfo myInfo = FindDevice(singleStepTransferCall.DeviceID);
                        if (myInfo != null)
                        {
                            TapiCall call = myInfo.CallInfo;
                            if (!AdjustCallPrivilege(call))
                                return;

                            call.BlindTransfer(singleStepTransferCall.TransferredTo, 0);                          
                        }
                    }     
                }
                else
                {
                    DeviceInfo myInfo = FindDevice(singleStepTransferCall.DeviceID);
                    if (myInfo != null)
                    {
                        TapiCall call = myInfo.CallInfo;
                        if (!AdjustCallPrivilege(call))
                            return;

                        call.BlindTransfer(singleStepTransferCall.TransferredTo, 0);
                    }
                }                
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts held calls, including those held pending transfer, on the device's first address.
        /// </summary>
        private int GetHoldCount(DeviceInfo info)
        {
            int count = 0;
            foreach (TapiCall c in info.Line.Addresses[0].Calls)
            {
                if (c.CallState == CallState.OnHold || c.CallState == CallState.OnHoldPendingTransfer)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Chooses a held call to take off hold using the call count and the requested CallID, and
        /// falls back to the first held call when no call matches.
        /// </summary>
        private void ProcessRetrieveCall(RCCEntity.RetrieveCall retrieveCall)
        {
            DeviceInfo info = FindDevice(retrieveCall.DeviceID);

            if (info != null)
            {
                try
                {
                    // Counted once before the loop; the conditions below compare it with the
                    // current length of the call list.
                    int holdCount = GetHoldCount(info);
                    bool isSuccess = false;
                    foreach (TapiCall c in info.Line.Addresses[0].Calls)
                    {
                        if (c != null)
                        {
                            isSuccess = false;

                            // With three or more calls and at least one held, a call qualifies
                            // when its ConnectedId differs from the requested CallID or is empty.
                            if(!isSuccess && info.Line.Addresses[0].Calls.Length >= 3 && holdCount >= 1 && (retrieveCall.CallID != c.ConnectedId || c.ConnectedId == string.Empty))
                                isSuccess = true;

                            // With exactly two calls and one held, a call qualifies when its
                            // ConnectedId equals the requested CallID or is empty; e.g. request
                            // 2002 with a held call connected to 2002 picks that call.
                            if (!isSuccess && info.Line.Addresses[0].Calls.Length == 2 && holdCount == 1 && (retrieveCall.CallID == c.ConnectedId || c.ConnectedId == string.Empty))
                                isSuccess = true;

                            if (!isSuccess)
                                continue;

                            // A qualifying call is unheld only if it is actually held; otherwise
                            // the flag is reset and the search goes on.
                            if (c.CallState == CallState.OnHold || c.CallState == CallState.OnHoldPendingTransfer)
                            {
                                if (!AdjustCallPrivilege(c))
                                    continue;

                                c.BeginUnhold(ar =>
                                {
                                    try
                                    {
                                        c.EndUnhold(ar);
                                    }
                                    catch (TapiException)
                                    {
                                    }
                                }, null);
                                break;
                            }
                            isSuccess = false;
                        }
                    }

                    // Still false here means no qualifying held call was unheld, so the first held
                    // call in the list is retrieved instead.
                    if (!isSuccess)
                    {
                        foreach (TapiCall c in info.Line.Addresses[0].Calls)
                        {
                            if (c != null)
                            {
                                if (c.CallState == CallState.OnHold || c.CallState == CallState.OnHoldPendingTransfer)
                                {                                    
                                    if (!AdjustCallPrivilege(c))
                                        continue;

                                    c.BeginUnhold(ar =>
                                    {
                                        try
                                        {
                                            c.EndUnhold(ar);
                                        }
                                        catch (TapiException)
                                        {
                                        }
                                    }, null);
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }                    
        }

        /// <summary>
        /// Puts the device's tracked call on hold asynchronously; errors are ignored.
        /// </summary>
        private void ProcessHoldCall(RCCEntity.HoldCall holdCall)
        {
            DeviceInfo info = FindDevice(holdCall.DeviceID);
            
            if (info != null)
            {
                try
                {
                    var call = info.CallInfo;
                    if (call != null)
                    {
                        if (!AdjustCallPrivilege(call))
                            return;

                        call.BeginHold(ar =>
                        {
                            try
                            {
                                call.EndHold(ar);
                            }
                            catch (TapiException)
                            {
                            }
                        }, null);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts a consultation: SetupTransfer holds the current call and returns a new call that
        /// is then dialed to the consulted device.
        /// </summary>
        private void ProcessConsultationCall(RCCEntity.ConsultationCall consultationCall)
        {
            DeviceInfo info = FindDevice(consultationCall.DeviceID);

            if (info != null)
            {
                var call = info.CallInfo;
                if (call != null)
                {
                    if (!AdjustCallPrivilege(call))
                        return;

                    // Passing null lets TAPI use its default call parameters for the consultation
                    // call.
                    var consultationCallTo = call.SetupTransfer(null);
                    // A one-second pause before dialing the consultation call.
                    Thread.Sleep(1000);
                    consultationCallTo.Dial(consultationCall.ConsultedDevice, 0);
                }
            }
        }

        private void _ProcessReconnectCall(RCCEntity.ReconnectCall reconnectCall)
        {
            DeviceInfo info = FindDevice(reconnectCall.ActiveDeviceID);

            if (info != null)
            {
                try
                {

                    foreach (TapiCall c in info.Line.Addresses[0].Calls)
                    {
                        if (c != null)
                        {
                            if ((c.CallState == CallState.OnHold || c.CallState == CallState.OnHoldPendingTransfer))
                            {
                                try
                                {
                                    if (!AdjustCallPrivilege(c))
                                        continue;

                                    c.Unhold();
                                    break;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    var call = info.CallInfo;
                    if (call != null)
                    {
                        try
                        {
                            if (!AdjustCallPrivilege(call))
                                return;

                            call.BeginDrop(endAsyncResult =>
                            {
                                try
                                {
                                    call.EndDrop(endAsyncResult);
                                }
                                catch (TapiException)
                                {
                                }
                            }, null);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// If the tracked call is connected it is dropped, ending the consultation; otherwise the
        /// first held call on the line is taken off hold.
        /// </summary>
        private void ProcessReconnectCall(RCCEntity.ReconnectCall reconnectCall)
        {
            DeviceInfo info = FindDevice(reconnectCall.ActiveDeviceID);

            if (info != null)
            {
                try
                {
                    var call = info.CallInfo;

                    if (call != null)
                    {
                        // Drop is asynchronous; errors when it completes are ignored.
                        if (call.CallState == CallState.Connected)
                        {
                            try
                            {
                                if (!AdjustCallPrivilege(call))
                                    return;

                                call.BeginDrop(endAsyncResult =>
                                {
                                    try
                                    {
                                        call.EndDrop(endAsyncResult);
                                    }
                                    catch (TapiException)
                                    {
                                    }
                                }, null);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // Only the first held call that accepts the privilege change is
                            // unheld.
                            TapiCall[] list = info.Line.Addresses[0].Calls;
                            foreach (TapiCall c in list)
                            {
                                if (c != null)
                                {
                                    if (c.CallState == CallState.OnHold || c.CallState == CallState.OnHoldPendingTransfer)
                                    {
                                        try
                                        {
                                            if (!AdjustCallPrivilege(c))
                                                continue;

                                            c.Unhold();
                                            break;
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Completes a transfer between the held call and the active call, the pair set up by a
        /// consultation and tracked by tapi_CallStateChanged.
        /// </summary>
        private void ProcessTransferCall(RCCEntity.TransferCall transferCall)
        {
            DeviceInfo info = FindDevice(transferCall.ActiveDeviceID);

            if (info != null)
            {
                var heldCall = info.HoldCall;
                var activeCall = info.CallInfo;
                if (heldCall != null)
                {
                    if (!AdjustCallPrivilege(heldCall))
                        return;

                    // CompleteTransfer is called on the held call with the active call as the
                    // consultation partner.
                    heldCall.CompleteTransfer(activeCall);
                    Thread.Sleep(1000);
                    // If the active call is still connected a second later, it is dropped and,
                    // after another second, the held call is taken off hold.
                    if (activeCall.CallState == CallState.Connected)
                    {
                        activeCall.Drop();
                        Thread.Sleep(1000);
                        heldCall.Unhold();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the device for an extension number, or null when Devices is null, empty or has
        /// no such key.
        /// </summary>
        private DeviceInfo FindDevice(string number)
        {
            if (this.Devices != null && this.Devices.Items.Count > 0)
            {
                // Searches entries linearly and compares the key exactly.
                var device = this.Devices.Items.FirstOrDefault(d => d.Key == number);
                if (device.Value != null)
                {
                    return device.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up the device and sends the entity to the client registered under its DeviceID,
        /// which is the same as the key.
        /// </summary>
        private void SendMessageWithDeviceID(string deviceId, RCCEntity.EntityBase entity)
        {
            // First throws InvalidOperationException when no device has this id, so unknown ids
            // fail here rather than being skipped.
            var device = Devices.Items.First(d => d.Key == deviceId);
            if (device.Value != null)
            {
                SendEvent(device.Value.DeviceID, entity);
            }
        }

        /// <summary>
        /// Serializes the entity to JSON, sends it to the client registered under ID and logs it;
        /// every failure is swallowed.
        /// </summary>
        private void SendEvent(string ID, object obj)
        {
            try
            {
            string data = JsonConvert.SerializeObject(obj);
                Send_Message(ID, data);
            WriteLog(LogType.Event, obj.ToString(), data);
            }
            catch
            {               
                
            }
        }    

        /// <summary>
        /// Sends one message to the connection registered for ID; returns false when the id is not
        /// registered or the hub call throws.
        /// </summary>
        public static bool Send_Message(string ID, string Message)
        {
            if (ConnectList.ContainsKey(ID))
            {
                try
                {
                    Connect_User_State User = (Connect_User_State)ConnectList[ID];
                    // The client receives the ID and the message text as the two arguments of
                    // addMessage.
                    GlobalHost.ConnectionManager.GetHubContext<MyHub>().Clients.Clients(new List<string>() { User.ConnectKey }).addMessage(ID, Message);
                    return true;
                }
                catch {
                    return false; }
            }
            return false;
        }
        /// <summary>
        /// Broadcasts ALL_CLIENT_REG to every connected hub client.
        /// </summary>
        public static void All_Client_Re_reg()
        {           
            GlobalHost.ConnectionManager.GetHubContext<MyHub>().Clients.All.addMessage("ALL_CLIENT_REG", "ALL_CLIENT_REG");
        }

    }
}
