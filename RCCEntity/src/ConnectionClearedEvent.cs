/*
 * Event payload reporting a cleared connection, adding only the releasing device's identifier to
 * the shared EventBase fields.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of ConnectionClearedEvent.
    /// </summary>
    public class ConnectionClearedEvent : EventBase
    {
        #region Private Fields
        private string _releasingDevice;
        #endregion
        #region Public Properties
        public string ReleasingDevice { get { return _releasingDevice; } set { _releasingDevice = value; } }
        #endregion
    }
}
