/*
 * Event payload describing a device's forwarding setting: the forwarding type, its status and the
 * forward-to destination. All three are strings, so this class does not constrain which types or
 * statuses are valid.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of ForwardingEvent.
    /// </summary>
    public class ForwardingEvent : EventBase
    {
        #region Private Fields

        private string _forwardingType;
        private string _forwardStatus;
        private string _forwardTo;
        #endregion
        #region Public Properties
        public string ForwardingType { get { return _forwardingType; } set { _forwardingType = value; } }
        public string ForwardStatus { get { return _forwardStatus; } set { _forwardStatus = value; } }
        public string ForwardTo { get { return _forwardTo; } set { _forwardTo = value; } }
        #endregion
    }
}
