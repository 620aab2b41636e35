/*
 * Event payload for an established call: the answering device plus the calling and called devices,
 * as unvalidated strings added to the EventBase fields. Because Name comes from the runtime type,
 * it reads RCCEntity.EstablishedEvent here.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of EstablishedEvent.
    /// </summary>
    public class EstablishedEvent : EventBase
    {
        #region Private Fields
        private string _answeringDevice;
        private string _callingDevice;
        private string _calledDevice;
        #endregion
        #region Public Properties
        public string AnsweringDevice { get { return _answeringDevice; } set { _answeringDevice = value; } }
        public string CallingDevice { get { return _callingDevice; } set { _callingDevice = value; } }
        public string CalledDevice { get { return _calledDevice; } set { _calledDevice = value; } }
        #endregion
    }
}
