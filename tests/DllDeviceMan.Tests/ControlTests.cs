using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using Xunit;

namespace DllDeviceMan.Tests
{
    /// <summary>SNMP polling and GET_SNMP; the device controls answered by their own handlers.</summary>
    public unsafe class ControlTests : IClassFixture<DeviceManFixture>
    {
        /// <summary>
        /// OIDs of the NVR and its camera; the constructor looks both up in the data center before
        /// adding them, so each is created only once for the whole class.
        /// </summary>
        const string NvrOID = "01000000000000000011";
        const string CameraOID = "04000000000000001101";
        readonly DeviceManFixture f;
        readonly Recorder m_Nvr;
        readonly Camera m_Camera;

        public ControlTests(DeviceManFixture fixture)
        {
            f = fixture;
            // The recorder is connected only when the center has no session for it yet, so later
            // constructions do not reconnect it.
            if (f.Center.GetDeviceSession(f.Recorder.Uuid) == null)
                f.Connect(f.Recorder);
            m_Nvr = f.DataCenter.GetChannel(NvrOID) as Recorder;
            // The NVR is added and connected only on the first construction; later tests reuse the
            // instance found in the data center.
            if (m_Nvr == null)
            {
                m_Nvr = f.AddDevice(NvrOID, "10.0.0.11", 4520, RECORDER_TYPE.NVR_DVR);
                // The NVR's connect asks for its camera info: refused, so that path ends at once.
                f.Device.Answer(XnsCmd.XNS_REQ_MS_SET, pReq => XnsErr.E_XNS_FAIL);
                f.Connect(m_Nvr);
            }
            // The camera is added under the NVR only when the data center lacks it; the cast
            // throws if that OID already names another kind of channel.
            m_Camera = (Camera)(f.DataCenter.GetChannel(CameraOID) ?? f.AddUnit<Camera>(m_Nvr, CameraOID, CHANNEL_TYPE.CAMERA));
            // Clearing after the connects keeps the setup's traffic out of what each test waits
            // for.
            f.Host.Clear();
        }

        /// <summary>
        /// Wraps one data object in a request, hands it to the manager and returns that same
        /// object, so a test can check with Assert.Same that the final response is the original
        /// request.
        /// </summary>
        RequestObj Request(REQ_TYPE cmd, BaseObj data)
        {
            RequestObj ReqObj = new RequestObj(cmd);
            ReqObj.m_lstData.Add(data);
            f.Man.Request(ReqObj);
            return ReqObj;
        }

        /// <summary>
        /// Copies only the string's UTF-8 bytes into a fixed-size SDK buffer and writes no
        /// terminating zero.
        /// </summary>
        static void SetString(sbyte* szDst, string str)
        {
            byte[] bt = Encoding.UTF8.GetBytes(str);
            Marshal.Copy(bt, 0, (IntPtr)szDst, bt.Length);
        }

        // Polls every 500 ms from now on (this class's own center); the event thread's current
        // 10 s sleep still runs out first.
        SnmpData WaitSnmp(Func<SnmpData, bool> match)
        {
            // The private field is a uint, so the value must be boxed as 500u; a boxed int would
            // make SetValue throw.
            typeof(DeviceCenter).GetField("SNMP_RESOURCE_MONITOR_TIME", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f.Center, 500u);
            // Waits up to 25 s for an SNMP_INFO event with a matching entry, which leaves room for
            // the current 10 s sleep to run out, then returns the first matching entry from that
            // event.
            EventObj EvtObj = f.Host.Wait(f.Host.Events, e => e.m_nCommand == EVENT_TYPE.SNMP_INFO && ((SnmpInfo)e.m_lstData[0]).m_lstSnmpData.Exists(d => match(d)), 25000);
            Assert.NotNull(EvtObj);
            return ((SnmpInfo)EvtObj.m_lstData[0]).m_lstSnmpData.Find(d => match(d));
        }

