/*
 * Request data for placing a call from a calling device to a called directory number. Neither
 * value is checked here, so empty or null strings pass through unchanged.
 */
namespace RCCEntity
{
    /// <summary>
    /// Description of MakeCall.
    /// </summary>
    public class MakeCall : RequestBase
    {
        #region Private Fields
        private string _callingDevice;
        private string _calledDirectoryNumber;
        #endregion
        #region Public Properties
        public string CallingDevice { get { return _callingDevice; } set { _callingDevice = value; } }
        public string CalledDirectoryNumber { get { return _calledDirectoryNumber; } set { _calledDirectoryNumber = value; } }

        #endregion
    }
}
