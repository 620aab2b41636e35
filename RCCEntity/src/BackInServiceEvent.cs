namespace RCCEntity
{
    /// <summary>
    /// The event is sent by the CSTA Service Provider under the following conditions:
    /// 1. when a device that was out of service and is returning to service.
    /// 2. when a network connection that was out of service and is returning to service.
    /// 3. when a device and a network connection that were out of service are both returning to service.
    /// </summary>
    public class BackInServiceEvent : EventBase
    {
    }
}
