/*
 * Runs a Windows service that starts the telephony manager, writes each event it reports to a
 * per-minute text file and, when a monitoring client is connected over TCP, sends it there too.
 * The constructor reads the listen address from app settings, binds a listener, and starts
 * background tasks that accept a client and purge old log files. WriteLog is the sink for manager
 * events, and a failed send replaces the client with the next one accepted. OnStart and OnStop
 * start and stop the manager, and OnStop also closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using TAPIManager;

namespace RCCGatewayService
{
    public partial class MainService : ServiceBase
    {
        private TAPIManager.PBXManager pbx;

        /// <summary>
        /// The one monitoring client. It stays null until the first Accept returns, is set by
        /// background tasks and is read by WriteLog.
        /// </summary>
        private Socket _client;
        private Socket _monitoringServer;

        private String serviceIP = "127.0.0.1";

        /// <summary>
        /// Used only when the MonitoringPort setting is missing or is not an integer.
        /// </summary>
        private int servicePort = 909;


        public MainService()
        {
            pbx = new TAPIManager.TAPIManager();
            pbx.LoggerMethod = new Action<string, string, string>(WriteLog);
            InitServerSocketAndListenClient();
        }


        protected String GetAppSetting(String appSettingName)
        {
            // Null when the key is absent from the config file.
            var s = System.Configuration.ConfigurationManager.AppSettings[appSettingName];
            return s;
        }
        
        private void InitServerSocketAndListenClient()
        {
            // Always overwrites the default, so a missing GatewayIP leaves null, and
            // IPAddress.Parse then throws inside the constructor.
            serviceIP = GetAppSetting("GatewayIP");
            int monit;
            if (int.TryParse(GetAppSetting("MonitoringPort"), out monit))
            {
                servicePort = monit;
            }

            IPAddress ipAddress = IPAddress.Parse(serviceIP);
            IPEndPoint localEP = new IPEndPoint(ipAddress, servicePort);

            _monitoringServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            _monitoringServer.Bind(localEP);
            // Up to 50 pending connections can queue, but only one is accepted at a time.
            _monitoringServer.Listen(50);

            Task.Run(() => {
                try
                {
                    // Blocks until a client connects. An error, such as the listener being closed,
                    // is ignored and the field keeps its value.
                    this._client = _monitoringServer.Accept();
                }
                catch(Exception)
                {
                  
                }
            });


            Task.Run(() =>
            {
                this.ManageLogFiles();
            });
        }

        protected override void OnStart(string[] args)
        {
            pbx.StartManager();
        }

        protected override void OnStop()
        {
            pbx.StopManager();
            try
            {
                this._monitoringServer.Close();
            }
            catch (Exception)
            {
                // If the listener cannot be closed, the process is ended outright.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        private void WriteLog(string state, string name, string content)
        {
            MainService.WriteFile(state, name, content);
            try
            {
                WriteSocket(_client, state, name, content);
            }
            catch(Exception ex)
            {
                // Written only to file, not the socket, so this failure cannot come back through
                // the send path.
                MainService.WriteFile("MonitorSocketException", "MonitorSocketException", ex.Message);
                // After a failed send, the old client is closed and a fresh Accept waits for a new
                // monitoring client, which replaces it.
                this._client.Close();
                Task.Run(() => {
                    this._client = _monitoringServer.Accept();
                });
            }
        }

        private void WriteSocket(Socket client, string state, string name, string content)
        {
            if(client != null && client.Connected)
            {
                // Fields are local time, state, name, content, then the manager's current user
                // count.
                SendMessage(client, string.Format("{0}|{1}|{2}|{3}|{4}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), state, name, content, pbx.GetUserCount()));
            }
        }

        private void SendMessage(Socket client, string message)
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] writeBuffer = Encoding.ASCII.GetBytes(message);
            client.Send(writeBuffer, 0, writeBuffer.Length, SocketFlags.None);
        }
        // One event at a time: appends from two threads at once would write over each other's line.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void WriteFile(string state, string name, string content)
        {

            string dir = @"C:\temp\RCCGetewayLog";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A new file starts each minute, and its name holds year, month, day, hour and the
            // unpadded minute.
            String path = System.IO.Path.Combine(dir, String.Format("log.{0}.txt",DateTime.Now.ToString("yyyyMMddHHm")));

            FileStream fileStream = null;
            StreamWriter streamWriter = null;

            string messageFormat = "{0}|{1}|{2}|{3}";
            try
            {
                // Line breaks are removed so each event takes one line of the file.
                content = content.Replace("\r\n", String.Empty);
                content = content.Replace("\n", String.Empty);

                // FileShare.ReadWrite lets other readers open the file while it is being appended
                // to.
                fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                streamWriter = new StreamWriter(fileStream, Encoding.Default);
               
                streamWriter.WriteLine(String.Format(messageFormat, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), state, name, content));
            }
            finally
            {
                if (streamWriter != null)
                    streamWriter.Close();

                if (fileStream != null)
                    fileStream.Close();
            }
        }

        private void ManageLogFiles()
        {
            string dir = @"C:\temp\RCCGetewayLog";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var root = new DirectoryInfo(dir);

            if (!root.Exists)
                return;

            while (true)
            {
               var files = root.GetFiles("*.txt");
                if (files.Length > 0)
                {
                    // Files last written three days ago or earlier are deleted.
                    IEnumerable<FileInfo> files2Delete = files.Where(f => f.LastWriteTime <= DateTime.Now.AddDays(-3));
                    foreach (var file in files2Delete)
                    {
                        file.Delete();
                    }
                }
                // Checks again once a minute for the life of the process.
                System.Threading.Thread.Sleep(60000);
            }
        }
    }
}