        [Fact]
        public void SnmpPollingReportsTheNvrFiguresAndOtherDevicesWithASession()
        {
            // The test expects HDD 70 to be reported as 0 and the disk sizes 2048 and 8192 as 2
            // and 8, which is each size divided by 1024.
            xns_snmp_data_tag* pData = TestDevice.New(new xns_snmp_data_tag { m_nMemory = 40, m_nCPU = 30, m_nHDD = 70, m_nFreeSize = 2048, m_nTotalSize = 8192 });
            TestDevice.SetOID(pData->m_btOID, CameraOID);
            xns_snmp_info_tag* pInfo = TestDevice.New(new xns_snmp_info_tag { m_nCount = 1, m_pData = pData });
            // The answer hangs the one-entry info list on the request's data pointer and reports
            // success.
            f.Device.Answer(XnsCmd.XNS_REQ_GET_SNMP, pReq => { pReq->m_pData = pInfo; return XnsErr.E_XNS_OK; });

            SnmpData cam = WaitSnmp(d => d.m_Uuid == m_Camera.Uuid);
            Assert.Equal(new uint[] { 40, 30, 0, 2, 8 }, new[] { cam.m_nMemory, cam.m_nCPU, cam.m_nHDD, cam.m_nDiskFreeSize, cam.m_nDiskTotalSize });
            // The camera's entry names the NVR as its parent.
            Assert.Equal(m_Nvr.Uuid, cam.m_ParentUuid);

            // The fixture's recorder is no NVR/DVR: reported from its session, not asked.
            SnmpData rec = WaitSnmp(d => d.m_Uuid == f.Recorder.Uuid);
            Assert.Equal((uint)RES_CODE.NOERR, rec.m_nResCode);
            Assert.Equal("10.0.0.1", rec.m_strAddress);
            uint nCnxID = f.Center.GetDeviceSession(f.Recorder.Uuid).m_nCnxID;
            // The list is searched under its own lock because polling keeps running during the
            // test.
            lock (f.Device.Requests)
                Assert.False(f.Device.Requests.Exists(r => r.m_nCommand == XnsCmd.XNS_REQ_GET_SNMP && r.m_nCnxID == nCnxID));
        }

        [Fact]
        public void AnSnmpAnswerWithAnErrorReportsNoDeviceResponse()
        {
            // Every GET_SNMP now fails with a busy error, which the test expects to reach the host
            // as NO_DEVICE_RESPONSE.
            f.Device.Answer(XnsCmd.XNS_REQ_GET_SNMP, pReq => XnsErr.E_XNS_BUSY);

            // Res_GetSnmp's entry names the device's parent; Res_GetSnmpNoResponse's does not.
            SnmpData nvr = WaitSnmp(d => d.m_Uuid == m_Nvr.Uuid && d.m_ParentUuid == GlobalValue.MediaGatewayUuid && d.m_nResCode == (uint)RES_CODE.NO_DEVICE_RESPONSE);
            Assert.Equal("10.0.0.11", nvr.m_strAddress);
        }

        [Fact]
        public void GetSnmpAnswersForALocalRecordingServerOnly()
        {
            // Two recording servers differ only in their URL address: the local one should answer
            // with the figures of this machine.
            Recorder local = f.AddDevice("01000000000000000021", "10.0.0.21", 4520, RECORDER_TYPE.RECORDING_SVR);
            local.NetInfo.SetAddress(ADDRESS_TYPE.URL, "127.0.0.1", 0);
            Recorder far = f.AddDevice("01000000000000000022", "10.0.0.22", 4520, RECORDER_TYPE.RECORDING_SVR);
            far.NetInfo.SetAddress(ADDRESS_TYPE.URL, "10.0.0.22", 0);

            Request(REQ_TYPE.GET_SNMP, new SnmpInfo { Uuid = local.Uuid });
            RequestObj ResObj = f.Host.WaitResponse(REQ_TYPE.GET_SNMP);
            Assert.Equal(RES_CODE.NOERR, ResObj.m_nResCode);
            SnmpData Data = ((SnmpInfo)ResObj.m_lstData[0]).m_lstSnmpData[0];
            Assert.Equal(local.Uuid, Data.m_Uuid);
            // The disk total is in MiB, taken from the root drive: for example 8 GiB is 8589934592
            // bytes, divided by 1024 twice gives 8192.
            Assert.Equal((uint)(new DriveInfo("/").TotalSize / 1024 / 1024), Data.m_nDiskTotalSize);

            // Both a recording server at another address and the fixture's recorder, which is not
            // a recording server, are answered with OTHER_ERROR.
            foreach (BaseUnit other in new BaseUnit[] { far, f.Recorder })
            {
                Request(REQ_TYPE.GET_SNMP, new SnmpInfo { Uuid = other.Uuid });
                Assert.Equal(RES_CODE.OTHER_ERROR, f.Host.WaitResponse(REQ_TYPE.GET_SNMP).m_nResCode);
            }
        }

