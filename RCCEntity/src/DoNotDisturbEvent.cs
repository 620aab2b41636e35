/*
 * Event payload carrying the Do Not Disturb state as a string rather than a bool, so it is null
 * when unset.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of DoNotDisturbEvent.
    /// </summary>
    public class DoNotDisturbEvent : EventBase
    {
        #region Private Fields
        private string _doNotDisturbOn;
        #endregion
        #region Public Properties
        public string DoNotDisturbOn { get { return _doNotDisturbOn; } set { _doNotDisturbOn = value; } }
        #endregion
    }
}
