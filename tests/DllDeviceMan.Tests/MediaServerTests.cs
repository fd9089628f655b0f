/*
 * Checks how DeviceMan handles media-server configuration. An MS_CONFIG request goes to the
 * recorder as XNS_REQ_MS_SET, and the scripted device answers from a table keyed by MS command.
 * Each test then reads back the XML and binary data the handlers rewrote before the host got the
 * response. Answer fills that table and MsData builds the native answer struct, while Ms sends one
 * request, deserializes the answered XML and keeps the whole response in m_ResObj. MsEvent and Ev
 * do the same for asynchronous MS events raised on the recorder's session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using DataCenterLib;
using XmlLib;
using Xunit;
using S = CommonLib.Control.MsCmd.SyncMasterSetCmd;
using A = CommonLib.Control.MsCmd.AsyncMasterSetCmd;

namespace DllDeviceMan.Tests
{
    /// <summary>Media-server configuration; the device answers XNS_REQ_MS_SET by MS command.</summary>
    public unsafe class MediaServerTests : IClassFixture<DeviceManFixture>
    {
        readonly DeviceManFixture f;
        // MS command -> the answer's data and error code.
        readonly Dictionary<uint, KeyValuePair<IntPtr, int>> m_dicAnswer = new Dictionary<uint, KeyValuePair<IntPtr, int>>();

        public MediaServerTests(DeviceManFixture fixture)
        {
            f = fixture;
            f.Host.Clear();
            // The request's m_pData is read as an MS config to find its MS command.
            f.Device.Answer(XnsCmd.XNS_REQ_MS_SET, pReq =>
            {
                KeyValuePair<IntPtr, int> ans;
                lock (m_dicAnswer)
                {
                    // An MS command with no entry is answered OK, with the request's data left as
                    // it was.
                    if (m_dicAnswer.TryGetValue(((xns_ms_config_tag*)pReq->m_pData)->m_nMsCommand, out ans) != true)
                        return XnsErr.E_XNS_OK;
                }
                // Swaps the request's data pointer for the prepared answer, so the handler reads
                // the answer's XML and binary instead of the request's.
                pReq->m_pData = (void*)ans.Key;
                return ans.Value;
            });
            // Connects only when no session exists, because the fixture and its session outlive
            // each test instance.
            if (f.Center.GetDeviceSession(f.Recorder.Uuid) == null)
                f.Connect(f.Recorder);
        }

        void Answer(uint nMsCmd, object xml, byte[] btBin = null, int nErr = XnsErr.E_XNS_OK)
        {
            // The native answer is built once and serves every later request with that command.
            IntPtr pData = (IntPtr)MsData(nMsCmd, xml, btBin);
            // A later answer for the same MS command overwrites the earlier one.
            lock (m_dicAnswer) { m_dicAnswer[nMsCmd] = new KeyValuePair<IntPtr, int>(pData, nErr); }
        }

        static xns_ms_config_tag* MsData(uint nMsCmd, object xml, byte[] btBin)
        {
            // A string is sent as it is, so tests can pass XML that does not parse. Any other
            // object is serialized first.
            xns_ms_config_tag ms = new xns_ms_config_tag { m_nMsCommand = nMsCmd, m_pXml = (sbyte*)Marshal.StringToHGlobalAnsi(xml as string ?? Xml(xml)) };
            // Without binary data, the binary pointer and size keep their default values.
            if (btBin != null)
            {
                ms.m_pBinary = (byte*)Marshal.AllocHGlobal(btBin.Length);
                ms.m_nBinarySize = (uint)btBin.Length;
                Marshal.Copy(btBin, 0, (IntPtr)ms.m_pBinary, btBin.Length);
            }
            return TestDevice.New(ms);
        }

        /// <summary>
        /// Calls the generic SerializeString through reflection with the object's runtime type,
        /// because the static type here is object.
        /// </summary>
        static string Xml(object obj) => (string)typeof(XMLSerializeManager).GetMethod("SerializeString").MakeGenericMethod(obj.GetType()).Invoke(null, new[] { obj });
        static T De<T>(string s) where T : class => XMLSerializeManager.DeserializeObject<T>(s);
        static MsCamera Cam(string strOID) => new MsCamera { OID = strOID };
        static MediaServerConfig Cfg(RequestObj r) => (MediaServerConfig)r.m_lstData[0];

        /// <summary>
        /// The last full response from Ms, for asserts on its result code, data list or binary
        /// data.
        /// </summary>
        RequestObj m_ResObj;

        /// <summary>MS_CONFIG for the recorder, answered as given: the answer's XML (m_ResObj the answer).</summary>
        T Ms<T>(uint nMsCmd, object answer, byte[] btBin = null, object req = null, MediaServerConfig cfg = null, int nErr = 0) where T : class
        {
            Answer(nMsCmd, answer, btBin, nErr);
            cfg = cfg ?? new MediaServerConfig();
            // The target is always the fixture's recorder.
            cfg.Uuid = f.Recorder.Uuid;
            cfg.m_nMsCommand = nMsCmd;
            // The request XML is optional; without it, m_strXmlData is null.
            cfg.m_strXmlData = (req != null) ? Xml(req) : null;
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MS_CONFIG);
            ReqObj.m_lstData.Add(cfg);
            f.Man.Request(ReqObj);
            // Waits for this same request object to come back, so the asserts see the changes the
            // handler made to it.
            m_ResObj = f.Host.Wait(f.Host.Responses, r => r == ReqObj);
            // Reads the XML from the cfg object inside the response, where the handler wrote the
            // rewritten answer.
            return De<T>(cfg.m_strXmlData);
        }

        /// <summary>
        /// Adds a plain Camera unit under the fixture's recorder.
        /// </summary>
        BaseUnit Unit(string strOID) => f.AddUnit<Camera>(f.Recorder, strOID, CHANNEL_TYPE.CAMERA);

        [Fact]
        public void MsAnswersAreRewrittenByTheirHandlers()
        {
            // The recorder's Uuid as text, which the handlers write into DbParentGuid or DbGuid.
            string d = f.Recorder.Uuid.ToString();
            BaseUnit cam = Unit("04000000000000000111"), cam2 = Unit("04000000000000000112");
            byte[] bin = { 1, 2, 3 };

            Assert.Equal(d, Ms<DiskInfo>(S.NVR_DISK_ALLOC, new DiskInfo()).DbParentGuid);
            DiskInfoList disks = Ms<DiskInfoList>(S.NVR_DISK_ALLOC_LIST, new DiskInfoList { DiskInfo = new[] { new DiskInfo() } });
            // Both the list and each disk in it get the recorder as parent.
            Assert.Equal(new[] { d, d }, new[] { disks.DbParentGuid, disks.DiskInfo[0].DbParentGuid });
            Assert.Equal(d, Ms<ObjectList>(S.SSL_CONFIG, new ObjectList()).DbGuid);
            MsArchivingSchedule sched = Ms<ObjectList>(S.ARCHIVING_SCHEDULE, new ObjectList { MsArchivingSchedule = new[] {
                new MsArchivingSchedule { MsArchivingCameraUid = new[] { new MsArchivingCameraUid { OID = cam.OID } } } } }).MsArchivingSchedule[0];
            // The schedule's camera OID is resolved to that camera's Uuid.
            Assert.Equal(new[] { d, cam.Uuid.ToString() }, new[] { sched.DbParentGuid, sched.MsArchivingCameraUid[0].DbCamGuid });
            RecordInfo rec = Ms<RecordInfo>(S.NVR_RECORD, new RecordInfo { RecEncryptKey = "key1" });
            // The record key comes back encrypted by StrongPW and written as BitConverter hex.
            Assert.Equal(new[] { d, BitConverter.ToString(new StrongPW().EncryptPW("key1")) }, new[] { rec.DbParentGuid, rec.RecEncryptKey });

            // The data becomes the parsed units: the new camera, added under the device.
            Ms<object>(S.REGISTER_CAMERA, new ObjectList { MsCamera = new[] { Cam("04000000000000000113") } });
            CameraEx added = Assert.IsType<CameraEx>(Assert.Single(m_ResObj.m_lstData));
            Assert.Equal(f.Recorder.Uuid, added.ParentUuid);
            // Assert.Same shows the data center holds the very object that was returned.
            Assert.Same(added, f.DataCenter.GetChannel("04000000000000000113"));

            // The upgrade's OID is resolved to the camera's Uuid, and its binary is not passed
            // back.
            Assert.Equal(cam.Uuid.ToString(), Ms<MsSwUpgrade>(S.SW_UPGRADE, new MsSwUpgrade { OID = cam.OID }, bin).DbGuid);
            Assert.Null(Cfg(m_ResObj).m_btMsBinaryData);
            // A Thumbnail is passed as the config, so the answer's binary lands in m_btImage.
            Ms<object>(S.THUMBNAIL, new MsThumbnail(), bin, null, new Thumbnail());
            Assert.Equal(bin, ((Thumbnail)Cfg(m_ResObj)).m_btImage);

            // The answers name another camera than the requests: the request's OID wins.
            MsCamCfgImport import = Ms<MsCamCfgImport>(S.CAMERA_CONFIG_IMPORT, new MsCamCfgImport { OID = cam2.OID }, bin, new MsCamCfgImport { OID = cam.OID });
            // Import drops the binary, while export, checked next, passes it on in
            // m_btMsBinaryData.
            Assert.Equal(new[] { cam.OID, cam.Uuid.ToString() }, new[] { import.OID, import.DbGuid });
            Assert.Null(Cfg(m_ResObj).m_btMsBinaryData);
            MsCamCfgExport export = Ms<MsCamCfgExport>(S.CAMERA_CONFIG_EXPORT, new MsCamCfgExport { OID = cam2.OID }, bin, new MsCamCfgExport { OID = cam.OID });
            Assert.Equal(new[] { cam.OID, cam.Uuid.ToString() }, new[] { export.OID, export.DbGuid });
            Assert.Equal(bin, Cfg(m_ResObj).m_btMsBinaryData);
        }

        [Fact]
        public void AnAnswerWithAnErrorOrXmlThatDoesNotParseIsPassedOnUnchanged()
        {
            string strXml = Xml(new RecordInfo { RecEncryptKey = "key2" });
            // E_XNS_BUSY comes back as DEVICE_BUSY, and the XML is left untouched.
            Ms<object>(S.NVR_RECORD, strXml, nErr: XnsErr.E_XNS_BUSY);
            Assert.Equal(RES_CODE.DEVICE_BUSY, m_ResObj.m_nResCode);
            Assert.Equal(strXml, Cfg(m_ResObj).m_strXmlData);

            // Truncated XML with one binary byte: the XML and the binary both pass through
            // unchanged.
            Ms<object>(S.SW_UPGRADE, "<MsSwUpgrade><OID>", new byte[] { 9 });
            Assert.Equal("<MsSwUpgrade><OID>", Cfg(m_ResObj).m_strXmlData);
            Assert.Equal(new byte[] { 9 }, Cfg(m_ResObj).m_btMsBinaryData);
        }

        [Fact]
        public void RegisterDeviceFindsTheSessionByAddressOrDdnsAndAnswersTheUnits()
        {
            // i = 5 finds the session by address and port, and i = 6 by DDNS ID.
            for (int i = 5; i < 7; i++)
            {
                Recorder server = f.AddDevice("0300000000000000000" + i, "10.0.0." + i, 4520, RECORDER_TYPE.RECORDING_SVR);
                MsDevice msDevice = (i == 5) ? new MsDevice { Address = "10.0.0.5", DevicePort = 4520 } : new MsDevice { DdnsID = "ddns-ms", AddressType = 4 };
                msDevice.OID = server.OID;
                // For i = 5 DdnsID is null, so that server gets no DDNS ID.
                server.NetInfo.m_strDdnsID = msDevice.DdnsID;
                Answer(S.OBJECT_LIST, new ObjectList { MsDevice = new[] { msDevice }, MsCamera = new[] { Cam("0400000000000000050" + i) } });

                // REGISTER_DEVICE carries the MS config first and the server second.
                RequestObj ReqObj = new RequestObj(REQ_TYPE.CONNECT, SUB_REQ_TYPE.REGISTER_DEVICE);
                ReqObj.m_lstData.Add(new MediaServerConfig { Uuid = server.Uuid, m_nMsCommand = S.OBJECT_LIST });
                ReqObj.m_lstData.Add(server);
                f.Man.Request(ReqObj);

                // The response holds the server, then the answer's camera parented to it.
                List<BaseObj> lst = f.Host.Wait(f.Host.Responses, r => r == ReqObj).m_lstData;
                Assert.Equal(2, lst.Count);
                Assert.Same(server, lst[0]);
                CameraEx cam = Assert.IsType<CameraEx>(lst[1]);
                Assert.Equal(new object[] { "0400000000000000050" + i, server.Uuid }, new object[] { cam.OID, cam.ParentUuid });
            }
        }

        [Fact]
        public void AConnectedNvrAddsItsNewCamerasWithTheirAlarms()
        {
            Recorder nvr = f.AddDevice("02000000000000000009", "10.0.0.9", 4520, RECORDER_TYPE.NVR_DVR);
            // Four OIDs are answered. The fourth alarm's byte 8 is 0A, not the camera's 09, so
            // only the first three are added.
            string[] oids = { "04000000000000000901", "05000000000000000901", "06000000000000000901", "05000000000000000A02" };
            // XNSE_MS_CAMERA_INFO is the MS command the NVR connect asks with.
            Answer(A.XNSE_MS_CAMERA_INFO, new ObjectList { MsCamera = oids.Select(Cam).ToArray() });

            f.Connect(nvr);

            // The device, the camera and the alarms with its index (byte 8).
            EventObj added = f.Host.WaitEvent(EVENT_TYPE.ADD_OBJECT);
            Assert.Equal(new[] { nvr.OID }.Concat(oids.Take(3)), added.m_lstData.Select(o => ((BaseUnit)o).OID));
            Assert.Equal(CHANNEL_TYPE.ALARM_IN, ((BaseUnit)added.m_lstData[2]).ChannelType);
            // The OBJECT_LIST response holds four objects: the device and its three units.
            Assert.NotNull(f.Host.Wait(f.Host.Responses, r => r.m_nCommand == REQ_TYPE.OBJECT_LIST && r.m_lstData.Count == 4));
        }

        EventObj MsEvent(uint nMsCmd, object xml, Func<EventObj, bool> match = null, int nEventID = XnsCmd.XNS_EVT_MS_CONFIG)
        {
            // The MS data is raised as an event on the recorder's current connection.
            TestDevice.RaiseEvent(nEventID, f.Center.GetDeviceSession(f.Recorder.Uuid).m_nCnxID, MsData(nMsCmd, xml, null));
            // By default, waits for the first event whose first data item is an MS config with
            // that command. Callers pass match for events of other kinds.
            return f.Host.Wait(f.Host.Events, match ?? (e => e.m_lstData.Count > 0 && (e.m_lstData[0] as MediaServerConfig)?.m_nMsCommand == nMsCmd));
        }

        /// <summary>
        /// Returns the event's XML deserialized as T.
        /// </summary>
        T Ev<T>(uint nMsCmd, object xml) where T : class => De<T>(((MediaServerConfig)MsEvent(nMsCmd, xml).m_lstData[0]).m_strXmlData);

        [Fact]
        public void MsConfigAndRaidEventsReachTheHostAsTheirHandlersShapeThem()
        {
            string d = f.Recorder.Uuid.ToString();
            BaseUnit cam = Unit("04000000000000000131"), broken = Unit("04000000000000000132");
            // Units with CONNECTION_BREAK are left out of the delete event below.
            broken.CapabilityEx = ENTITY_CAPABILITY_EX.CONNECTION_BREAK;
            f.Recorder.NetInfo.m_strModelName = "MODEL-X";

            EventObj e = MsEvent(A.XNSE_MS_UPDATE_OBJECT, new ObjectList { MsCamera = new[] { Cam("04000000000000000133") } },
                x => x.m_nCommand == EVENT_TYPE.UPDATE_OBJECT);
            // The update names the recorder and holds only the new camera from the answer.
            Assert.Equal(new object[] { f.Recorder.Uuid, 2, "04000000000000000133" }, new object[] { e.m_Uuid, e.m_nParam, ((BaseUnit)Assert.Single(e.m_lstData)).OID });

            // The known camera's entry gets its own Uuid and the recorder's as parent.
            MsCamera msCam = Ev<ObjectList>(A.XNSE_MS_CAMERA_INFO, new ObjectList { MsCamera = new[] { Cam(cam.OID) } }).MsCamera[0];
            Assert.Equal(new[] { cam.Uuid.ToString(), d }, new[] { msCam.DbGuid, msCam.DbParentGuid });
            Assert.Equal(d, Ev<ObjectList>(A.XNSE_MS_DISK_INFO_LIST, new ObjectList { DiskInfo = new[] { new DiskInfo() } }).DiskInfo[0].DbParentGuid);
            Assert.Equal(d, Ev<RecordInfo>(A.XNSE_MS_NVR_RECORD, new RecordInfo()).DbParentGuid);

            // Clearing the recording server deletes the recorder and its units except
            // CONNECTION_BREAK ones, and the recorder's name becomes its model name.
            e = MsEvent(A.XNSE_MS_CLEAR_RECORDING_SERVER, "", x => x.m_nCommand == EVENT_TYPE.DELETE_OBJECT);
            Assert.Same(f.Recorder, e.m_lstData[0]);
            Assert.Contains(cam, e.m_lstData);
            Assert.DoesNotContain(broken, e.m_lstData);
            Assert.Equal("MODEL-X", f.Recorder.Name);

            // A RAID status callback comes back as a DEV_EVENT with the raw XML and the event ID
            // as m_nParam. The MS command is not part of the match.
            e = MsEvent(7, "<Raid/>", x => x.m_nCommand == EVENT_TYPE.DEV_EVENT, XnsCmd.XNS_CALLBACK_EVT_MS_RAID_STATUS);
            Assert.Equal(new object[] { f.Recorder.Uuid, XnsCmd.XNS_CALLBACK_EVT_MS_RAID_STATUS, "<Raid/>" }, new object[] { e.m_Uuid, e.m_nParam, ((MediaServerConfig)e.m_lstData[0]).m_strXmlData });
        }

        [Fact]
        public void MonitoringInfoOfRecordingServersIsRaised()
        {
            Recorder srv = f.AddDevice("03000000000000000007", "10.0.0.7", 4520, RECORDER_TYPE.RECORDING_SVR);
            // Never connected, so it is reported with status NONE.
            Recorder offline = f.AddDevice("03000000000000000008", "10.0.0.8", 4520, RECORDER_TYPE.RECORDING_SVR);
            BaseUnit cam = f.AddUnit<Camera>(srv, "04000000000000000701", CHANNEL_TYPE.CAMERA);
            f.AddUnit<Camera>(srv, "04000000000000000702", CHANNEL_TYPE.CAMERA).CapabilityEx = ENTITY_CAPABILITY_EX.CONNECTION_BREAK;
            // Matched by position: the known camera, then the CONNECTION_BREAK one.
            Answer(S.MONITORING_INFO, new MONITORING_SERVER_INFO { MONITORING_CAMERA_INFO =
                new[] { new MONITORING_CAMERA_INFO { oid = cam.OID }, new MONITORING_CAMERA_INFO { oid = "04000000000000000702" } } });
            f.Connect(srv);

            // The interval is a private instance field, reached by reflection.
            FieldInfo time = typeof(DeviceCenter).GetField("MONITORING_INFO_TIME", BindingFlags.Instance | BindingFlags.NonPublic);
            // Shortened so a pass falls well inside the 75000 ms wait.
            time.SetValue(f.Center, 300u);
            try
            {
                // The event thread's first pass comes a minute after the start.
                Func<EventObj, List<MonitoringInfo>> lst = x => ((MonitoringInfoList)x.m_lstData[0]).m_lstMonitoringInfo;
                EventObj e = f.Host.Wait(f.Host.Events, x => x.m_nCommand == EVENT_TYPE.MONITORING_INFO &&
                    lst(x).Any(m => m.Uuid == srv.Uuid) && lst(x).Any(m => m.Uuid == offline.Uuid), 75000);

                // The server's entry has its SESSION_ON bit set from the connect above.
                MonitoringInfo info = lst(e).First(m => m.Uuid == srv.Uuid);
                Assert.Equal(ENTITY_STATUS_EX.SESSION_ON, info.m_nStatus & ENTITY_STATUS_EX.SESSION_ON);
                // Only the known camera is listed; the CONNECTION_BREAK one is dropped.
                Assert.Equal(cam.Uuid, Assert.Single(info.m_lstMonitoringCameraInfo).Uuid);
                Assert.Equal(ENTITY_STATUS_EX.NONE, lst(e).First(m => m.Uuid == offline.Uuid).m_nStatus);
            }
            finally
            {
                // Set back to 60000 even when an assert fails, because the fixture's DeviceCenter
                // is shared.
                time.SetValue(f.Center, 60000u);
            }
        }
    }
}
