/*
 * Event payload carrying a busy flag and the device it concerns; IsBusy defaults to false, so an
 * event whose flag is never set reads as not busy.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of DeviceBusyEvent.
    /// </summary>
    public class DeviceBusyEvent : EventBase
    {
        #region Private Fields
        private bool _isBusy;
        private string _targetDeviceId;
        #endregion
        #region Public Properties
        public bool IsBusy { get { return _isBusy; } set { _isBusy = value; } }
        public string TargetDeviceId { get { return _targetDeviceId; } set { _targetDeviceId = value; } }
        #endregion
    }
}
