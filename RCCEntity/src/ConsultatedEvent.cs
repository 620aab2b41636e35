/*
 * Event payload pairing a consulted flag with a target device identifier. The flag defaults to
 * false, so an event whose flag is never set reads as not consulted.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of ConsultatedEvent.
    /// </summary>
    public class ConsultatedEvent : EventBase
    {
        #region Private Fields
        private bool _isConsultated;
        private string _targetDeviceId;
        #endregion
        #region Public Properties
        public bool IsConsultated { get { return _isConsultated; } set { _isConsultated = value; } }
        public string TargetDeviceId { get { return _targetDeviceId; } set { _targetDeviceId = value; } }
        #endregion
    }
}
