namespace RCCEntity
{
    /// <summary>
    /// Description of OutOfServiceEvent.
    /// </summary>
    public class OutOfServiceEvent : EventBase
    {
    }
}
