namespace RCCEntity
{
    /// <summary>
    /// The ConsultationCall service places an existing call (held) at a specifed device in a recognizable state (consultationCall) for enhanced services. The parameter specified for to call held SHALL be returned in the response. The allowable requests according to the call state are:
    /// 
    /// 1. Active → Hold
    /// 2. Queued →	Hold
    /// 3. FailPending → Hold
    /// 4. Initiated → Hold
    /// </summary>
    public class ConsultationCall : RequestBase
    {
        #region Private Fields
        /// <summary>
        /// CallID and DeviceID name the existing call to hold; ConsultedDevice is the party reached
        /// by the consultation.
        /// </summary>
        private string _callID;
        private string _deviceID;
        private string _consultedDevice;
        #endregion

        #region Public Properties
        public string CallID { get { return _callID; } set { _callID = value; } }
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        public string ConsultedDevice { get { return _consultedDevice; } set { _consultedDevice = value; } }
        #endregion
    }
}
