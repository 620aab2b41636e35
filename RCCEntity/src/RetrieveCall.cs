/*
 * Request data naming the held call and the device it is retrieved on, sent with the session and
 * invoke identifiers from RequestBase.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of RetrieveCall.
    /// </summary>
    public class RetrieveCall : RequestBase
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
