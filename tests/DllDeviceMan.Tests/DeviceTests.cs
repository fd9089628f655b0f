/*
 * Drives a DeviceMan through a shared DeviceManFixture and checks what reaches the fixture's Host
 * as events and responses. Tests add recorders and units to the data center, connect them through
 * a scripted TestDevice that answers XNS requests, and raise SDK events with
 * TestDevice.RaiseEvent. The helpers build OIDs, device-event structs and found-device events, and
 * they wait by polling, because the SDK hands events over on its own worker thread. The fixture is
 * shared by every test in the class, so the constructor clears the host's record and resets the
 * object-list answer before each test. DeviceDisposeTests builds a fixture of its own, so that
 * disposing it leaves the shared one untouched.
 */
using System;
using System.IO;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using DataCenterLib;
using Xunit;

namespace DllDeviceMan.Tests
{
    /// <summary>Devices: connect and the object list, disconnect, connection drops and device events.</summary>
    public unsafe class DeviceTests : IClassFixture<DeviceManFixture>
    {
        /// <summary>
        /// Shared by every test in the class through IClassFixture, so devices added by earlier
        /// tests stay in its data center. Each test therefore uses its own OID suffix.
        /// </summary>
        readonly DeviceManFixture f;

        public DeviceTests(DeviceManFixture fixture)
        {
            f = fixture;
            // Empties what the host recorded, so WaitEvent and HasEvent see only this test's
            // events.
            f.Host.Clear();
            // Resets the object-list answer to a plain OK that raises no objects event. This
            // replaces any answer an earlier test left behind that raises objects for its own
            // device.
            f.Device.Answer(XnsCmd.XNS_REQ_OBJECT_LIST, pReq => XnsErr.E_XNS_OK);
        }

        Recorder NewDevice(string n) { return f.AddDevice("010000000000000000" + n, "10.0.0." + n, 4520, RECORDER_TYPE.NONE); }

        // Its OID is the device's with the type byte replaced.
        T NewUnit<T>(Recorder device, string strType, CHANNEL_TYPE type) where T : BaseUnit, new()
        {
            // Substring(2) drops the device's two-character prefix. For example, "06" with device
            // "01000000000000000031" gives "06000000000000000031".
            return f.AddUnit<T>(device, strType + device.OID.Substring(2), type);
        }

        static xns_device_event_tag* DeviceEvent(string strOID, uint nEventID, uint nStatus = 0)
        {
            // Allocated through TestDevice.New so the pointer can be handed to RaiseEvent. m_nTime
            // is fixed at 1000, and the DEV_EVENT time asserts rely on that value.
            xns_device_event_tag* pInfo = TestDevice.New(new xns_device_event_tag { m_nEventID = nEventID, m_nTime = 1000, m_nStatus = nStatus });
            // The OID is written into the struct's fixed byte buffer after it has been allocated.
            TestDevice.SetOID(pInfo->m_btOID, strOID);
            return pInfo;
        }

        // A found device (IP install, auto scan), no session: what the host got.
        EventObj RaiseFound(int nEventID, byte nMac)
        {
            xns_device_ipinstall_tag* pInfo = TestDevice.New(new xns_device_ipinstall_tag());
            // Only the last MAC byte varies, so each caller's event can be told apart among the
            // host's records.
            pInfo->m_abtMACAddress[5] = nMac;
            TestDevice.RaiseEvent(nEventID, 0, pInfo);
            // Builds the lower-case, colon-separated form the host receives. For example, nMac
            // 0xa1 gives "00:00:00:00:00:a1".
            string strMac = "00:00:00:00:00:" + nMac.ToString("x2");
            // Waits for the CONFIG_CHANGE event whose first data item carries that MAC, so
            // found-device events raised by other tests are not matched.
            return f.Host.Wait(f.Host.Events, e => e.m_nCommand == EVENT_TYPE.CONFIG_CHANGE && ((DeviceIpInstall)e.m_lstData[0]).m_strMACAddress == strMac);
        }

        // The SDK's worker is FIFO: the events raised before this are handled when it returns.
        void Flush() { Assert.NotNull(RaiseFound(XnsCmd.XNS_EVT_DEV_IP_INSTALL, 0)); }

        EventObj WaitEvent(EVENT_TYPE cmd, Guid uuid, int nTimeout = 5000)
        {
            // Matches on both the event type and the object's Uuid, so events for other devices of
            // the shared fixture are ignored.
            return f.Host.Wait(f.Host.Events, e => e.m_nCommand == cmd && e.m_Uuid == uuid, nTimeout);
        }

