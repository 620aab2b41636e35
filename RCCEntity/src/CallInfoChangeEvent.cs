/*
 * Event payload carrying caller, called and connected party numbers and names plus a call state,
 * on top of the device, cause and call identifiers inherited from EventBase. Every value is a
 * plain string with no validation, so any member that is never set stays null.
 */
namespace RCCEntity
{
    /// <summary>
    /// 该事件由下面的接口提供机制:ThirdPartyService，List of Event Class Capability Profiles, First-Party Addressing mechanism
    /// </summary>
    public class CallInfoChangeEvent : EventBase
    {
        #region Private Fields
        private string _connectedNumber;
        private string _callerNumber;
        private string _callerName;
        private string _calledNumber;
        /// <summary>
        /// The call state is free text rather than an enumeration, so comparisons against it depend
        /// on the exact strings the producer writes.
        /// </summary>
        private string _callState;
        private string _connectedName;
        private string _calledName;
        #endregion

        #region Public Properties
        public string ConnectedNumber { get { return _connectedNumber; } set { _connectedNumber = value; } }
        public string CallerNumber { get { return _callerNumber; } set { _callerNumber = value; } }
        public string CallerName { get { return _callerName; } set { _callerName = value; } }
        public string CalledNumber { get { return _calledNumber; } set { _calledNumber = value; } }
        public string CallState { get { return _callState; } set { _callState = value; } }
        public string ConnectedName { get { return _connectedName; } set { _connectedName = value; } }
        public string CalledName { get { return _calledName; } set { _calledName = value; } }
        #endregion
    }
}
