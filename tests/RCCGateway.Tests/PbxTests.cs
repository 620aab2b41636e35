using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RCCGateway.Tests
{
    [Collection("Gateway")]
    public class PbxTests
    {
        public PbxTests(GatewayFixture gateway)
        {
        }

        [Fact]
        public void RegistrationOfAKnownDevice_GetsTheLicenceRefused()
        {
            using (Client client = new Client())
            {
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
                GatewayFixture.WaitUntil(() => client.Count((id, data) => data.Contains("\"ForwardStatus\":\"true\",\"ForwardTo\":\"200\"")) == 2, "GetForwarding answered");
                client.Send("103", CallTests.Json("SetForwarding", "Device", "103", "ActivateForward", "false", "ForwardDN", "200"));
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
                GatewayFixture.WaitUntil(() => client.Count((id, data) => data.Contains("\"DoNotDisturbOn\":\"true\"")) == 2, "GetDoNotDisturb answered");
                client.Send("104", CallTests.Json("SetDoNotDisturb", "DeviceID", "104", "DoNotDisturbOn", "false"));
                client.WaitForEvent("DoNotDisturbEvent", "DeviceID", "104", "DoNotDisturbOn", "false");
            }
        }
    }
}
