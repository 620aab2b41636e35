/*
 * Event payload describing a call's state together with its caller, called and connected parties,
 * each number and name stored as an independent string with no cross-checks. These members are
 * added to the device, cause, cross-reference and call identifiers from EventBase.
 */
namespace RCCEntity
{
    public class CallStateEvent : EventBase
    {
        #region Private Fields
        private string _callerNumber;
        private string _calledNumber;
        private string _state;
        private string _callerName;
        private string _calledName;
        private string _connectedName;
        #endregion

        #region Public Properties
        public string CallerNumber
        {
            get { return _callerNumber; }
            set { _callerNumber = value; }
        }

        public string CalledNumber
        {
            get { return _calledNumber; }
            set { _calledNumber = value; }
        }

        public string ConnectedNumber
        {
            // The backing field is declared near the end of the class; field order does not matter
            // in C#, so this property behaves like the others.
            get { return _connectedNumber; }
            set { _connectedNumber = value; }
        }

        public string State { get { return _state; } set { _state = value; } }

        public string CallerName { get { return _callerName; } set { _callerName = value; } }

        public string CalledName { get { return _calledName; } set { _calledName = value; } }

        public string ConnectedName { get { return _connectedName; } set { _connectedName = value; } }
        #endregion

        /// <summary>
        /// Does nothing beyond the default constructor, so every field starts null.
        /// </summary>
        public CallStateEvent()
        {
        }

        #region Private Fields
        private string _connectedNumber;


        #endregion
    }
}
