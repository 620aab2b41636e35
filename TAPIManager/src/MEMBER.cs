/*
 * Declares a user connection record with its last connect time, and the categories that tag log
 * entries.
 */
using System;

namespace TAPIManager
{
    public struct Connect_User_State
    {
         public string UserID;
         public string ConnectKey;
         public DateTime LastConnectTime;
    }
    public enum LogType
    {
        Request,
        Response,
        Event,
        Fault,
        NotImplemented,
        Information,
        Error

    }
}