        [Fact]
        public void PlainControlsReachTheDeviceAndAnswerTheHost()
        {
            // Each pair maps a host request type to the SDK command it must produce.
            var cmds = new[] { (REQ_TYPE.ALARM_RESET, XnsCmd.XNS_REQ_ALARM_RESET), (REQ_TYPE.IMAGE_ENHANCEMENT, XnsCmd.XNS_REQ_IMAGE_ENHANCEMENT),
                (REQ_TYPE.IMAGE_CAMERA_SET, XnsCmd.XNS_REQ_IMAGE_CAMERA_SET), (REQ_TYPE.AUTOTRACKING_CONTROL, XnsCmd.XNS_REQ_AUTOTRACKING_CONTROL),
                (REQ_TYPE.AUTOTRACKING_SET, XnsCmd.XNS_REQ_AUTOTRACKING_SET), (REQ_TYPE.IMAGE_FOCUS_CONTROL, XnsCmd.XNS_REQ_IMAGE_FOCUS_CONTROL) };
            foreach (var (cmd, nXnsCmd) in cmds)
            {
                // The device refuses every command, so each response must arrive and carry
                // NOT_SUPPORTED, mapped from E_XNS_NOT_SUPPORT.
                f.Device.Answer(nXnsCmd, pReq => XnsErr.E_XNS_NOT_SUPPORT);
                // Image enhancement carries its own data object; the other controls send the
                // camera itself.
                BaseObj data = (cmd == REQ_TYPE.IMAGE_ENHANCEMENT) ? new ImageEnhancement { Uuid = m_Camera.Uuid } : (BaseObj)m_Camera;
                Request(cmd, data);

                RequestObj ResObj = f.Host.WaitResponse(cmd);
                Assert.True(ResObj != null, cmd.ToString());
                Assert.Equal(RES_CODE.NOT_SUPPORTED, ResObj.m_nResCode);
            }

            // The device sees each image enhancement's parameter and DIS flag.
            xns_image_enhancement_tag sent = new xns_image_enhancement_tag();
            // The answer copies the struct out of the request's data and returns 0, which the host
            // receives as success.
            f.Device.Answer(XnsCmd.XNS_REQ_IMAGE_ENHANCEMENT, pReq => { sent = *(xns_image_enhancement_tag*)pReq->m_pData; return 0; });
            // Two cases check that the boolean DIS flag reaches the device as 1 or 0.
            foreach (var (nParameter, bDIS) in new[] { (9u, true), (13u, false) })
            {
                Request(REQ_TYPE.IMAGE_ENHANCEMENT, new ImageEnhancement { Uuid = m_Camera.Uuid, m_nParameter = nParameter, m_bDISEnable = bDIS });
                f.Host.WaitResponse(REQ_TYPE.IMAGE_ENHANCEMENT);
                Assert.Equal(new[] { nParameter, bDIS ? 1u : 0u }, new[] { sent.m_nParameter, sent.m_bDISEnable });
            }
        }

