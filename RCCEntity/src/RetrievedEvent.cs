/*
 * Event payload for a retrieved call, adding the retrieving device's identifier to the shared
 * EventBase fields.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of RetrievedEvent.
    /// </summary>
    public class RetrievedEvent : EventBase
    {
        #region Private Fields
        private string _retrievingDevice;
        #endregion
        #region Public Properties
        public string RetrievingDevice { get { return _retrievingDevice; } set { _retrievingDevice = value; } }
        #endregion
    }
}
