// Stand-in for JulMar.Atapi's calls (see TapiManager.cs): a small call model between the stand-in's
// own lines. Each change raises the events TAPI raises for it and is written as one line to standard
// output; an operation that the call's state does not allow throws TapiException.
using System;
using System.Threading.Tasks;

namespace JulMar.Atapi
{
    public enum CallState
    {
        Idle,
        Offering,
        Dialtone,
        Proceeding,
        Ringback,
        Busy,
        Connected,
        OnHold,
        OnHoldPendingTransfer,
        Disconnected
    }

    public enum CallOrigins
    {
        Internal,
        External
    }

    // Why the call came to its line; a call the line placed itself has none.
    public enum CallReasons
    {
        None = 0,
        Direct,
        Transfer,
        Pickup
    }

    [Flags]
    public enum CallInfoChangeTypes
    {
        CallerId = 1,
        CalledId = 2,
        ConnectedId = 4,
        CallReason = 8
    }

    public class TapiCall
    {
        private readonly TapiAddress _address;

        internal TapiCall(TapiAddress address, CallReasons reason)
        {
            _address = address;
            CallReason = reason;
            CallerId = CallerName = CalledId = CalledName = ConnectedId = ConnectedName = string.Empty;
            CallHandleValue = address.Line.Manager.NextCallHandle();
        }

        // The call at the other end, when that end is one of the stand-in's lines.
        internal TapiCall Peer { get; set; }

        public TapiAddress Address { get { return _address; } }
        public string CallerId { get; internal set; }
        public string CallerName { get; internal set; }
        public string CalledId { get; internal set; }
        public string CalledName { get; internal set; }
        public string ConnectedId { get; internal set; }
        public string ConnectedName { get; internal set; }
        public int CallHandleValue { get; private set; }
        public CallState CallState { get; private set; }
        public CallOrigins CallOrigin { get; internal set; }
        public CallReasons CallReason { get; private set; }
        public Privilege Privilege { get; set; }

        private object Sync
        {
            get { return _address.Line.Manager.Sync; }
        }

        public void Answer()
        {
            lock (Sync)
            {
                Require(CallState.Offering);
                Join(this, Peer);
            }
        }

        public void Drop()
        {
            lock (Sync)
            {
                if (CallState == CallState.Idle)
                {
                    throw new TapiException("The call is already idle.");
                }
                TapiCall far = Peer;
                Peer = null;
                SetState(CallState.Idle);
                if (far != null && far.Peer == this)
                {
                    far.Peer = null;
                    far.SetState(CallState.Disconnected);
                    far.SetState(CallState.Idle);
                }
            }
        }

        public void Hold()
        {
            lock (Sync)
            {
                Require(CallState.Connected);
                SetState(CallState.OnHold);
            }
        }

        public void Unhold()
        {
            lock (Sync)
            {
                Require(CallState.OnHold, CallState.OnHoldPendingTransfer);
                SetState(CallState.Connected);
            }
        }

        public TapiCall SetupTransfer(object callParams)
        {
            lock (Sync)
            {
                Require(CallState.Connected);
                SetState(CallState.OnHoldPendingTransfer);
                TapiCall consultation = new TapiCall(_address, CallReasons.None);
                consultation.CallerId = _address.PresentedId;
                consultation.CallerName = _address.Line.Name;
                _address.Add(consultation);
                consultation.SetState(CallState.Dialtone);
                return consultation;
            }
        }

        public void Dial(string number, int countryCode)
        {
            lock (Sync)
            {
                Require(CallState.Dialtone);
                CalledId = number;
                _address.Line.OnCallInfoChanged(this, CallInfoChangeTypes.CalledId);
                Ring(number, CallReasons.Direct);
            }
        }

        // This is the call held pending transfer; its far party is joined to the consulted party.
        public void CompleteTransfer(TapiCall consultationCall)
        {
            lock (Sync)
            {
                Require(CallState.OnHoldPendingTransfer);
                consultationCall.Require(CallState.Ringback, CallState.Connected);
                TapiCall held = Peer;
                if (held == null)
                {
                    throw new TapiException("The held party has hung up.");
                }
                TapiCall consulted = consultationCall.Peer;
                Peer = null;
                consultationCall.Peer = null;
                SetState(CallState.Idle);
                consultationCall.SetState(CallState.Idle);
                if (consulted.CallState == CallState.Offering)
                {
                    held.Peer = consulted;
                    consulted.Peer = held;
                    consulted.CallerId = held._address.PresentedId;
                    consulted.CallerName = held._address.Line.Name;
                    consulted._address.Line.OnCallInfoChanged(consulted, CallInfoChangeTypes.CallerId);
                    held.SetState(CallState.Ringback);
                }
                else
                {
                    Join(held, consulted);
                }
            }
        }

