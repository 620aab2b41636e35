namespace RCCEntity
{
    /// <summary>
    /// Description of ResponseBase.
    /// </summary>
    public class ResponseBase : EntityBase
    {
    }
}
