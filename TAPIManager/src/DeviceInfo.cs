/*
 * Holds the state of one TAPI device: its line, the client socket, the active, consultation and
 * held calls, the caller and called numbers, and the hold and transfer flags. Call-handling code
 * reads and updates it.
 */
using System.Net.Sockets;

using JulMar.Atapi;

namespace TAPIManager
{
    public class DeviceInfo
    {
        public bool IsVaild = false;
        public string DeviceID { get; set; }
        public string LyncVersion = string.Empty;
        public TapiLine Line { get; set; }
        public Socket ClientSocket { get; set; }
        public int TAPIIdentifier { get; set; }
        public TapiCall CallInfo { get; set; }
        public TapiCall ConsultationCall { get; set; }
        public string ConsultationNumber { get; set; }
        public TapiCall HoldCall { get; set; }
        public string CallerNum { get; set; }
        public string CalledNum { get; set; }
        public bool IsHold { get; set; }
        public bool IsTransferd { get; set; }
        public int RKey { get; set; }
    }
}
