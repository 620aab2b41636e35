/*
 * Event payload for a failed call, naming the failing device and the calling and called devices,
 * alongside the Cause string inherited from EventBase.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of FailedEvent.
    /// </summary>
    public class FailedEvent : EventBase
    {
        #region Private Fields
        private string _failingDevice;
        private string _callingDevice;
        private string _calledDevice;
        #endregion
        #region Public Properties
        public string FailingDevice { get { return _failingDevice; } set { _failingDevice = value; } }
        public string CallingDevice { get { return _callingDevice; } set { _callingDevice = value; } }
        public string CalledDevice { get { return _calledDevice; } set { _calledDevice = value; } }
        #endregion
    }
}
