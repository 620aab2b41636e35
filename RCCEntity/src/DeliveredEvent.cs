/*
 * Event payload for call delivery that records three device identifiers: the alerting device plus
 * the calling and called devices. They are independent strings; nothing here ensures the alerting
 * device matches the called one.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of DeliveredEvent.
    /// </summary>
    public class DeliveredEvent : EventBase
    {
        #region Private Fields
        private string _alertingDevice;
        private string _callingDevice;
        private string _calledDevice;
        #endregion
        #region Public Properties
        public string AlertingDevice { get { return _alertingDevice; } set { _alertingDevice = value; } }
        public string CallingDevice { get { return _callingDevice; } set { _callingDevice = value; } }
        public string CalledDevice { get { return _calledDevice; } set { _calledDevice = value; } }
        #endregion
    }
}