        // The far party of this call is sent on to the number and this call ends.
        public void BlindTransfer(string number, int countryCode)
        {
            lock (Sync)
            {
                Require(CallState.Connected, CallState.OnHold);
                TapiCall far = Peer;
                if (far == null)
                {
                    throw new TapiException("The call has no party to transfer.");
                }
                Peer = null;
                far.Peer = null;
                SetState(CallState.Idle);
                far.ConnectedId = far.ConnectedName = string.Empty;
                far.Ring(number, CallReasons.Transfer);
            }
        }

        public IAsyncResult BeginAnswer(AsyncCallback callback, object state)
        {
            return Begin(Answer, callback, state);
        }

        public void EndAnswer(IAsyncResult ar)
        {
            End(ar);
        }

        public IAsyncResult BeginDrop(AsyncCallback callback, object state)
        {
            return Begin(Drop, callback, state);
        }

        public void EndDrop(IAsyncResult ar)
        {
            End(ar);
        }

        public IAsyncResult BeginHold(AsyncCallback callback, object state)
        {
            return Begin(Hold, callback, state);
        }

        public void EndHold(IAsyncResult ar)
        {
            End(ar);
        }

        public IAsyncResult BeginUnhold(AsyncCallback callback, object state)
        {
            return Begin(Unhold, callback, state);
        }

        public void EndUnhold(IAsyncResult ar)
        {
            End(ar);
        }

        public IAsyncResult BeginBlindTransfer(string number, int countryCode, AsyncCallback callback, object state)
        {
            return Begin(() => BlindTransfer(number, countryCode), callback, state);
        }

        public void EndBlindTransfer(IAsyncResult ar)
        {
            End(ar);
        }

        // Rings the number for this call: the line there is offered the call and this call rings
        // back, or is busy when that line already has a call; a number that is none of the
        // stand-in's lines leaves the switch and stays proceeding.
        internal void Ring(string number, CallReasons reason)
        {
            TapiAddress target = _address.Line.Manager.FindAddress(number);
            if (target == null)
            {
                SetState(CallState.Proceeding);
                return;
            }
            CalledName = target.Line.Name;
            if (target.HasCalls)
            {
                SetState(CallState.Busy);
                return;
            }
            TapiCall offered = new TapiCall(target, reason);
            offered.CallerId = _address.PresentedId;
            offered.CallerName = _address.Line.Name;
            offered.CalledId = number;
            offered.CalledName = target.Line.Name;
            offered.CallOrigin = _address.IsTrunk ? CallOrigins.External : CallOrigins.Internal;
            CallOrigin = target.IsTrunk ? CallOrigins.External : CallOrigins.Internal;
            offered.Peer = this;
            Peer = offered;
            target.Add(offered);
            offered.SetState(CallState.Offering);
            SetState(CallState.Ringback);
        }

        internal static void Join(TapiCall first, TapiCall second)
        {
            first.Peer = second;
            second.Peer = first;
            first.ConnectedId = second.Address.PresentedId;
            first.ConnectedName = second.Address.Line.Name;
            second.ConnectedId = first.Address.PresentedId;
            second.ConnectedName = first.Address.Line.Name;
            foreach (TapiCall call in new TapiCall[] { first, second })
            {
                call.SetState(CallState.Connected);
                call.Address.Line.OnCallInfoChanged(call, CallInfoChangeTypes.ConnectedId);
            }
        }

        internal void SetState(CallState state)
        {
            CallState = state;
            if (state == CallState.Idle)
            {
                _address.Remove(this);
            }
            Console.WriteLine("{0} [{1}] call {2} {3}: caller {4} {5}, called {6}, connected {7}",
                _address.Address, _address.Line.Name, CallHandleValue, state, CallerId, CallerName, CalledId, ConnectedId);
            _address.Line.OnCallStateChanged(this);
        }

        private void Require(params CallState[] allowed)
        {
            if (Array.IndexOf(allowed, CallState) < 0)
            {
                throw new TapiException("The operation is not allowed while the call is " + CallState + ".");
            }
        }

        private static IAsyncResult Begin(Action operation, AsyncCallback callback, object state)
        {
            Task task = Task.Factory.StartNew(s => operation(), state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        private static void End(IAsyncResult ar)
        {
            ((Task)ar).GetAwaiter().GetResult();
        }
    }
}
