/*
 * Carries forwarding type, status and ForwardDN as unchecked strings on top of ResponseBase.
 */
namespace RCCEntity
{
    public class GetForwardingResponse: ResponseBase
    {
        string _forwardType;

        /// <summary>
        /// Exposed as ForwardingType though its field is _forwardType, so property-name lookups
        /// must use ForwardingType.
        /// </summary>
        public string ForwardingType
        {
            get { return _forwardType; }
            set { _forwardType = value; }
        }

        string _forwardStatus;

        public string ForwardStatus
        {
            get { return _forwardStatus; }
            set { _forwardStatus = value; }
        }

        string _forwardDN;

        public string ForwardDN
        {
            get { return _forwardDN; }
            set { _forwardDN = value; }
        }

    }
}
