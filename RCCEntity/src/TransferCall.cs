namespace RCCEntity
{
    /// <summary>
    /// The TransferCall service shall transfer an answered call [A] (active) to a device [C] for which the CSTA Service Provider holds another call [B] (on hold).
    /// </summary>
    public class TransferCall : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// Held and active pairs each need both call and device identifiers; swapping them would
        /// change which call stays connected.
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
