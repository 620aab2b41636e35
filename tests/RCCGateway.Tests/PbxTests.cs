/*
 * Tests of how the gateway handles device registration, call forwarding, do-not-disturb and a PBX
 * restart, seen from one client connection. Each test opens a Client, sends a device id with a
 * payload, and then waits for the matching event or reply. All tests share one GatewayFixture. Its
 * static helpers read the line state and count log lines, and its instance restarts the PBX.
 * Device ids differ between tests, with 104 shared by the last two, so most tests do not see each
 * other's state.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RCCGateway.Tests
{
    /// <summary>
    /// Putting the class in the "Gateway" xUnit collection gives it the same fixture instance as
    /// the other classes in that collection and keeps their tests from running in parallel.
    /// </summary>
    [Collection("Gateway")]
    public class PbxTests
    {
        private readonly GatewayFixture _gateway;

        public PbxTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public void RegistrationOfAKnownDevice_GetsTheLicenceRefused()
        {
            using (Client client = new Client())
            {
                // Device 102 is known but gets an invalid licence, so its line must stay closed.
                client.Send("102", "DEVICEID:102,LYNCVER:Lync2013");
                JObject licence = client.WaitForEvent("LicenseCheckEvent", "DeviceID", "102");
                Assert.False((bool)licence["IsValid"]);
                Assert.False(GatewayFixture.Line("102").IsOpen);
            }
        }

        [Fact]
        public void RegistrationOfAnUnknownDevice_OrWithoutIdOrVersion_IsTurnedAway()
        {
            using (Client client = new Client())
            {
                client.Send("999", "DEVICEID:999,LYNCVER:Lync2013");
                client.WaitFor((name, data) => name == "999" && data == "No DeviceRegister", "No DeviceRegister");
                // An empty DEVICEID or LYNCVER makes Send throw an AggregateException whose inner
                // message names the missing field.
                Assert.Contains("DeviceId", Assert.Throws<AggregateException>(() => client.Send("103", "DEVICEID:,LYNCVER:Lync2013")).InnerException.Message);
                Assert.Contains("LyncVersion", Assert.Throws<AggregateException>(() => client.Send("103", "DEVICEID:103,LYNCVER:")).InnerException.Message);
            }
        }

        [Fact]
        public void SetAndGetForwarding_ComeBackAsForwardingEvents()
        {
            using (Client client = new Client())
            {
                client.Send("103", CallTests.Json("SetForwarding", "Device", "103", "ActivateForward", "true", "ForwardDN", "200"));
                client.WaitForEvent("ForwardingEvent", "DeviceID", "103", "ForwardStatus", "true", "ForwardTo", "200");
                client.Send("103", CallTests.Json("GetForwarding", "Device", "103"));
                // Two matches are expected because the ForwardingEvent from the SetForwarding
                // above already holds this text, and the GetForwarding reply adds the second.
                GatewayFixture.WaitUntil(() => client.Count((id, data) => data.Contains("\"ForwardStatus\":\"true\",\"ForwardTo\":\"200\"")) == 2, "GetForwarding answered");
                client.Send("103", CallTests.Json("SetForwarding", "Device", "103", "ActivateForward", "false", "ForwardDN", "200"));
                // Turning forwarding off reports an empty ForwardTo even though ForwardDN 200 was
                // sent.
                client.WaitForEvent("ForwardingEvent", "DeviceID", "103", "ForwardStatus", "false", "ForwardTo", "");
            }
        }

        [Fact]
        public void SetAndGetDoNotDisturb_ComeBackAsDoNotDisturbEvents()
        {
            using (Client client = new Client())
            {
                client.Send("104", CallTests.Json("SetDoNotDisturb", "DeviceID", "104", "DoNotDisturbOn", "true"));
                client.WaitForEvent("DoNotDisturbEvent", "DeviceID", "104", "DoNotDisturbOn", "true");
                client.Send("104", CallTests.Json("GetDoNotDisturb", "Device", "104"));
                // As with forwarding, the earlier DoNotDisturbEvent counts as one match and the
                // GetDoNotDisturb reply as the second.
                GatewayFixture.WaitUntil(() => client.Count((id, data) => data.Contains("\"DoNotDisturbOn\":\"true\"")) == 2, "GetDoNotDisturb answered");
                client.Send("104", CallTests.Json("SetDoNotDisturb", "DeviceID", "104", "DoNotDisturbOn", "false"));
                client.WaitForEvent("DoNotDisturbEvent", "DeviceID", "104", "DoNotDisturbOn", "false");
            }
        }

        [Fact]
        public void PbxClosingTheExtraSocket_IsReconnected_AndACommandRightAfterItsReturnGoesThrough()
        {
            using (Client client = new Client())
            {
                client.Send("104", "Client_REG");
                // The count is taken before the restart so that the wait below detects a new
                // connection, not the one made at startup.
                int connected = GatewayFixture.Logged("|Extra socket connected.|");
                _gateway.StopPbx();
                _gateway.StartPbx();
                GatewayFixture.WaitUntil(() => GatewayFixture.Logged("|Extra socket connected.|") > connected, "the extra socket is connected again");
                client.Send("104", CallTests.Json("SetDoNotDisturb", "DeviceID", "104", "DoNotDisturbOn", "true"));
                client.WaitForEvent("DoNotDisturbEvent", "DeviceID", "104", "DoNotDisturbOn", "true");

                // The second half sends a command right after the PBX returns, before any
                // reconnect has been confirmed in the log.
                _gateway.StopPbx();
                // The wait ensures at least one reconnect attempt failed while the PBX was down,
                // so the later command depends on a reconnect after it came back.
                int tries = GatewayFixture.Logged("|Extra socket try to reconnect.|");
                GatewayFixture.WaitUntil(() => GatewayFixture.Logged("|Extra socket try to reconnect.|") > tries, "a reconnect fails");
                _gateway.StartPbx();
                client.Send("104", CallTests.Json("SetForwarding", "Device", "104", "ActivateForward", "true", "ForwardDN", "300"));
                client.WaitForEvent("ForwardingEvent", "DeviceID", "104", "ForwardStatus", "true", "ForwardTo", "300");
            }
        }
    }
}
