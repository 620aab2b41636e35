// Stand-in for the PBX's "extra socket", a device this machine lacks: it listens on the address and
// port it is given (PBXIP and PBXPort of the gateway's App.config), reads one request a receive in the
// gateway's encoding (CryptoManager's AES hex) and answers it the same way. It keeps each device's
// forwarding (on or off, with its destination) and do-not-disturb state. It stands in for a licence
// server too, so it refuses every licence request: nothing makes it accept one. Each request and
// answer is written to standard output.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TAPIManager;

namespace PBXStandIn
{
    static class Program
    {
        private static readonly Dictionary<string, string> Forwarding = new Dictionary<string, string>();
        private static readonly Dictionary<string, bool> DoNotDisturb = new Dictionary<string, bool>();

        // PBXStandIn.exe <address> <port>
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("PBX stand-in listening on {0}:{1}", args[0], args[1]);
            while (true)
            {
                Socket gateway = listener.AcceptSocket();
                Console.WriteLine("Gateway connected from {0}", gateway.RemoteEndPoint);
                new Thread(() => Serve(gateway)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(Socket gateway)
        {
            byte[] buffer = new byte[1024];
            try
            {
                int length;
                while ((length = gateway.Receive(buffer)) > 0)
                {
                    string request = CryptoManager.Decrypt(Encoding.ASCII.GetString(buffer, 0, length));
                    string answer = Answer(request);
                    Console.WriteLine("{0} -> {1}", request, answer ?? "(no answer)");
                    if (answer != null)
                    {
                        gateway.Send(Encoding.ASCII.GetBytes(CryptoManager.Encrypt(answer)));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Gateway connection failed: {0}", ex.Message);
            }
            gateway.Close();
            Console.WriteLine("Gateway disconnected");
        }

        // <dev>:FWD_SET(1):<number>, <dev>:FWD_SET(0):..., <dev>:FWD_INFO, <dev>:DND_SET(1|0),
        // <dev>:DND_INFO, and the licence request <dev>:<version>:<key>.
        private static string Answer(string request)
        {
            string[] parts = request.Split(':');
            if (parts.Length < 2)
            {
                return null;
            }
            string device = parts[0];
            lock (Forwarding)
            {
                if (parts[1].StartsWith("FWD_"))
                {
                    // The destination is kept while forwarding is off, and the answer carries it.
                    if (parts[1].StartsWith("FWD_SET"))
                    {
                        Forwarding[device] = parts.Length == 3 ? parts[1] + ":" + parts[2] : parts[1];
                    }
                    string state;
                    return device + ":" + (Forwarding.TryGetValue(device, out state) ? state : "FWD_SET(0)");
                }
                if (parts[1].StartsWith("DND_"))
                {
                    if (parts[1].StartsWith("DND_SET"))
                    {
                        DoNotDisturb[device] = parts[1] == "DND_SET(1)";
                    }
                    bool on;
                    return device + (DoNotDisturb.TryGetValue(device, out on) && on ? ":DND_SET(1)" : ":DND_SET(0)");
                }
            }
            if (parts.Length == 3)
            {
                // A licence server's stand-in: every licence is refused.
                return request + ":NAK";
            }
            return null;
        }
    }
}
