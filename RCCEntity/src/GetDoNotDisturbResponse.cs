/*
 * Holds the do-not-disturb state as raw string text, not a bool.
 */
namespace RCCEntity
{
    public class GetDoNotDisturbResponse : ResponseBase
    {
        string _doNotDisturbOn;

        public string DoNotDisturbOn
        {
            get { return _doNotDisturbOn; }
            set { _doNotDisturbOn = value; }
        }
    }
}
