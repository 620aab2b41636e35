namespace RCCEntity
{
    /// <summary>
    /// The DeflectCall service shall cause an active call to be deflected from the specified device to a specified new destination without answering the call.
    /// </summary>
    public class DeflectCall : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// Call being deflected, the device it currently alerts, and where it should go instead.
        /// </summary>
        private string _callID;
        private string _deviceID;
        private string _newDestination;
        #endregion
        #region Public Properties
        public string CallID { get { return _callID; } set { _callID = value; } }
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        public string NewDestination { get { return _newDestination; } set { _newDestination = value; } }
        #endregion
    }
}
