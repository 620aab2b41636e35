/*
 * Plain holder for a device and call identifier pair; unlike the entity classes it does not derive
 * from EntityBase, so it has no Name.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of NewConnection.
    /// </summary>
    public class NewConnection
    {
        #region Private Fields
        private string _deviceID;
        private string _callID;
        #endregion
        #region Public Properties
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        public string CallID { get { return _callID; } set { _callID = value; } }
        #endregion
    }
}
