/*
 * Carries a device and two call IDs as plain strings on top of ResponseBase.
 */
namespace RCCEntity
{
    public class ConferencedEventResponse : ResponseBase
    {
        string _device;

        public string Device
        {
            get { return _device; }
            set { _device = value; }
        }

        string _orgCall_ID;

        public string OrgCall_ID
        {
            get { return _orgCall_ID; }
            set { _orgCall_ID = value; }
        }

        /// <summary>
        /// Stored independently of the original ID; setters accept null or empty without checks.
        /// </summary>
        string _newCall_ID;

        public string NewCall_ID
        {
            get { return _newCall_ID; }
            set { _newCall_ID = value; }
        }

    }
}
