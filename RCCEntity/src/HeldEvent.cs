/*
 * Event payload for a held call, adding the holding device's identifier to the call and device
 * fields of EventBase.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of HeldEvent.
    /// </summary>
    public class HeldEvent : EventBase
    {
        #region Private Fields
        private string _holdingDevice;
        #endregion
        #region Public Properties
        public string HoldingDevice { get { return _holdingDevice; } set { _holdingDevice = value; } }
        #endregion
    }
}