        [Fact]
        public void ExternalAuxAndHeatmapCarryTheDeviceAnswer()
        {
            xns_external_control_unit* pUnits = (xns_external_control_unit*)Marshal.AllocHGlobal(sizeof(xns_external_control_unit) * 2);
            pUnits[0] = new xns_external_control_unit { m_nIndex = 1, m_nType = 7 };
            pUnits[1] = new xns_external_control_unit { m_nIndex = 2, m_nType = 7, m_nStatus = 1 };
            // The answer writes a two-unit list into the struct the request's data pointer points
            // at.
            f.Device.Answer(XnsCmd.XNS_REQ_EXTERNAL_AUX_GET_INFO, pReq => { *(xns_external_control_list*)pReq->m_pData = new xns_external_control_list { m_nCount = 2, m_pData = pUnits }; return 0; });
            Request(REQ_TYPE.EXTERNAL_AUX_GET_INFO, new ExtAuxCtrl { Uuid = m_Camera.Uuid });
            ExtAuxCtrl list = (ExtAuxCtrl)f.Host.WaitResponse(REQ_TYPE.EXTERNAL_AUX_GET_INFO).m_lstData[0];
            Assert.Equal(new uint[] { 1, 2 }, list.m_lstItem.ConvertAll(i => i.m_nIndex).ToArray());
            Assert.Equal(1u, list.m_lstItem[1].m_nStatus);

            // The device switches the asked unit on and answers its new status.
            f.Device.Answer(XnsCmd.XNS_REQ_EXTERNAL_AUX_CONTROL, pReq => { ((xns_external_control_unit*)pReq->m_pData)->m_nStatus = 1; return XnsErr.E_XNS_OK; });
            ExtAuxCtrl ctrl = new ExtAuxCtrl { Uuid = m_Camera.Uuid };
            ctrl.m_lstItem.Add(new ExtAuxCtrl.ListItem { m_nIndex = 1, m_nType = 7, m_nStatus = 0 });
            Request(REQ_TYPE.EXTERNAL_AUX_CONTROL, ctrl);
            Assert.Equal(RES_CODE.NOERR, f.Host.WaitResponse(REQ_TYPE.EXTERNAL_AUX_CONTROL).m_nResCode);
            // The device's new status is written back into the request's own item, so the object
            // sent by the test is updated in place.
            Assert.Equal(1u, ctrl.m_lstItem[0].m_nStatus);

            f.Device.Answer(XnsCmd.XNS_REQ_HEATMAP_GRID, pReq => { *(xns_heatmap_grid_tag*)pReq->m_pData = new xns_heatmap_grid_tag { m_nGridWidth = 32, m_nGridHeight = 18 }; return 0; });
            HeatmapGrid grid = new HeatmapGrid { Uuid = m_Camera.Uuid };
            Request(REQ_TYPE.HEATMAP_GRID, grid);
            Assert.Equal(RES_CODE.NOERR, f.Host.WaitResponse(REQ_TYPE.HEATMAP_GRID).m_nResCode);
            // The grid size is likewise written back into the object the test sent.
            Assert.Equal(new uint[] { 32, 18 }, new[] { grid.m_nGridWidth, grid.m_nGridHeight });
        }

        [Fact]
        public void ProgressAnswersReachTheHostAsCopiesUntilTheFinalAnswer()
        {
            // Import and export expect the progress code as mapped by XnsErr2ResCode, while
            // SW_UPLOAD expects ERPROGRES.
            RES_CODE nMapped = DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_PROGRESS);
            var cmds = new (REQ_TYPE, int, BaseObj, RES_CODE)[] { (REQ_TYPE.CONFIG_IMPORT, XnsCmd.XNS_REQ_CONFIG_IMPORT, new CfgImport(), nMapped),
                (REQ_TYPE.CONFIG_EXPORT, XnsCmd.XNS_REQ_CONFIG_EXPORT, new CfgExport(), nMapped), (REQ_TYPE.SW_UPLOAD, XnsCmd.XNS_REQ_SW_UPLOAD, new SwUpgrade(), RES_CODE.ERPROGRES) };
            // The three SDK structs share one layout: OID, progress.
            xns_sw_upload* pFinal = TestDevice.New(new xns_sw_upload { m_nProgress = 100 });
            // Progress runs past the time-out: each answer renews the pending request's time.
            f.Center.XNS_RESPONSE_TIME_OUT = 500;
            // The finally block sets the time-out back to 20000 so later tests are unaffected even
            // when an assertion fails.
            try
            {
                foreach (var (cmd, nXnsCmd, data, progress) in cmds)
                {
                    // The answer sends nothing at once; a thread raises four progress answers 200
                    // ms apart, which is 800 ms in all and longer than the 500 ms time-out, and
                    // then a final success carrying pFinal.
                    f.Device.Answer(nXnsCmd, pReq =>
                    {
                        // The thread works on a copy of the request struct, not through pReq,
                        // after the callback has returned.
                        xns_request_tag answer = *pReq;
                        new Thread(() =>
                        {
                            answer.m_nErrCode = XnsErr.E_XNS_PROGRESS;
                            for (int i = 0; i < 4; i++) { Thread.Sleep(200); XnsSdk.RaiseResponse(answer); }
                            answer.m_nErrCode = XnsErr.E_XNS_OK;
                            answer.m_pData = pFinal;
                            XnsSdk.RaiseResponse(answer);
                        }).Start();
                        return XnsSdk.ANSWER_LATER;
                    });
                    data.Uuid = m_Nvr.Uuid;
                    RequestObj ReqObj = Request(cmd, data);

                    // The first progress response is a copy of the request, not the original
                    // object.
                    RequestObj first = f.Host.WaitResponse(cmd);
                    Assert.Equal(progress, first.m_nResCode);
                    Assert.NotSame(ReqObj, first);

                    // Only the final, non-progress response is the original request, and its data
                    // now holds the progress of 100; the field is read by reflection because the
                    // three data types share its name.
                    RequestObj last = f.Host.Wait(f.Host.Responses, r => r.m_nCommand == cmd && r.m_nResCode != progress);
                    Assert.Same(ReqObj, last);
                    Assert.Equal(RES_CODE.NOERR, last.m_nResCode);
                    Assert.Equal(100u, (uint)data.GetType().GetField("m_nProgress").GetValue(data));
                }
            }
            finally { f.Center.XNS_RESPONSE_TIME_OUT = 20000; }
        }

