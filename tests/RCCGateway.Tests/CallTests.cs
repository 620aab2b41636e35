/*
 * Drives the gateway's call commands end to end against the PBX process: each test builds a JSON
 * command and passes it to TAPIManager, through the fixture's Command or a hub Client. It then
 * checks the TAPI calls left on the lines, or the CallStateEvent messages the clients receive. All
 * tests share the collection's one gateway, so every test starts by hanging up all calls, and most
 * put their lines behind the licence first. Steps that may finish after the command returns are
 * polled with WaitUntil; the rest are asserted at once.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JulMar.Atapi;
using Newtonsoft.Json.Linq;
using Xunit;
using static RCCGateway.Tests.GatewayFixture;

namespace RCCGateway.Tests
{
    [Collection("Gateway")]
    public class CallTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this hang-up runs before every test and no
        /// call from an earlier one is left on a line.
        /// </summary>
        public CallTests(GatewayFixture gateway)
        {
            HangUpAll();
        }

        /// <summary>
        /// Builds a body named RCCEntity.&lt;name&gt; from field/value pairs: Json("AnswerCall",
        /// "DeviceID", "101") gives {"Name": "RCCEntity.AnswerCall", "DeviceID": "101"}, indented
        /// over several lines. An odd number of values throws on the missing last one, and a field
        /// given twice keeps its last value.
        /// </summary>
        public static string Json(string name, params string[] fieldValues)
        {
            JObject json = new JObject(new JProperty("Name", "RCCEntity." + name));
            for (int i = 0; i < fieldValues.Length; i += 2)
            {
                json[fieldValues[i]] = fieldValues[i + 1];
            }
            return json.ToString();
        }

        private static string MakeCall(string from, string to)
        {
            return Json("MakeCall", "CallingDevice", from, "CalledDirectoryNumber", to);
        }

        // The caller's and the called's lines are behind the licence; the call is answered.
        private static void Connect(string caller, string called)
        {
            BehindLicence(caller, called);
            Command(caller, MakeCall(caller, called));
            Command(called, Json("AnswerCall", "DeviceID", called));
            // Answering may finish after Command returns, so the caller's line is polled until its
            // call is Connected.
            WaitUntil(() => CallAt(caller, CallState.Connected) != null, "the call is answered");
        }

        private static void Hold(string device)
        {
            Command(device, Json("HoldCall", "DeviceID", device));
            WaitUntil(() => CallAt(device, CallState.OnHold) != null, "the call is held");
        }

        [Fact]
        public void CallEvents_ReachTheRegisteredClients()
        {
            BehindLicence("100", "101");
            using (Client caller = new Client())
            using (Client called = new Client())
            {
                caller.Send("100", "Client_REG");
                called.Send("101", "Client_REG");
                caller.Send("100", MakeCall("100", "101"));
                // WaitForEvent searches every message received since connecting, so these waits
                // pass whatever order the events arrive in.
                called.WaitForEvent("CallStateEvent", "DeviceID", "101", "State", "Offering", "CallerNumber", "100", "CalledNumber", "101");
                caller.WaitForEvent("CallStateEvent", "DeviceID", "100", "State", "Ringback", "CalledNumber", "101");
                called.Send("101", Json("AnswerCall", "DeviceID", "101"));
                called.WaitForEvent("CallStateEvent", "DeviceID", "101", "State", "Connected", "ConnectedNumber", "100");
                caller.WaitForEvent("CallStateEvent", "DeviceID", "100", "State", "Connected", "ConnectedNumber", "101");
            }
        }

        [Fact]
        public void CallToABusyLine_IsReportedAsDnd()
        {
            BehindLicence("102", "103", "104");
            using (Client client = new Client())
            {
                client.Send("102", "Client_REG");
                // 103 calls 104 first, so 104 is busy when 102 calls it.
                Command("103", MakeCall("103", "104"));
                Command("102", MakeCall("102", "104"));
                client.WaitForEvent("CallStateEvent", "DeviceID", "102", "State", "Dnd", "CalledNumber", "104");
                // Counted once the Dnd event is in, so this covers only the messages received up
                // to then.
                Assert.Equal(0, client.Count((id, data) => data.Contains("\"State\":\"Busy\"")));
            }
        }

        [Fact]
        public void ExternalCall_ShowsTheTrunkName()
        {
            BehindLicence("100");
            // Reads TAPIManager's private tapi field to reach the TapiManager beneath it, then
            // dials straight through TAPI from the line named CO 01; Single throws unless exactly
            // one line has that name.
            TapiManager tapi = (TapiManager)typeof(TAPIManager.TAPIManager).GetField("tapi", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Manager);
            using (Client client = new Client())
            {
                client.Send("100", "Client_REG");
                tapi.Lines.Single(l => l.Name == "CO 01").Addresses[0].MakeCall("100");
                client.WaitForEvent("CallStateEvent", "DeviceID", "100", "State", "Offering", "CallerNumber", "CO 01", "ConnectedNumber", "CO 01");
            }
        }

        [Fact]
        public void MakeCall_RingsTheCalledLine()
        {
            // There is no wait here: both calls must already be on the lines when Command returns,
            // else CallAt gives null and the property access fails the test.
            Command("103", MakeCall("103", "104"));
            Assert.Equal("103", CallAt("104", CallState.Offering).CallerId);
            Assert.Equal("104", CallAt("103", CallState.Ringback).CalledId);
        }

        [Fact]
        public void AnswerCall_Connects_ClearConnection_DropsTheConnectedElseTheCurrentCall()
        {
            Connect("100", "101");
            Assert.Equal("100", CallAt("101", CallState.Connected).ConnectedId);
            Command("101", Json("ClearConnection", "DeviceID", "101"));
            WaitUntil(() => Line("100").Addresses[0].Calls.Length == 0 && Line("101").Addresses[0].Calls.Length == 0, "the call is cleared");

            // This call is left unanswered, so ClearConnection at 101 drops the offered call, and
            // 100's ringback call ends with it.
            Command("100", MakeCall("100", "101"));
            Command("101", Json("ClearConnection", "DeviceID", "101"));
            WaitUntil(() => Line("100").Addresses[0].Calls.Length == 0, "the offered call is cleared");
        }

        [Fact]
        public void HoldRetrieveAndReconnect()
        {
            Connect("100", "101");
            Hold("100");
            Command("100", Json("RetrieveCall", "DeviceID", "100"));
            WaitUntil(() => CallAt("100", CallState.Connected) != null, "the call is retrieved");

            Hold("100");
            // With only a held call on the line, ReconnectCall takes it back; with only a
            // connected call, as at the second ReconnectCall, it drops that call and leaves the
            // line empty.
            Command("100", Json("ReconnectCall", "ActiveDeviceID", "100"));
            WaitUntil(() => CallAt("100", CallState.Connected) != null, "reconnect takes the held call back");
            Command("100", Json("ReconnectCall", "ActiveDeviceID", "100"));
            WaitUntil(() => Line("100").Addresses[0].Calls.Length == 0, "reconnect drops the active call");
        }

        [Fact]
        public void RetrieveCall_WithASecondCall_TakesBackTheHeldCallItNames_OrWithoutAnIdTheHeldOne()
        {
            Connect("100", "101");
            Hold("100");
            Command("100", MakeCall("100", "102"));
            // 100 now has the held call with 101 and a new call to 102; CallID names the held call
            // by its other party's number, so the connected call must then be the one with 101.
            Command("100", Json("RetrieveCall", "DeviceID", "100", "CallID", "101"));
            WaitUntil(() => CallAt("100", CallState.Connected) != null, "the held call is retrieved");
            Assert.Equal("101", CallAt("100", CallState.Connected).ConnectedId);

            Hold("100");
            Command("100", Json("RetrieveCall", "DeviceID", "100"));
            WaitUntil(() => CallAt("100", CallState.Connected) != null, "the held call is retrieved without a CallID");
        }

        [Fact]
        public void ConsultationThenTransfer_JoinsTheHeldAndTheConsultedParty()
        {
            BehindLicence("102");
            Connect("100", "101");
            Command("100", Json("ConsultationCall", "DeviceID", "100", "ConsultedDevice", "102"));
            Assert.NotNull(CallAt("100", CallState.OnHoldPendingTransfer));
            Command("102", Json("AnswerCall", "DeviceID", "102"));
            WaitUntil(() => CallAt("102", CallState.Connected) != null, "the consulted party answers");
            // Asserted right after Command: 100 has left both calls, and 101 and 102 are connected
            // to each other.
            Command("100", Json("TransferCall", "ActiveDeviceID", "100"));
            Assert.Empty(Line("100").Addresses[0].Calls);
            Assert.Equal("102", CallAt("101", CallState.Connected).ConnectedId);
            Assert.Equal("101", CallAt("102", CallState.Connected).ConnectedId);
        }

        [Fact]
        public void SingleStepTransfer_AndDeflect_SendTheCallOn()
        {
            BehindLicence("102");
            Connect("100", "101");
            // 100 hands the call to 102 and drops out; 102 rings with 101 as the caller.
            Command("100", Json("SingleStepTransferCall", "DeviceID", "100", "TransferredTo", "102"));
            WaitUntil(() => CallAt("102", CallState.Offering) != null, "the transferred call rings");
            Assert.Equal("101", CallAt("102", CallState.Offering).CallerId);
            Assert.Empty(Line("100").Addresses[0].Calls);

            Command("102", Json("DeflectCall", "DeviceID", "102", "NewDestination", "103"));
            WaitUntil(() => CallAt("103", CallState.Offering) != null, "the deflected call rings");
            Assert.Equal("101", CallAt("103", CallState.Offering).CallerId);
            Assert.Empty(Line("102").Addresses[0].Calls);
        }

        [Fact]
        public void SingleStepTransfer_ToALineWithACall_KeepsTheCall()
        {
            BehindLicence("102");
            Connect("100", "101");
            Command("102", MakeCall("102", "104"));
            Command("100", Json("SingleStepTransferCall", "DeviceID", "100", "TransferredTo", "102"));
            // There is no change to wait for, so a fixed pause gives the gateway time to act
            // before checking that 100 still has its call with 101.
            Thread.Sleep(1000);
            Assert.Equal("101", CallAt("100", CallState.Connected).ConnectedId);
        }

        [Fact]
        public void DirectPickup_TakesTheCallRingingAtTheOtherDevice()
        {
            Command("100", MakeCall("100", "101"));
            // 102 takes the call ringing at 101; the checks follow with no wait, so the pickup
            // must be done when Command returns.
            Command("102", Json("DirectPickup", "RequestingDevice", "102", "PickUpDeviceID", "101"));
            Assert.Equal("100", CallAt("102", CallState.Connected).ConnectedId);
            Assert.Equal("102", CallAt("100", CallState.Connected).ConnectedId);
            Assert.Empty(Line("101").Addresses[0].Calls);
        }

        [Fact]
        public void UnknownCommand_IsLoggedAsARequest()
        {
            Command("100", Json("NoSuchCommand", "InvokeID", "unknown-command-15"));
            // The expected text is Json's indented output with its line breaks removed, which
            // leaves two spaces before each field, as in {  "Name": ...; the InvokeID appears
            // nowhere else, so only this request's line can match.
            WaitUntil(() => Directory.GetFiles(LogFolder, "log.*.txt").Any(f => ReadShared(f).Contains("|Request|NoSuchCommand|{  \"Name\": \"RCCEntity.NoSuchCommand\",  \"InvokeID\": \"unknown-command-15\"}")), "the request is logged");
            Assert.All(Manager.Devices.Items.Values, info => Assert.Empty(info.Line.Addresses[0].Calls));
        }
    }
}
