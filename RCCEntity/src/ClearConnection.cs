/*
 * Request data naming the call and device whose connection is to be cleared, carried with the
 * session and invoke identifiers from RequestBase.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of ClearConnection.
    /// </summary>
    public class ClearConnection : RequestBase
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
