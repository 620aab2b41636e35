/*
 * Event payload for a call notification: caller and called numbers and names with a textual call
 * state, layered on the shared EventBase fields. Unlike CallInfoChangeEvent it has no
 * connected-party members.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of CallNotificationEvent.
    /// </summary>
    public class CallNotificationEvent : EventBase
    {
        #region Private Fields
        private string _callerNumber;
        private string _calledNumber;
        /// <summary>
        /// Held as a string, so no set of allowed states is enforced here.
        /// </summary>
        private string _callState;
        private string _callerName;
        private string _calledName;
        #endregion
        #region Public Properties
        public string CallerNumber { get { return _callerNumber; } set { _callerNumber = value; } }
        public string CalledNumber { get { return _calledNumber; } set { _calledNumber = value; } }
        public string CallState { get { return _callState; } set { _callState = value; } }
        public string CallerName { get { return _callerName; } set { _callerName = value; } }
        public string CalledName { get { return _calledName; } set { _calledName = value; } }
        #endregion
    }
}
