/*
 * Drives requests from a test host through DeviceMan to a scripted SDK device and checks what
 * comes back: the alarm-output answer and the channel status it sets, how SDK errors are mapped,
 * the refusal for a device with no session, the time-out of an unanswered request, and the SDK log
 * on standard error. PipelineTests shares one DeviceManFixture across the class. Each constructor
 * therefore empties the host's lists and connects the recorder only when it has no session yet.
 * Settings a test changes are put back in finally blocks. StartStopTests builds its own DeviceMan
 * to check the gateway OID built at start and what Dispose stops.
 */
using System;
using System.IO;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using Xunit;

namespace DllDeviceMan.Tests
{
    /// <summary>
    /// The SDK pipeline: requests through DeviceMan to the SDK and answers back to the host.
    /// </summary>
    public unsafe class PipelineTests : IClassFixture<DeviceManFixture>
    {
        readonly DeviceManFixture f;

        public PipelineTests(DeviceManFixture fixture)
        {
            // The fixture outlives each test, so responses left over from an earlier test are
            // dropped before this one waits on the host.
            f = fixture;
            f.Host.Clear();
            // The session stays open between tests, so the login runs only for the first test of
            // the class or after the session is gone.
            if (f.Center.GetDeviceSession(f.Recorder.Uuid) == null)
                f.Connect(f.Recorder);
        }

        BaseChannel AlarmOut()
        {
            // The channel may already exist from an earlier test in this class; it is reused so
            // the data center never holds two units with this OID.
            BaseChannel relay = f.DataCenter.GetChannel("06000000000000000101") as BaseChannel;
            return relay ?? f.AddUnit<BaseChannel>(f.Recorder, "06000000000000000101", CHANNEL_TYPE.ALARM_OUT);
        }

        RequestObj AlarmOutRequest(BaseUnit relay, uint nStatus)
        {
            // Builds a request carrying one AlarmOutCtrl for the given unit; in these tests status
            // 1 sets the ACTIVATION bit and 0 clears it.
            RequestObj ReqObj = new RequestObj(REQ_TYPE.ALARM_OUT_CONTROL);
            AlarmOutCtrl ctrl = new AlarmOutCtrl();
            ctrl.Uuid = relay.Uuid;
            ctrl.m_nStatus = nStatus;
            ReqObj.m_lstData.Add(ctrl);
            return ReqObj;
        }

        [Fact]
        public void AlarmOutControlReachesTheDeviceAndTheChannelFollows()
        {
            BaseChannel relay = AlarmOut();
            f.Device.Answer(XnsCmd.XNS_REQ_ALARM_OUT_CONTROL, pReq => XnsErr.E_XNS_OK);

            f.Man.Request(AlarmOutRequest(relay, 1));

            RequestObj ResObj = f.Host.WaitResponse(REQ_TYPE.ALARM_OUT_CONTROL);
            Assert.Equal(RES_CODE.NOERR, ResObj.m_nResCode);
            // Only the ACTIVATION bit is masked out, so other status bits on the channel don't
            // affect the check.
            Assert.Equal(ENTITY_STATUS_EX.ACTIVATION, relay.StatusEx & ENTITY_STATUS_EX.ACTIVATION);

            xns_request_tag req = f.Device.LastRequest(XnsCmd.XNS_REQ_ALARM_OUT_CONTROL).Value;
            // The SDK request must carry the connection ID of the recorder's session, because the
            // relay is addressed through its parent device.
            Assert.Equal(f.Center.GetDeviceSession(f.Recorder.Uuid).m_nCnxID, req.m_nCnxID);

            f.Man.Request(AlarmOutRequest(relay, 0));
            // The second response must be taken before the bit is checked, so the channel has
            // already been updated when the status is read.
            Assert.NotNull(f.Host.WaitResponse(REQ_TYPE.ALARM_OUT_CONTROL));
            Assert.Equal(ENTITY_STATUS_EX.NONE, relay.StatusEx & ENTITY_STATUS_EX.ACTIVATION);
        }

        [Fact]
        public void AnSdkErrorIsMappedForTheHost()
        {
            // The device answers BUSY, and the host is expected to see DEVICE_BUSY rather than a
            // success.
            f.Device.Answer(XnsCmd.XNS_REQ_ALARM_OUT_CONTROL, pReq => XnsErr.E_XNS_BUSY);

            f.Man.Request(AlarmOutRequest(AlarmOut(), 1));

            Assert.Equal(RES_CODE.DEVICE_BUSY, f.Host.WaitResponse(REQ_TYPE.ALARM_OUT_CONTROL).m_nResCode);
        }