        bool HasEvent(EVENT_TYPE cmd)
        {
            // Locks the host because its worker thread appends to Events. It checks once without
            // waiting, so callers Flush first.
            lock (f.Host) { return f.Host.Events.Exists(e => e.m_nCommand == cmd); }
        }

        bool WaitRequest(int nXnsCmd, uint nCnxID)
        {
            // Searches the device's request log, under lock because the SDK thread adds to it, for
            // a request with that command on that connection.
            return Poll(() => { lock (f.Device.Requests) return f.Device.Requests.Exists(r => r.m_nCommand == nXnsCmd && r.m_nCnxID == nCnxID); });
        }

        static bool Poll(Func<bool> done)
        {
            // Makes at most 500 tries 10 ms apart, about five seconds. The final call after the
            // loop decides the result, so a condition that turns true during the last sleep still
            // counts.
            for (int i = 0; i < 500 && !done(); i++) Thread.Sleep(10);
            return done();
        }

        // What is logged (LogLib writes to standard error) while the action runs.
        internal static string Log(Action action)
        {
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            // Synchronized because SDK or timer threads may write log lines while the action runs.
            Console.SetError(TextWriter.Synchronized(log));
            // The previous writer is restored in finally even when the action's asserts throw, so
            // later tests keep logging to the console.
            try { action(); }
            finally { Console.SetError(stderr); }
            return log.ToString();
        }

        [Fact]
        public void ConnectByAddressOrDdnsCreatesTheCameraAndAlarmInputInUpdateObject()
        {
            // One device is reached by address, and two by DDNS ID alone with no address or port.
            // This checks that each DDNS session keeps its own ID.
            Recorder byAddr = NewDevice("11"), byDdns = f.AddDevice("01000000000000000012", "", 0, RECORDER_TYPE.NONE), byDdns2 = f.AddDevice("01000000000000000013", "", 0, RECORDER_TYPE.NONE);
            byDdns.NetInfo.m_strDdnsID = "DDNS-12";
            byDdns2.NetInfo.m_strDdnsID = "DDNS-13";

            foreach (Recorder device in new[] { byAddr, byDdns, byDdns2 })
            {
                // The camera and alarm-input OIDs reuse the device's OID with the prefixes "04"
                // and "05".
                string strCam = "04" + device.OID.Substring(2), strIn = "05" + device.OID.Substring(2);
                // Each pass replaces the object-list answer, so the objects event carries this
                // device's OIDs on the connection ID of the request.
                f.Device.Answer(XnsCmd.XNS_REQ_OBJECT_LIST, pReq =>
                {
                    TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_OBJECTS, pReq->m_nCnxID, TestDevice.Objects(device.OID, strCam, strIn));
                    return XnsErr.E_XNS_OK;
                });
                f.Connect(device);

                EventObj evt = WaitEvent(EVENT_TYPE.UPDATE_OBJECT, device.Uuid);
                Assert.Equal(1, evt.m_nParam2);
                BaseUnit camera = Assert.IsType<CameraEx>(f.DataCenter.GetChannel(strCam)), alarmIn = f.DataCenter.GetChannel(strIn);
                Assert.Equal(CHANNEL_TYPE.ALARM_IN, alarmIn.ChannelType);
                Assert.Equal(new[] { device.Uuid, device.Uuid }, new[] { camera.ParentUuid, alarmIn.ParentUuid });
                // The update lists the device first, then its units in object-list order.
                Assert.Equal<BaseObj>(new BaseObj[] { device, camera, alarmIn }, evt.m_lstData);
            }

            // Each session keeps how its device was reached: the address for the first device, the
            // DDNS ID for the other two.
            Assert.Equal("10.0.0.11", f.Center.GetDeviceSession(byAddr.Uuid).m_strAddress);
            Assert.Equal("DDNS-12", f.Center.GetDeviceSession(byDdns.Uuid).m_strDdnsId);
            Assert.Equal("DDNS-13", f.Center.GetDeviceSession(byDdns2.Uuid).m_strDdnsId);

            // EVENT_ON marks each DDNS device's own session: its sensor event reaches the host.
            foreach (Recorder device in new[] { byDdns2, byDdns })
                f.Man.Request(new RequestObj(REQ_TYPE.EVENT_ON) { m_lstData = { device } });
            // The sensor events are raised in the other order from the EVENT_ON requests. Each one
            // must still come back with its own device as parent.
            foreach (Recorder device in new[] { byDdns, byDdns2 })
            {
                BaseUnit sensor = f.DataCenter.GetChannel("05" + device.OID.Substring(2));
                // Raised on that device's own session connection ID.
                TestDevice.RaiseEvent(XnsCmd.XNS_EVT_SENSOR, f.Center.GetDeviceSession(device.Uuid).m_nCnxID, DeviceEvent(sensor.OID, 1));
                Assert.Equal(device.Uuid, WaitEvent(EVENT_TYPE.DEV_EVENT, sensor.Uuid).m_ParentUuid);
            }
        }

