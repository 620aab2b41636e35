/*
 * Event payload for a diverted call: the diverting device, the new destination, and the calling
 * and called devices. All four are unchecked strings added to the shared EventBase fields such as
 * CallID and Cause.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of DivertedEvent.
    /// </summary>
    public class DivertedEvent : EventBase
    {
        #region Private Fields
        private string _divertingDevice;
        private string _newDestination;
        private string _callingDevice;
        private string _calledDevice;
        #endregion
        #region Public Properties
        public string DivertingDevice { get { return _divertingDevice; } set { _divertingDevice = value; } }
        public string NewDestination { get { return _newDestination; } set { _newDestination = value; } }
        public string CallingDevice { get { return _callingDevice; } set { _callingDevice = value; } }
        public string CalledDevice { get { return _calledDevice; } set { _calledDevice = value; } }
        #endregion
    }
}
