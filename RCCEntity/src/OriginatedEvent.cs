/*
 * Event payload for an originated call, carrying the calling and called device identifiers in
 * addition to the shared EventBase fields.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of OriginatedEvent.
    /// </summary>
    public class OriginatedEvent : EventBase
    {
        #region Private Fields
        private string _callingDevice;
        private string _calledDevice;
        #endregion
        #region Public Properties
        public string CallingDevice { get { return _callingDevice; } set { _callingDevice = value; } }
        public string CalledDevice { get { return _calledDevice; } set { _calledDevice = value; } }
        #endregion
    }
}
