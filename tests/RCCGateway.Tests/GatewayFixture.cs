/*
 * Starts one gateway for the whole run and holds the helpers the tests share. The fixture clears
 * the log folder and starts the PBX process. It then builds the service, connects a TCP monitor to
 * its monitoring port, starts the service and waits until the monitor has read its startup lines.
 * Tests then act on the TAPIManager singleton directly or through hub Clients, and poll with
 * WaitUntil. Parallel runs are off for the assembly, since all tests share that one service, its
 * lines and the singleton.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using JulMar.Atapi;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using TAPIManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RCCGateway.Tests
{
    /// <summary>
    /// xUnit creates one GatewayFixture for every class marked [Collection("Gateway")] and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }

    // The service as mono-service runs it: constructed, then started.
    public class TestService : RCCGatewayService.MainService
    {
        public void Start()
        {
            OnStart(new string[0]);
        }

        public void StopService()
        {
            OnStop();
        }
    }

    // One gateway for the whole run, with the PBX stand-in and a monitoring client, as the README starts them.
    public class GatewayFixture : IDisposable
    {
        public const string LogFolder = @"C:\temp\RCCGetewayLog";
        /// <summary>
        /// Holds the text read from Monitor by a background thread; Read and Text both lock the
        /// builder itself.
        /// </summary>
        public readonly StringBuilder Monitored = new StringBuilder();
        public readonly TcpClient Monitor;
        public readonly TestService Service;
        private Process _pbx;

        public GatewayFixture()
        {
            // The log folder is relative: it goes beside the test assembly, out of the project's sources.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists(LogFolder))
            {
                Directory.Delete(LogFolder, true);
            }
            Directory.CreateDirectory(LogFolder);
            // Two old files on either side of a three-day age: one three days and a minute old,
            // the other two days old.
            Touch("expired.txt", DateTime.Now.AddDays(-3).AddMinutes(-1));
            Touch("recent.txt", DateTime.Now.AddDays(-2));
            StartPbx();
            Service = new TestService();
            // TcpClient connects in its constructor, so the monitoring port must already be
            // listening once the service is built. Connecting before Start lets the reader catch
            // the startup lines waited for below. A missing MonitoringPort setting makes int.Parse
            // throw on null.
            Monitor = new TcpClient("127.0.0.1", int.Parse(Setting("MonitoringPort")));
            new Thread(() => Read(Monitor, Monitored)) { IsBackground = true }.Start();
            Service.Start();
            WaitUntil(() => Text(Monitored).Contains("Server started at") && Text(Monitored).Contains("Extra socket connected."), "the gateway started");
        }

        // The PBX stand-in, started once it listens.
        public void StartPbx()
        {
            Process pbx = Process.Start(new ProcessStartInfo("mono", "PBXStandIn.exe 127.0.0.1 " + Setting("PBXPort")) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the first output line, then drains the rest on a background thread so
            // that a full redirected output pipe cannot stall the process.
            pbx.StandardOutput.ReadLine();
            new Thread(() => pbx.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            _pbx = pbx;
        }

        // The PBX goes away and closes the gateway's extra socket.
        public void StopPbx()
        {
            _pbx.Kill();
            _pbx.WaitForExit();
        }

        // How often the log files hold that text.
        public static int Logged(string text)
        {
            // Counts by splitting each file on the text: "ab|x|ab" split on "ab" gives three
            // pieces, so two. Matches cannot overlap, so "aaa" holds "aa" once.
            return Directory.GetFiles(LogFolder, "log.*.txt").Sum(f => ReadShared(f).Split(new[] { text }, StringSplitOptions.None).Length - 1);
        }

        public static TAPIManager.TAPIManager Manager
        {
            get { return TAPIManager.TAPIManager.Instance; }
        }

        public static string Url
        {
            get { return "http://127.0.0.1:" + Setting("GatewayPort"); }
        }

        public static string Setting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        public static string Text(StringBuilder text)
        {
            lock (text)
            {
                return text.ToString();
            }
        }

        /// <summary>
        /// Appends until the peer closes the socket (Read gives 0) or a read fails, which just ends
        /// the loop. ASCII takes one byte per character, so a chunk boundary never splits one;
        /// bytes above 127 become '?'.
        /// </summary>
        public static void Read(TcpClient client, StringBuilder text)
        {
            byte[] buffer = new byte[4096];
            int length;
            try
            {
                while ((length = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (text)
                    {
                        text.Append(Encoding.ASCII.GetString(buffer, 0, length));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 50 ms for up to 15 s, then checks once more inside the assertion, so a
            // condition met at the last moment still passes and every condition may run many
            // times.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "Timed out waiting until " + what);
        }

        public static void Touch(string name, DateTime lastWrite)
        {
            string path = Path.Combine(LogFolder, name);
            File.WriteAllText(path, "old");
            File.SetLastWriteTime(path, lastWrite);
        }

        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets this open a log the gateway still holds open for writing,
            // which a read sharing only reading would refuse.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static TapiLine Line(string device)
        {
            return Manager.Devices.Items[device].Line;
        }

        // What Get_ClientMessage does once CheckValidLicense has passed: the line's events go to the
        // gateway's own handlers. The PBX stand-in refuses every licence, so tests begin behind it.
        public static void BehindLicence(params string[] devices)
        {
            foreach (string device in devices)
            {
                DeviceInfo info = Manager.Devices.Items[device];
                info.TAPIIdentifier = 100;
                // Removing before adding keeps one subscription per handler when a device is put
                // behind the licence twice: delegates for the same target and method are equal, so
                // -= takes away the earlier one.
                info.Line.NewCall -= Handler<NewCallEventArgs>("tapi_NewCall");
                info.Line.CallInfoChanged -= Handler<CallInfoChangeEventArgs>("tapi_CallInfoChanged");
                info.Line.CallStateChanged -= Handler<CallStateEventArgs>("tapi_CallStateChanged");
                info.Line.NewCall += Handler<NewCallEventArgs>("tapi_NewCall");
                info.Line.CallInfoChanged += Handler<CallInfoChangeEventArgs>("tapi_CallInfoChanged");
                info.Line.CallStateChanged += Handler<CallStateEventArgs>("tapi_CallStateChanged");
                info.Line.Monitor();
            }
        }

        private static EventHandler<T> Handler<T>(string name) where T : EventArgs
        {
            // Binds the private handler of that name to the singleton; a name that is not found
            // gives null, and CreateDelegate then throws.
            MethodInfo method = typeof(TAPIManager.TAPIManager).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return (EventHandler<T>)Delegate.CreateDelegate(typeof(EventHandler<T>), Manager, method);
        }

        // Hangs up every call of the stand-in's lines, so each test starts with idle phones.
        public static void HangUpAll()
        {
            foreach (DeviceInfo info in Manager.Devices.Items.Values)
            {
                // A drop that TAPI refuses raises TapiException, which is ignored so the remaining
                // calls are still dropped; only each line's first address is cleared.
                foreach (TapiCall call in info.Line.Addresses[0].Calls)
                {
                    try
                    {
                        call.Drop();
                    }
                    catch (TapiException)
                    {
                    }
                }
            }
        }

        public static TapiCall CallAt(string device, CallState state)
        {
            return Line(device).Addresses[0].Calls.FirstOrDefault(c => c.CallState == state);
        }

        public static void Command(string device, string json)
        {
            // Calls Client_Message directly, bypassing the hub; the name has the same device,
            // U+0003, id form that Client.Send builds.
            Manager.Client_Message(device + "\u0003test", json);
        }

        // The service stops before the PBX goes, so that nothing is logged once the run has ended.
        public void Dispose()
        {
            Service.StopService();
            _pbx.Kill();
            Thread.Sleep(500);
        }
    }

    // A hub client as the gateway's clients build it, on the served SignalR client.
    public class Client : IDisposable
    {
        private readonly List<string[]> _messages = new List<string[]>();
        public readonly HubConnection Connection;
        public readonly IHubProxy Hub;

        public Client()
        {
            Connection = new HubConnection(GatewayFixture.Url);
            Hub = Connection.CreateHubProxy("MyHub");
            Hub.On<string, string>("addMessage", (id, data) =>
            {
                // Hub messages arrive on another thread, so the list is locked on every add and
                // every scan.
                lock (_messages)
                {
                    _messages.Add(new string[] { id, data });
                }
            });
            // Waits for the connection, so that ConnectionId is set before Send reads it.
            Connection.Start().Wait();
        }

        public void Send(string device, string message)
        {
            SendAs(device + "\u0003" + Connection.ConnectionId, message);
        }

        public void SendAs(string name, string message)
        {
            Hub.Invoke("Send", name, message).Wait();
        }

        public string[] WaitFor(Func<string, string, bool> match, string what)
        {
            string[] found = null;
            // Scans every message received since connecting, not just new ones; WaitUntil runs the
            // check once more at the end, so found is set whenever a match exists.
            GatewayFixture.WaitUntil(() =>
            {
                lock (_messages)
                {
                    found = _messages.FirstOrDefault(m => match(m[0], m[1]));
                }
                return found != null;
            }, what);
            return found;
        }

        // The first event of that entity whose fields hold the values given (field, value, ...).
        public JObject WaitForEvent(string name, params string[] fieldValues)
        {
            string[] found = WaitFor((id, data) =>
            {
                // Only text starting with { is parsed, and such a message that is not valid JSON
                // throws out of the wait. Fields compare as strings, and a missing field reads as
                // null and fails the match; the Name check comes last.
                JObject json = data.StartsWith("{") ? JObject.Parse(data) : null;
                for (int i = 0; json != null && i < fieldValues.Length; i += 2)
                {
                    if ((string)json[fieldValues[i]] != fieldValues[i + 1])
                    {
                        return false;
                    }
                }
                return json != null && (string)json["Name"] == "RCCEntity." + name;
            }, name + " " + string.Join(",", fieldValues));
            return JObject.Parse(found[1]);
        }

        public int Count(Func<string, string, bool> match)
        {
            lock (_messages)
            {
                return _messages.Count(m => match(m[0], m[1]));
            }
        }

        public void Dispose()
        {
            Connection.Stop();
        }
    }
}
