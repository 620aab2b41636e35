/*
 * Common base for the event classes: device, cause, local connection info, monitor cross-reference
 * and call identifiers, all plain strings. It inherits Name from EntityBase, so each subclass
 * reports its own type name.
 */
namespace RCCEntity
{
    public class EventBase : EntityBase
    {
        #region Private Fields
        private string _deviceID;
        private string _cause;
        private string _localConnectionInfo;
        private string _monitorCrossRefID;
        #endregion

        #region Public Properties
        public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
        public string Cause { get { return _cause; } set { _cause = value; } }
        public string LocalConnectionInfo { get { return _localConnectionInfo; } set { _localConnectionInfo = value; } }
        public string MonitorCrossRefID { get { return _monitorCrossRefID; } set { _monitorCrossRefID = value; } }
        #endregion

        /// <summary>
        /// The backing field is declared below this property; its placement has no effect in C#.
        /// </summary>
        public string CallID { get { return _callID; } set { _callID = value; } }
        #region Private Field
        private string _callID;
        #endregion
    }
}
