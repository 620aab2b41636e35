/*
 * Request data naming the device whose monitoring is to stop, plus the session and invoke
 * identifiers from RequestBase.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of MonitorStop.
    /// </summary>
    public class MonitorStop : RequestBase
    {
        #region Private Fields
        private string _deviceID;
        #endregion
        #region Public Properties
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        #endregion
    }
}
