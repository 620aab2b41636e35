/*
 * Event payload for a completed transfer: the two old calls, each with its call and device
 * identifiers, the transferring and transferred-to devices, and a list of resulting connections as
 * NewConnection pairs. The list is created in the constructor and its property has no setter, so
 * entries are added through the returned List itself.
 */
using System.Collections.Generic;


namespace RCCEntity
{
	/// <summary>
	/// Description of TransferedEvent.
	/// </summary>
	public class TransferedEvent : EventBase
	{
        #region Private Fields
        /// <summary>
        /// Only the constructor assigns this field, so the same list instance stays for the
        /// object's lifetime while its contents can change.
        /// </summary>
        private List<NewConnection> _transferredConnections;
        private string _primaryOldCallID;
        private string _primaryOldCallDeviceID;
        private string _secondaryOldCallID;
        private string _secondaryOldCallDeviceID;
        private string _transferringDevice;
        private string _transferredToDevice;
        #endregion
        public List<NewConnection> TransferredConnections
        {
            get { return _transferredConnections; }
        }
        public TransferedEvent()
        {
            // Starting with an empty list means TransferredConnections holds zero items, not null,
            // when no connections are added.
            _transferredConnections = new List<NewConnection>();
        }
        #region Public Properties
        public string PrimaryOldCallID { get { return _primaryOldCallID; } set { _primaryOldCallID = value; } }
        public string PrimaryOldCallDeviceID { get { return _primaryOldCallDeviceID; } set { _primaryOldCallDeviceID = value; } }
        public string SecondaryOldCallID { get { return _secondaryOldCallID; } set { _secondaryOldCallID = value; } }
        public string SecondaryOldCallDeviceID { get { return _secondaryOldCallDeviceID; } set { _secondaryOldCallDeviceID = value; } }
        public string TransferringDevice { get { return _transferringDevice; } set { _transferringDevice = value; } }
        public string TransferredToDevice { get { return _transferredToDevice; } set { _transferredToDevice = value; } }
        #endregion
	}
}
