// Stand-in for JulMar.Atapi's lines and addresses (see TapiManager.cs): a line raises its events only
// while it is open, as TAPI delivers them only to an application that has opened the line.
using System;
using System.Collections.Generic;

namespace JulMar.Atapi
{
    public enum Privilege
    {
        None,
        Monitor
    }

    public class LineCapabilities
    {
        public string ProviderInfo { get; internal set; }
    }

    public class NewCallEventArgs : EventArgs
    {
        public NewCallEventArgs(TapiCall call, Privilege privilege)
        {
            Call = call;
            Privilege = privilege;
        }

        public TapiCall Call { get; private set; }
        public Privilege Privilege { get; private set; }
    }

    public class CallStateEventArgs : EventArgs
    {
        public CallStateEventArgs(TapiCall call, CallState callState)
        {
            Call = call;
            CallState = callState;
        }

        public TapiCall Call { get; private set; }
        public CallState CallState { get; private set; }
    }

    public class CallInfoChangeEventArgs : EventArgs
    {
        public CallInfoChangeEventArgs(TapiCall call, CallInfoChangeTypes change)
        {
            Call = call;
            Change = change;
        }

        public TapiCall Call { get; private set; }
        public CallInfoChangeTypes Change { get; private set; }
    }

    public class TapiLine
    {
        internal TapiLine(TapiManager manager, string address, string provider, string name)
        {
            Manager = manager;
            Name = name;
            Capabilities = new LineCapabilities { ProviderInfo = provider };
            Addresses = new TapiAddress[] { new TapiAddress(this, address) };
        }

        internal TapiManager Manager { get; private set; }
        public string Name { get; private set; }
        public LineCapabilities Capabilities { get; private set; }
        public TapiAddress[] Addresses { get; private set; }
        public bool IsOpen { get; private set; }

        public event EventHandler<NewCallEventArgs> NewCall;
        public event EventHandler<CallStateEventArgs> CallStateChanged;
        public event EventHandler<CallInfoChangeEventArgs> CallInfoChanged;

        public void Monitor()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        internal void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (!IsOpen || handler == null)
            {
                return;
            }
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // TAPI raises its events on a thread of its own: an application's fault never
                // reaches the phone that caused the event.
                Console.WriteLine("{0}: event handler failed: {1}", Name, ex.Message);
            }
        }

        internal void OnNewCall(TapiCall call)
        {
            Raise(NewCall, new NewCallEventArgs(call, Privilege.Monitor));
        }

        internal void OnCallStateChanged(TapiCall call)
        {
            Raise(CallStateChanged, new CallStateEventArgs(call, call.CallState));
        }

        internal void OnCallInfoChanged(TapiCall call, CallInfoChangeTypes change)
        {
            Raise(CallInfoChanged, new CallInfoChangeEventArgs(call, change));
        }
    }

    public class TapiAddress
    {
        private readonly List<TapiCall> _calls = new List<TapiCall>();

        internal TapiAddress(TapiLine line, string address)
        {
            Line = line;
            Address = address;
        }

        internal TapiLine Line { get; private set; }
        public string Address { get; private set; }

        public TapiCall[] Calls
        {
            get
            {
                lock (Line.Manager.Sync)
                {
                    return _calls.ToArray();
                }
            }
        }

        // A trunk shows its name, not a number, to the station it calls.
        internal bool IsTrunk
        {
            get { return Line.Name.StartsWith("CO "); }
        }

        internal string PresentedId
        {
            get { return IsTrunk ? string.Empty : Address; }
        }

        internal bool HasCalls
        {
            get { return _calls.Count > 0; }
        }

        public TapiCall MakeCall(string number)
        {
            lock (Line.Manager.Sync)
            {
                TapiCall call = new TapiCall(this, CallReasons.None);
                call.CallerId = PresentedId;
                call.CallerName = Line.Name;
                call.CalledId = number;
                Add(call);
                call.Ring(number, CallReasons.Direct);
                return call;
            }
        }

        public TapiCall Pickup(string deviceId, string groupId)
        {
            lock (Line.Manager.Sync)
            {
                TapiAddress target = Line.Manager.FindAddress(deviceId);
                TapiCall offered = target == null ? null : target._calls.Find(c => c.CallState == CallState.Offering);
                if (offered == null)
                {
                    throw new TapiException("No call is offered at " + deviceId + ".");
                }
                TapiCall call = new TapiCall(this, CallReasons.Pickup);
                call.CallerId = offered.CallerId;
                call.CallerName = offered.CallerName;
                call.CalledId = offered.CalledId;
                call.CalledName = offered.CalledName;
                call.CallOrigin = offered.CallOrigin;
                Add(call);
                offered.SetState(CallState.Idle);
                TapiCall.Join(call, offered.Peer);
                return call;
            }
        }

        internal void Add(TapiCall call)
        {
            _calls.Add(call);
            Line.OnNewCall(call);
        }

        internal void Remove(TapiCall call)
        {
            _calls.Remove(call);
        }
    }
}