        [Fact]
        public void AnNvrObjectListQueuesSnmpPlaceholdersForItsCameras()
        {
            // An NVR_DVR recorder, so the connect path differs from a plain device's, as the
            // comment below notes.
            Recorder nvr = f.AddDevice("02000000000000000021", "10.0.0.21", 4520, RECORDER_TYPE.NVR_DVR);
            CameraEx camera = NewUnit<CameraEx>(nvr, "04", CHANNEL_TYPE.CAMERA);
            // Instead of the object list, an NVR's connect asks for its camera info.
            f.Device.Answer(XnsCmd.XNS_REQ_MS_SET, pReq => XnsErr.E_XNS_FAIL);
            // The MS_SET answer fails, so the connect brings no camera list here. The objects come
            // only from the event raised next.
            uint nCnxID = f.Connect(nvr);

            // Index 1 in the list is the camera. Its sub type gets the CONNECTION flag added
            // before the event is raised.
            xns_objects_tag* pObjs = TestDevice.Objects(nvr.OID, camera.OID);
            ((xns_object_tag*)pObjs->m_pData)[1].m_nSubType = XnsDefine.OTYPE_CAMERA | SUB_TYPE_PLUS.CONNECTION;
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_OBJECTS, nCnxID, pObjs);

            Assert.NotNull(WaitEvent(EVENT_TYPE.UPDATE_OBJECT, nvr.Uuid));

