namespace RCCEntity
{
    /// <summary>
    /// The GetForwarding service requests the current Forwarding state of all ForwardingTypes on the device.
    /// </summary>
    public class GetForwarding :RequestBase
    {
        #region Private Fields
        /// <summary>
        /// Device whose forwarding state is queried.
        /// </summary>
        private string _device;
        #endregion
        #region Public Properties
        public string Device { get { return _device; } set { _device = value; } }
        #endregion
    }
}