        [Fact]
        public void ARequestForADeviceWithNoSessionIsNotLoggedIn()
        {
            // This device is added to the data center but never connected, so DeviceMan finds no
            // session for it.
            Recorder other = f.AddDevice("01000000000000000002", "10.0.0.2", 4520, RECORDER_TYPE.NONE);
            BaseChannel relay = f.AddUnit<BaseChannel>(other, "06000000000000000201", CHANNEL_TYPE.ALARM_OUT);

            f.Man.Request(AlarmOutRequest(relay, 1));

            Assert.Equal(RES_CODE.NOT_LOGIN_YET, f.Host.WaitResponse(REQ_TYPE.ALARM_OUT_CONTROL).m_nResCode);
        }

        [Fact]
        public void AnUnansweredRequestTimesOut()
        {
            // A 300 ms time-out keeps the test short; the finally block restores 20000 because the
            // fixture's DeviceCenter is shared with later tests.
            f.Center.XNS_RESPONSE_TIME_OUT = 300;
            try
            {
                xns_request_tag late = new xns_request_tag();
                // The handler copies the request and returns ANSWER_LATER, so the device never
                // replies on its own and the request stays pending until it times out.
                f.Device.Answer(XnsCmd.XNS_REQ_ALARM_RESET, pReq => { late = *pReq; return XnsSdk.ANSWER_LATER; });
                RequestObj ReqObj = new RequestObj(REQ_TYPE.ALARM_RESET);
                ReqObj.m_lstData.Add(f.Recorder);

                f.Man.Request(ReqObj);

                Assert.Equal(RES_CODE.TIME_OUT, f.Host.WaitResponse(REQ_TYPE.ALARM_RESET).m_nResCode);
                // The late answer finds nothing pending and reaches the host no more.
                XnsSdk.RaiseResponse(late);
                // Raising the saved request as a response after the time-out must produce nothing
                // within one second.
                Assert.Null(f.Host.WaitResponse(REQ_TYPE.ALARM_RESET, 1000));
            }
            finally
            {
                f.Center.XNS_RESPONSE_TIME_OUT = 20000;
            }
        }

        [Fact]
        public void TheSdkLogReachesOnLog()
        {
            // Standard error is swapped for a synchronized writer because the SDK log may be
            // written from DeviceMan's own threads while the test runs.
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(TextWriter.Synchronized(log));
            try
            {
                f.Man.Request(AlarmOutRequest(AlarmOut(), 1));
                f.Host.WaitResponse(REQ_TYPE.ALARM_OUT_CONTROL);
            }
            finally
            {
                // The real stream is put back before asserting, so a failed assertion leaves the
                // console as it was.
                Console.SetError(stderr);
            }
            // The log line names the SDK command number that DeviceMan sent.
            Assert.Contains("XNS request cmd(" + XnsCmd.XNS_REQ_ALARM_OUT_CONTROL + ")", log.ToString());
        }
    }

    public class StartStopTests
    {
        [Fact]
        public void StartBuildsTheGatewayOidAndReleaseEndsTheThreadsAndTheSdk()
        {
            // The MAC address is set before DeviceMan is constructed, because the gateway OID is
            // read from it at start.
            SystemConfig.SetValue("MacAddress", "00:1a:2b:3c:4d:5e");
            DeviceMan man = new DeviceMan(new DataCenterLib.MGDataCenter(), new TestHost());
            DeviceCenter center = man.m_DevCenter;

            // The ten expected bytes are 0x00, then the six address bytes 00 1A 2B 3C 4D 5E, then
            // 0x01, 0x00, 0x00.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E, 0x01, 0x00, 0x00 }, DeviceManFixture.Field<byte[]>(center, "m_btMGOID"));
            Assert.True(DeviceManFixture.Field<Thread>(center, "m_ReqWaitDataThread").IsAlive);

            man.Dispose();

            // Every one of the six worker threads must have ended once Dispose returns; the thread
            // name is the message if one is still alive.
            foreach (string strThread in new[] { "m_ReqWaitDataThread", "m_ResWaitDataThread", "m_SnmpInfoThread", "m_EventSnmpInfoThread", "m_MonitoringInfoThread", "m_EventMonitoringInfoThread" })
                Assert.False(DeviceManFixture.Field<Thread>(center, strThread).IsAlive, strThread);
            xns_request_tag req = new xns_request_tag();
            // After release, a direct SDK request returns E_XNS_FAIL instead of reaching a device.
            unsafe { Assert.Equal(XnsErr.E_XNS_FAIL, XnsSdk.xns_Request(&req)); }
        }
    }
}