            // EVENT_ON also asks an NVR/DVR for its attention info.
            RequestObj ReqObj = new RequestObj(REQ_TYPE.EVENT_ON);
            ReqObj.m_lstData.Add(nvr);
            // Two things follow from this request: an MS_CONFIG response with NVR_ATTENTION_INFO,
            // and later an SNMP_INFO event whose entry for the camera has RES_CODE.NONE. The 12000
            // ms wait covers the 10 s period named below.
            f.Man.Request(ReqObj);
            Assert.NotNull(f.Host.Wait(f.Host.Responses, r => r.m_nCommand == REQ_TYPE.MS_CONFIG && ((MediaServerConfig)r.m_lstData[0]).m_nMsCommand == MsCmd.SyncMasterSetCmd.NVR_ATTENTION_INFO));
            // Thread_EventSnmpInfo hands them on every 10 s.
            Assert.NotNull(f.Host.Wait(f.Host.Events, e => e.m_nCommand == EVENT_TYPE.SNMP_INFO &&
                ((SnmpInfo)e.m_lstData[0]).m_lstSnmpData.Exists(d => d.m_Uuid == camera.Uuid && d.m_nResCode == (uint)RES_CODE.NONE), 12000));
        }

        [Fact]
        public void DisableAndDisconnectResetTheStatusesAndOnlyDisconnectLogsOut()
        {
            Recorder device = NewDevice("31");
            BaseChannel relay = NewUnit<BaseChannel>(device, "06", CHANNEL_TYPE.ALARM_OUT);
            uint nCnxID = f.Connect(device);
            // The device answers every disconnect with busy, which shows how the result codes
            // differ between DISABLE and DISCONNECT.
            f.Device.Answer(XnsCmd.XNS_REQ_DISCONNECT, pReq => XnsErr.E_XNS_BUSY);

            foreach (REQ_TYPE cmd in new[] { REQ_TYPE.DISABLE, REQ_TYPE.DISCONNECT })
            {
                // Set before each request so that each pass shows its own reset to NONE.
                relay.StatusEx = ENTITY_STATUS_EX.ACTIVATION;
                RequestObj ReqObj = new RequestObj(cmd);
                ReqObj.m_lstData.AddRange(new BaseObj[] { device, relay });
                f.Man.Request(ReqObj);

                // Only the user's disconnect is NOERR whatever the device answers.
                Assert.Equal(cmd == REQ_TYPE.DISABLE ? RES_CODE.DEVICE_BUSY : RES_CODE.NOERR, f.Host.WaitResponse(cmd).m_nResCode);
                Assert.Equal(ENTITY_STATUS_EX.NONE, device.StatusEx);
                Assert.Equal(ENTITY_STATUS_EX.NONE, relay.StatusEx);
                // Only after DISABLE does the session still exist. DISCONNECT ends it, as the
                // checks after the loop show.
                if (cmd == REQ_TYPE.DISABLE)
                    Assert.NotNull(f.Center.GetDeviceSession(device.Uuid));
            }

            // The logout goes out on the connection ID the connect returned.
            Assert.True(WaitRequest(XnsCmd.XNS_REQ_LOGOUT, nCnxID));
            // The session is removed asynchronously, hence the polling.
            Assert.True(Poll(() => f.Center.GetDeviceSession(device.Uuid) == null));
        }

        [Fact]
        public void ADropOrAFailedConnectionRaisesUpdateStatusAndASearchDropClosesOnlyItsConnection()
        {
            Recorder device = NewDevice("41");
            BaseChannel sensor = NewUnit<BaseChannel>(device, "05", CHANNEL_TYPE.ALARM_IN);
            uint nCnxID = f.Connect(device);
            DeviceSession DevSess = f.Center.GetDeviceSession(device.Uuid);
            // A second connection ID from the center's counter is registered as a search
            // connection on the same session, with a search token keyed by it.
            uint nSearchCnxID = f.Center.GetNextCnxID();
            DevSess.AddSearchToken(new SearchToken(nSearchCnxID, 7));

            // A drop on the search connection alone.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_DISCONNECT, nSearchCnxID, null);

            // The search connection is disconnected through the SDK on its own ID.
            Assert.True(WaitRequest(XnsCmd.XNS_REQ_DISCONNECT, nSearchCnxID));
            Assert.Null(DevSess.GetSearchToken(nSearchCnxID));
            // Only the token goes away: the session object and its SESSION_ON bit stay.
            Assert.Same(DevSess, f.Center.GetDeviceSession(device.Uuid));
            Assert.Equal(ENTITY_STATUS_EX.SESSION_ON, device.StatusEx & ENTITY_STATUS_EX.SESSION_ON);

            // A drop on the main connection, with no device response as the error.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_DISCONNECT, nCnxID, null, XnsErr.E_XNS_NO_DEVICE_RESPONSE);

            EventObj evt = WaitEvent(EVENT_TYPE.UPDATE_STATUS, device.Uuid);
            // E_XNS_NO_DEVICE_RESPONSE comes back as DEV_NOT_READY, and the update carries the
            // device and its units.
            Assert.Equal(RES_CODE.DEV_NOT_READY, evt.m_nResCode);
            Assert.Equal<BaseObj>(new BaseObj[] { device, sensor }, evt.m_lstData);
            Assert.Equal(ENTITY_STATUS_EX.NONE, device.StatusEx);

            // The SDK's reconnect fails.
            device.StatusEx = ENTITY_STATUS_EX.SESSION_ON;
            // SESSION_ON was set again just before, so the reset to NONE after this failure can be
            // seen. The timeout error comes back as TIME_OUT.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_CONNECTION_FAIL, nCnxID, null, XnsErr.E_XNS_CONNECT_TIME_OUT);
            Assert.Equal(RES_CODE.TIME_OUT, WaitEvent(EVENT_TYPE.UPDATE_STATUS, device.Uuid).m_nResCode);
            Assert.Equal(ENTITY_STATUS_EX.NONE, device.StatusEx);
        }

        [Fact]
        public void AfterEventOnTheDeviceEventsReachTheHostAndBeforeItASensorEventIsDropped()
        {
            Recorder device = NewDevice("61");
            BaseChannel sensor = NewUnit<BaseChannel>(device, "05", CHANNEL_TYPE.ALARM_IN);
            CameraEx camera = NewUnit<CameraEx>(device, "04", CHANNEL_TYPE.CAMERA);
            BaseChannel relay = NewUnit<BaseChannel>(device, "06", CHANNEL_TYPE.ALARM_OUT);
            // A bias of 60 with device time 1000 gives the local time asserted later, 1970-01-01
            // 01:16:40. 1000 s after the epoch is 00:16:40, and one hour is added.
            device.m_TimeZone.m_nBias = 60;
            uint nCnxID = f.Connect(device);

            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_SENSOR, nCnxID, DeviceEvent(sensor.OID, 1));
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEVICE_EVENT, nCnxID, DeviceEvent(camera.OID, 17));
            // Flush waits until the SDK worker has handled both events, then the check confirms
            // that neither reached the host.
            Flush();
            Assert.False(HasEvent(EVENT_TYPE.DEV_EVENT));

            RequestObj ReqObj = new RequestObj(REQ_TYPE.EVENT_ON);
            ReqObj.m_lstData.Add(device);
            f.Man.Request(ReqObj);

            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_SENSOR, nCnxID, DeviceEvent(sensor.OID, 1));
            EventObj evt = WaitEvent(EVENT_TYPE.DEV_EVENT, sensor.Uuid);
            Assert.Equal(device.Uuid, evt.m_ParentUuid);
            // m_tDeviceEvent keeps the raw device time set in DeviceEvent.
            Assert.Equal(1000, evt.m_tDeviceEvent);

            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEVICE_EVENT, nCnxID, DeviceEvent(camera.OID, 17));
            evt = WaitEvent(EVENT_TYPE.DEV_EVENT, camera.Uuid);
            // The event ID 17 is passed through as m_nParam.
            Assert.Equal(17, evt.m_nParam);
            Assert.Equal(new DateTime(1970, 1, 1, 1, 16, 40), evt.m_tLocalEvent);

            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_IV_RULE_INPUT, nCnxID, DeviceEvent(camera.OID, 33));
            Assert.Equal(33, WaitEvent(EVENT_TYPE.DEV_EVENT, camera.Uuid).m_nParam);

            // Status 1 on an alarm-out event sets the relay to ACTIVATION, and the update lists
            // only the relay.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_ALARM_OUT, nCnxID, DeviceEvent(relay.OID, 0, 1));
            Assert.Equal<BaseObj>(new BaseObj[] { relay }, WaitEvent(EVENT_TYPE.UPDATE_STATUS, relay.Uuid).m_lstData);
            Assert.Equal(ENTITY_STATUS_EX.ACTIVATION, relay.StatusEx);
        }

        [Fact]
        public void IpInstallAutoScanAndCallbackEventsAreHandledBeforeAnySession()
        {
            // The callback, auto-scan and IP-install events are raised on connection ID 0, where
            // there is no session.
            string log = Log(() =>
            {
                TestDevice.RaiseEvent(XnsCmd.XNS_EVT_CALLBACK, 0, null, XnsErr.E_XNS_FAIL);
                Assert.NotNull(RaiseFound(XnsCmd.XNS_EVT_DEV_AUTO_SCAN, 0xa1));
                Assert.NotNull(RaiseFound(XnsCmd.XNS_EVT_DEV_IP_INSTALL, 0xa2));
            });
            // The callback event is only logged, with its connection ID and its error code.
            Assert.Contains("Evt_CallbackEvent() CnxID(0), ErrCode(" + XnsErr.E_XNS_FAIL + ")", log);
        }

        [Fact]
        public void AnEmptyOrUnknownObjectListAndAnEventWithNoSessionReachNobody()
        {
            Recorder device = NewDevice("81");
            BaseChannel sensor = NewUnit<BaseChannel>(device, "05", CHANNEL_TYPE.ALARM_IN);
            uint nCnxID = f.Connect(device);

            xns_objects_tag* pEmpty = TestDevice.Objects(device.OID);
            // The list's count is set to zero after it is built.
            pEmpty->m_nCount = 0;
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_OBJECTS, nCnxID, pEmpty);
            // A list whose only OID has a type prefix that creates no object.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_OBJECTS, nCnxID, TestDevice.Objects("0E000000000000000081"));
            // 0xFFFF0000 is a connection ID that no session has.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_SENSOR, 0xFFFF0000, DeviceEvent(sensor.OID, 1));
            // Flush ensures all three events were handled before the checks that none produced an
            // event.
            Flush();

            Assert.False(HasEvent(EVENT_TYPE.UPDATE_OBJECT));
            Assert.False(HasEvent(EVENT_TYPE.DEV_EVENT));
        }
    }

    /// <summary>Dispose needs a DeviceMan of its own.</summary>
    public class DeviceDisposeTests
    {
        [Fact]
        public void DisposeDisconnectsEverySessionThroughTheSdkBeforeReleasingIt()
        {
            // A fixture of its own, because disposing the shared one would leave the other tests
            // without an SDK.
            DeviceManFixture f = new DeviceManFixture();
            // Dispose runs inside Log. The disconnect request on this connection must appear in
            // the SDK's log before the release.
            uint nCnxID = f.Connect(f.Recorder);

            // The SDK logs each request it takes; after its release it logs nothing more.
            Assert.Matches(@"XNS request cmd\(" + XnsCmd.XNS_REQ_DISCONNECT + @"\) seq\(\d+\) cnx\(" + nCnxID + @"\)", DeviceTests.Log(f.Dispose));
        }
    }
}
