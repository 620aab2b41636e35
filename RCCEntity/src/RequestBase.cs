/*
 * Base for the request classes, adding the session and invoke identifiers each request carries;
 * Name from EntityBase reports the concrete request type.
 */
namespace RCCEntity
{
    /// <summary>
    /// Generale Request Entity
    /// </summary>
    public class RequestBase : EntityBase
    {
        #region Private Fields
        private string _sessionID;
        private string _invokeID;
        #endregion
        #region Public Properties
        public string SessionID { get { return _sessionID; } set { _sessionID = value; } }
        public string InvokeID { get { return _invokeID; } set { _invokeID = value; } }

        #endregion
    }
}
