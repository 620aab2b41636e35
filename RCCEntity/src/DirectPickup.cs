namespace RCCEntity
{
    /// <summary>
    /// The DirectPickup service takes action immediately to pick up a call (on either a local or remote device) with no user intervention. A CSTA Service Provider may support either or both the Group and Directed Call Pickup functions.
    /// </summary>
    public class DirectPickup :  RequestBase
    {
        #region Private Fields
        /// <summary>
        /// PickUp fields name the call and device being picked up; RequestingDevice is where the
        /// call should be taken.
        /// </summary>
        private string _pickUpCallID;
        private string _pickUpDeviceID;
        private string _requestingDevice;
        #endregion
        #region Public Properties
        public string PickUpCallID { get { return _pickUpCallID; } set { _pickUpCallID = value; } }
        public string PickUpDeviceID { get { return _pickUpDeviceID; } set { _pickUpDeviceID = value; } }
        public string RequestingDevice { get { return _requestingDevice; } set { _requestingDevice = value; } }
        #endregion
    }
}