        /// <summary>
        /// Scripts a channel-info answer with an address, an ID, a password, and the given flags in
        /// entries 2 and 3, then returns the host's response.
        /// </summary>
        RequestObj NvrChannelInfo(uint nLiveFlags)
        {
            f.Device.Answer(XnsCmd.XNS_REQ_NVR_CHANNEL_INFO, pReq =>
            {
                xns_channel_info* pCh = (xns_channel_info*)pReq->m_pData;
                SetString(pCh->m_szAddresses, "192.168.0.64");
                SetString(pCh->m_szID, "admin");
                SetString(pCh->m_szPassword, "secret1");
                pCh->m_anFlags[2] = nLiveFlags;
                pCh->m_anFlags[3] = nLiveFlags;
                return XnsErr.E_XNS_OK;
            });
            Request(REQ_TYPE.NVR_CHANNEL_INFO, new MediaReq { Uuid = m_Camera.Uuid });
            return f.Host.WaitResponse(REQ_TYPE.NVR_CHANNEL_INFO);
        }

        [Fact]
        public void NvrChannelInfoFillsTheCameraAndTheFirstLiveProfile()
        {
            RequestObj ResObj = NvrChannelInfo(XnsDefine.XNS_CNXFLAG_LIVE);

            Assert.Equal(RES_CODE.NOERR, ResObj.m_nResCode);
            // With the live flag in entries 2 and 3, the expected profile is 3, and the second
            // data item is the camera object itself.
            Assert.Equal(3u, ((MediaReq)ResObj.m_lstData[0]).m_nProfile);
            Assert.Same(m_Camera, ResObj.m_lstData[1]);
            string strAddr;
            ushort nPort;
            m_Camera.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out strAddr, out nPort);
            Assert.Equal("192.168.0.64", strAddr);
            Assert.Equal("admin", m_Camera.NetInfo.m_strID);
            // The password is stored as the hyphenated hex of its StrongPW encryption, not as the
            // plain text.
            Assert.Equal(BitConverter.ToString(new StrongPW().EncryptPW("secret1")), m_Camera.NetInfo.m_strPassword);
        }

        [Fact]
        public void AnNvrChannelWithNoLiveProfileIsResourceUnavailable()
        {
            // With no live flags the response is RESOURCE_UNAVAILABLE and the profile stays 0.
            RequestObj ResObj = NvrChannelInfo(0);

            Assert.Equal(RES_CODE.RESOURCE_UNAVAILABLE, ResObj.m_nResCode);
            Assert.Equal(0u, ((MediaReq)ResObj.m_lstData[0]).m_nProfile);
        }
    }
}
