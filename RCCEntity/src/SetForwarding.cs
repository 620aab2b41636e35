namespace RCCEntity
{
    /// <summary>
    /// The SetForwarding service shall cause the device specified in the request to begin forwarding, or to stop forwarding, calls according to the parameters in the request.
    /// </summary>
    public class SetForwarding : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// ActivateForward is a string switch for starting or stopping; ForwardDN is the forwarding
        /// target number.
        /// </summary>
        private string _device;
        private string _forwardingType;
        private string _activateForward;
        private string _forwardDN;
        #endregion
        #region Public Properties
        public string Device { get { return _device; } set { _device = value; } }
        public string ForwardingType { get { return _forwardingType; } set { _forwardingType = value; } }
        public string ActivateForward { get { return _activateForward; } set { _activateForward = value; } }
        public string ForwardDN { get { return _forwardDN; } set { _forwardDN = value; } }
        #endregion
    }
}
