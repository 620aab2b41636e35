/*
 * Checks the gateway hub's replies to connection and registration messages, using hub Clients on
 * the shared gateway. It covers the OnConnected greeting and its repeat after Re_start, and the No
 * DeviceRegister notice to a device's earlier registrant. It also covers ALL_CLIENT_REG reaching
 * every client and a name without a separator being ignored.
 */
using System;
using Xunit;

namespace RCCGateway.Tests
{
    [Collection("Gateway")]
    public class HubTests
    {
        public HubTests(GatewayFixture gateway)
        {
        }

        [Fact]
        public void Connect_And_Restart_AnswerOnConnected()
        {
            using (Client client = new Client())
            {
                string id = client.Connection.ConnectionId;
                // The greeting has OnConnected as its name and the client's own connection id as
                // its data.
                client.WaitFor((name, data) => name == "OnConnected" && data == id, "OnConnected");
                client.Send("100", "Re_start");
                // Re_start must bring exactly one more greeting, two in all.
                GatewayFixture.WaitUntil(() => client.Count((name, data) => name == "OnConnected" && data == id) == 2, "OnConnected again after Re_start");
            }
        }

        [Fact]
        public void SecondConnectionRegisteringADevice_TellsTheFirstNoDeviceRegister()
        {
            using (Client first = new Client())
            using (Client second = new Client())
            {
                first.Send("101", "Client_REG");
                second.Send("101", "Client_REG_Time");
                first.WaitFor((name, data) => name == "No DeviceRegister" && data == first.Connection.ConnectionId, "No DeviceRegister");
                Assert.Equal(0, second.Count((name, data) => name == "No DeviceRegister"));
                // The device's ConnectList entry must end up holding the second connection's id.
                Assert.Equal(second.Connection.ConnectionId, ((TAPIManager.Connect_User_State)TAPIManager.TAPIManager.ConnectList["101"]).ConnectKey);
            }
        }

        [Fact]
        public void AllClientReReg_ReachesEveryClient()
        {
            using (Client first = new Client())
            using (Client second = new Client())
            {
                TAPIManager.TAPIManager.All_Client_Re_reg();
                first.WaitFor((name, data) => name == "ALL_CLIENT_REG", "ALL_CLIENT_REG at the first client");
                second.WaitFor((name, data) => name == "ALL_CLIENT_REG", "ALL_CLIENT_REG at the second client");
            }
        }

        [Fact]
        public void NameWithoutSeparator_IsIgnored()
        {
            using (Client client = new Client())
            {
                client.SendAs("4711", "Client_REG");
                // Checked as soon as the Send invocation has returned, with no wait.
                Assert.False(TAPIManager.TAPIManager.ConnectList.ContainsKey("4711"));
            }
        }
    }
}
