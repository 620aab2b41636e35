/*
 * Base for PBX managers. Subclasses supply the user count and the start and stop logic, and use
 * the protected helpers to read app settings and pass log entries to an optional callback. Every
 * log entry is a state, a name and a content string. When LoggerMethod is null, each write is
 * dropped.
 */
using System;
using System.Configuration;
using System.Xml.Linq;

namespace TAPIManager
{
    public abstract class PBXManager
    {
        #region Initialize PBX

        private Action<string, string, string> _loggerMethod;
        private byte[] receiveHeaderByte = new byte[4];

        public Action<string, string, string> LoggerMethod
        {
            get { return _loggerMethod; }
            set { _loggerMethod = value; }
        }
        #endregion

        #region PBX function

        public abstract int GetUserCount();
        public abstract void StartManager();
        public abstract void StopManager();
        #endregion

        #region Protect Functions
        /// <summary>
        /// Returns null when the key is missing from appSettings.
        /// </summary>
        protected string GetAppSetting(string appSettingName)
        {
            string data = ConfigurationManager.AppSettings[appSettingName];
            return data;
        }

        protected void WriteLog(string state, string name, string content)
        {
            if (LoggerMethod != null)
            {
                LoggerMethod(state, name, content);
            }
        }

        protected void WriteLog(LogType state, string name, string content)
        {
            if (LoggerMethod != null)
            {
                // The callback receives the enum member's name as the state.
                LoggerMethod(state.ToString(), name, content);
            }
        }

        protected void WriteError(string name, string content)
        {
            if (LoggerMethod != null)
            {
                LoggerMethod("Error", name, content);
            }
        }

        /// <summary>
        /// The element's local name, without namespace, becomes the log name, and the return value
        /// becomes the content.
        /// </summary>
        protected void WriteCompleteLog(LogType state, string returnValue, XElement element)
        {
            WriteLog(state.ToString(), element.Name.LocalName, returnValue);
        }
        #endregion
    }
}
