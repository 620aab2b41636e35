/*
 * Carries a fault as three strings, a code, a description and detail text, on top of ResponseBase.
 */
namespace RCCEntity
{
    public class FaultResponse : ResponseBase
    {
        /// <summary>
        /// 错误码
        /// </summary>
        string faultCode;
        /// <summary>
        /// Stored as text, not a number, so no parsing or range check happens here.
        /// </summary>
        public string FaultCode
        {
            get { return faultCode; }
            set { faultCode = value; }
        }

        /// <summary>
        /// 错误描述
        /// </summary>
        string faultString;
        public string FaultString
        {
            get { return faultString; }
            set { faultString = value; }
        }

        /// <summary>
        /// 具体错误信息
        /// </summary>
        string detail;
        public string Detail
        {
            get { return detail; }
            set { detail = value; }
        }
    }
}
