namespace RCCEntity
{
    /// <summary>
    /// The SingleStepTransferCall service attempts to preconfigure the new answering leg of an established call with a new DN prior to actually transferring the call. This is sometimes known as postredirect.
    /// </summary>
    public class SingleStepTransferCall : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// Call and device identify the leg being transferred; TransferredTo is the new number.
        /// </summary>
        private string _callID;
        private string _deviceID;
        private string _transferredTo;
        #endregion
        #region Public Properties
        public string CallID { get { return _callID; } set { _callID = value; } }
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        public string TransferredTo { get { return _transferredTo; } set { _transferredTo = value; } }
        #endregion
    }
}
