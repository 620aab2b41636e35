/*
 * Request data naming the call and device to place on hold, sent with the session and invoke
 * identifiers inherited from RequestBase.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of HoldCall.
    /// </summary>
    public class HoldCall :RequestBase
    {
        #region Private Fields
        private string _callID;
        private string _deviceID;
        #endregion
        #region Public Properties
        public string CallID { get { return _callID; } set { _callID = value; } }
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        #endregion
    }
}
