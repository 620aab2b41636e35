/*
 * Event payload adding a device identifier string kept separate from the inherited DeviceID.
 */
namespace RCCEntity
{
    public class ServiceInitiatedEvent :EventBase
    {
        public string DeviceIdentifier { get { return _deviceIdentifier; } set { _deviceIdentifier = value; } }
        private string _deviceIdentifier;
    }
}
