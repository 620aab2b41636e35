namespace RCCEntity
{
    /// <summary>
    /// The GetDoNotDisturb service requests the current Do Not Disturb setting of the specified device.
    /// </summary>
    public class GetDoNotDisturb : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// Device whose Do Not Disturb setting is queried.
        /// </summary>
        private string _device;
        #endregion
        #region Public Properties
        public string Device { get { return _device; } set { _device = value; } }
        #endregion
    }
}
