/*
 * Holds a call ID and a device ID as unchecked strings on top of ResponseBase.
 */
namespace RCCEntity
{
    public class ConsultationCallResponse: ResponseBase
    {
        /// <summary>
        /// 产生呼叫的ID,ConsultationCall成功时，会返回该信息
        /// </summary>
        string callid;
        /// <summary>
        /// Returns null until a value is assigned.
        /// </summary>
        public string CallID
        {
            get { return callid; }
            set { callid = value; }
        }

        /// <summary>
        /// 呼叫设备信息 ConsultationCall成功时，会返回该信息
        /// </summary>
        string deviceID;
        /// <summary>
        /// Same unset-null rule as CallID.
        /// </summary>
        public string DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

    }
}
