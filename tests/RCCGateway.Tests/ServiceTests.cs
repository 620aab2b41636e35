/*
 * Tests of the gateway service as a whole: its startup log, the monitoring TCP port, the log files
 * and the settings it requires. The first three tests read what the shared GatewayFixture recorded
 * from the service it started. They also drive that service through the fixture's static Manager,
 * Command and Logged helpers. The last test builds the service in a separate AppDomain with its
 * own configuration file to check which missing settings stop it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RCCGateway.Tests
{
    [Collection("Gateway")]
    public class ServiceTests
    {
        private readonly GatewayFixture _gateway;

        public ServiceTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public void Start_RegistersOnlyStationLines_ConnectsExtraSocket_StartsHub()
        {
            string monitored = GatewayFixture.Text(_gateway.Monitored);
            Assert.Contains("|Information|PBX  Initialize End|Reg Count = 5|", monitored);
            Assert.Contains("|Information|Extra socket connected.|", monitored);
            Assert.Contains("|Information|Server started at " + GatewayFixture.Url + "|", monitored);
            // Exactly five device ids are registered, which matches "Reg Count = 5" in the log.
            Assert.Equal(new[] { "100", "101", "102", "103", "104" }, GatewayFixture.Manager.Devices.Items.Keys.OrderBy(k => k));
        }

        [Fact]
        public void MonitoringClient_GetsEveryEvent_AndANewClientReplacesAFailedOne()
        {
            // Monitored lines start with a "yyyy-MM-dd HH:mm:ss" timestamp, followed by
            // pipe-separated level, message and detail fields.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\|Information\|PBX  Initialize Start\|Wait a minete please \*\*\* all job Stop\|0",
                GatewayFixture.Text(_gateway.Monitored));

            // Closing the fixture's monitor first forces the service to serve the new TcpClient in
            // its place.
            _gateway.Monitor.Close();
            StringBuilder replacement = new StringBuilder();
            using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(GatewayFixture.Setting("MonitoringPort"))))
            {
                // Reading happens on a background thread so the test can keep sending commands,
                // and the thread will not keep the process alive.
                new System.Threading.Thread(() => GatewayFixture.Read(client, replacement)) { IsBackground = true }.Start();
                // The command is sent again on every poll because the replacement client may not
                // be accepted yet when the first one goes out.
                GatewayFixture.WaitUntil(() =>
                {
                    GatewayFixture.Command("100", "{\"Name\":\"RCCEntity.MonitorStop\"}");
                    return GatewayFixture.Text(replacement).Contains("|Request|MonitorStop|");
                }, "the new monitoring client gets events");
            }
        }

        [Fact]
        public void LogEvent_IsAppendedToTheMinutesLogFile_AndExpiredFilesAreDeleted()
        {
            string[] logs = Directory.GetFiles(GatewayFixture.LogFolder, "log.*.txt");
            // Exactly one log file must hold the startup line, and its name must carry 11 or 12
            // digits.
            string startLog = logs.Single(f => File.ReadAllText(f).Contains("|Information|PBX  Initialize End|Reg Count = 5" + Environment.NewLine));
            Assert.Matches(@"log\.\d{11,12}\.txt$", startLog);
            // After startup, expired.txt must be gone from the log folder and recent.txt kept.
            Assert.False(File.Exists(Path.Combine(GatewayFixture.LogFolder, "expired.txt")));
            Assert.True(File.Exists(Path.Combine(GatewayFixture.LogFolder, "recent.txt")));

            // Four threads each write 50 lines, so 200 "AtOnce" lines must be counted afterwards;
            // fewer would mean writes were lost or merged under concurrency.
            System.Threading.Thread[] writers = Enumerable.Range(0, 4).Select(t => new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 50; i++)
                {
                    GatewayFixture.Manager.LoggerMethod("Information", "AtOnce", t + "-" + i);
                }
            })).ToArray();
            Array.ForEach(writers, w => w.Start());
            Array.ForEach(writers, w => w.Join());
            Assert.Equal(200, GatewayFixture.Logged("|Information|AtOnce|"));
        }

        [Fact]
        public void MissingGatewayOrPbxAddress_StopsTheService()
        {
            // Each configuration leaves out one of the two addresses, and the message must name
            // the one missing.
            Assert.Equal("Not Set GatewayIP Address.", ConstructWith("<add key=\"PBXIP\" value=\"127.0.0.1\" />"));
            Assert.Equal("Not Set PBXIP Address.", ConstructWith("<add key=\"GatewayIP\" value=\"127.0.0.1\" />"));
        }

        // Builds the service in a domain of its own, under a configuration holding only these settings.
        private static string ConstructWith(string settings)
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings>" + settings + "</appSettings></configuration>");
            // The base directory lets the new domain load the service assembly, and
            // ConfigurationFile makes it read only the temporary settings.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("settings", null, setup);
            try
            {
                // Success returns null, while an exception from the constructor arrives wrapped in
                // a TargetInvocationException, whose inner message is returned.
                domain.CreateInstanceAndUnwrap("RCCGatewayService", "RCCGatewayService.MainService");
                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException.Message;
            }
            finally
            {
                // Unloading the domain and deleting the temporary file happen on both the success
                // and the exception path.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
