namespace RCCEntity
{
    /// <summary>
    /// The ReconnectCall service shall clear an existing established call [A] and reconnect a previously held call [B].
    /// </summary>
    public class ReconnectCall : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// Active call is cleared and held call reconnected, so the two pairs must not be swapped.
        /// </summary>
        private string _heldCallID;
        private string _heldDeviceID;
        private string _activeCallID;
        private string _activeDeviceID;
        #endregion

        #region Public Properties
        public string HeldCallID { get { return _heldCallID; } set { _heldCallID = value; } }
        public string HeldDeviceID { get { return _heldDeviceID; } set { _heldDeviceID = value; } }
        public string ActiveCallID { get { return _activeCallID; } set { _activeCallID = value; } }
        public string ActiveDeviceID { get { return _activeDeviceID; } set { _activeDeviceID = value; } }
        #endregion
    }
}
