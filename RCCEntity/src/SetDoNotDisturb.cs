namespace RCCEntity
{
    /// <summary>
    /// The SetDoNotDisturb service sets the Do Not Disturb state for the device specified in the request.
    /// </summary>
    public class SetDoNotDisturb : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// DoNotDisturbOn is a string, so whatever form the caller supplies is passed on unchanged.
        /// </summary>
        private string _deviceID;
        private string _doNotDisturbOn;
        #endregion
        #region Public Properties
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        public string DoNotDisturbOn { get { return _doNotDisturbOn; } set { _doNotDisturbOn = value; } }
        #endregion
    }
}
