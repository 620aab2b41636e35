/*
 * Event payload carrying a license validity flag; IsValid is false until set, so an event whose
 * flag is never set reads as invalid.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of LicenseCheckEvent.
    /// </summary>
    public class LicenseCheckEvent :  EventBase
    {
        #region Private Fields
        private bool _isValid;
        #endregion
        #region Public Properties
        public bool IsValid { get { return _isValid; } set { _isValid = value; } }
        #endregion
    }
}
