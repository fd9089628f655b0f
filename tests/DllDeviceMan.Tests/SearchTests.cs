/*
 * Tests search authority, client logout, the search calendar, motion grid and motion records, and
 * POS search and cancel against a scripted device. Requests go from the host through DeviceMan,
 * and the test then checks the host's answer, the SDK requests the device recorded, and the search
 * tokens on the device session. The first authority grant for a device reuses the session's base
 * connection. Later grants open connections of their own, and a refusal or release closes them.
 * Each constructor clears the host's lists and the device's request log, so LastRequest and Sent
 * only see this test's traffic. It also sets the recorder's time-zone bias that the time
 * assertions depend on.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using Xunit;

namespace DllDeviceMan.Tests
{
    // Search authority, client logout, calendar, motion and POS searches, host to device and back.
    public unsafe class SearchTests : IClassFixture<DeviceManFixture>
    {
        /// <summary>
        /// Short names for the two search subtypes, grant and release, and the two SDK commands the
        /// authority tests check.
        /// </summary>
        const SUB_REQ_TYPE AUTH = SUB_REQ_TYPE.SEARCH_AUTH, RELEASE = SUB_REQ_TYPE.SEARCH_AUTH_RELEASE;
        const int SEARCH_AUTH = XnsCmd.XNS_REQ_SEARCH_AUTHORITY, DISCONNECT = XnsCmd.XNS_REQ_DISCONNECT;
        readonly DeviceManFixture f;

        public SearchTests(DeviceManFixture fixture)
        {
            f = fixture;
            f.Host.Clear();
            // The request log is shared with the device's answer thread, so it is cleared under
            // the same lock that OnRequest takes.
            lock (f.Device.Requests) { f.Device.Requests.Clear(); }
            // A bias of 540 minutes puts the recorder at UTC+9, which the motion and POS times
            // below assume.
            f.Recorder.m_TimeZone.m_nBias = 540;
            if (Sess(f.Recorder) == null)
                f.Connect(f.Recorder);
        }

        DeviceSession Sess(BaseUnit device) { return f.Center.GetDeviceSession(device.Uuid); }
        /// <summary>
        /// Finds the search token that the given client session ID holds on the device's session;
        /// it is null when that session holds none.
        /// </summary>
        SearchToken Token(BaseUnit device, uint nSessID) { return Sess(device).GetSearchTokenBySessID(nSessID); }
        uint BaseCnx { get { return Sess(f.Recorder).m_nCnxID; } }
        /// <summary>
        /// The connection ID of the most recent SEARCH_AUTHORITY request, which shows whether a
        /// grant or release went out on the base connection or on a connection of its own.
        /// </summary>
        uint LastAuthCnx { get { return f.Device.LastRequest(SEARCH_AUTH).Value.m_nCnxID; } }

        RES_CODE Search(BaseUnit device, SUB_REQ_TYPE sub, uint nSessID)
        {
            // A search request for one device under a client session ID; the session ID decides
            // which token is granted or released.
            RequestObj ReqObj = new RequestObj(REQ_TYPE.SEARCH, sub) { m_nSessID = nSessID };
            ReqObj.m_lstData.Add(new SearchAuthority { Uuid = device.Uuid });
            f.Man.Request(ReqObj);
            // The response is matched on both command and session ID, so answers for another
            // session are not taken by mistake.
            return f.Host.Wait(f.Host.Responses, r => r.m_nCommand == REQ_TYPE.SEARCH && r.m_nSessID == nSessID).m_nResCode;
        }

        RES_CODE Send(REQ_TYPE cmd, BaseObj data)
        {
            RequestObj ReqObj = new RequestObj(cmd);
            ReqObj.m_lstData.Add(data);
            f.Man.Request(ReqObj);
            return f.Host.WaitResponse(cmd).m_nResCode;
        }

        bool Sent(int nCmd, uint nCnxID, int nTimeout = 3000)
        {
            // Polls the request log every 10 ms, up to nTimeout/10 times; the default of 3000
            // gives about 300 checks over roughly three seconds. It returns true as soon as a
            // request with that command and connection ID appears.
            for (int i = 0; i < nTimeout / 10; i++, Thread.Sleep(10))
                lock (f.Device.Requests) { if (f.Device.Requests.Exists(r => r.m_nCommand == nCmd && r.m_nCnxID == nCnxID)) return true; }
            return false;
        }

        /// <summary>
        /// Lays the structs out back to back in one unmanaged block; item i starts at i times the
        /// marshalled size, the form an array pointer in an SDK result takes.
        /// </summary>
        static IntPtr Native<T>(params T[] items) where T : struct
        {
            int n = Marshal.SizeOf(typeof(T));
            IntPtr p = Marshal.AllocHGlobal(n * items.Length);
            for (int i = 0; i < items.Length; i++)
                Marshal.StructureToPtr(items[i], p + i * n, false);
            return p;
        }

        /// <summary>
        /// Renders day and time only, which is enough to show that the time-zone shift moved the
        /// date.
        /// </summary>
        static string Time(SYSTEM_TIME st) { return string.Format("{0} {1:00}:{2:00}:{3:00}", st.wDay, st.wHour, st.wMinute, st.wSecond); }

        [Fact]
        public void SearchAuthTakesTheBaseTokenThenNewConnectionsAndARefusalOrReleaseClosesThem()
        {
            int nErr = XnsErr.E_XNS_OK;
            // The answer reads nErr when each request arrives, so changing nErr below changes what
            // the device returns to later requests.
            f.Device.Answer(SEARCH_AUTH, pReq => nErr);

            Assert.Equal(RES_CODE.NOERR, Search(f.Recorder, AUTH, 1));
            // The first grant for the recorder goes out on the base connection, and the token
            // records that connection and holds authority.
            Assert.Equal(BaseCnx, LastAuthCnx);
            Assert.True(Token(f.Recorder, 1).m_nCnxID == BaseCnx && Token(f.Recorder, 1).m_bAuthority);

            Assert.Equal(RES_CODE.NOERR, Search(f.Recorder, AUTH, 2));
            uint nCnx2 = LastAuthCnx;
            // A second client session gets a connection of its own, recorded in its token.
            Assert.True(nCnx2 != BaseCnx && nCnx2 == Token(f.Recorder, 2).m_nCnxID);

            // Refused: the token goes and its own connection is closed.
            nErr = XnsErr.E_XNS_AUTHORITY_NOT_ENOUGH;
            Assert.Equal(RES_CODE.AUTHORIZATION_DENIED, Search(f.Recorder, AUTH, 3));
            // The refused grant went out on a new connection, and a DISCONNECT for that connection
            // must follow.
            Assert.True(LastAuthCnx != BaseCnx && Sent(DISCONNECT, LastAuthCnx));
            Assert.Null(Token(f.Recorder, 3));

            nErr = XnsErr.E_XNS_OK;
            Assert.Equal(RES_CODE.NOERR, Search(f.Recorder, RELEASE, 2));
            // Releasing session 2 sends SEARCH_AUTHORITY on that session's own connection, then
            // drops its token and closes the connection.
            Assert.Equal(nCnx2, LastAuthCnx);
            Assert.Null(Token(f.Recorder, 2));
            Assert.True(Sent(DISCONNECT, nCnx2));

            // The base token is released on the device's connection, which stays open.
            Assert.Equal(RES_CODE.NOERR, Search(f.Recorder, RELEASE, 1));
            Assert.Equal(BaseCnx, LastAuthCnx);
            Assert.True(Sess(f.Recorder).IsEmptyBaseSearchToken());
            // The base connection is the device's login, so no DISCONNECT for it may appear within
            // 500 ms.
            Assert.False(Sent(DISCONNECT, BaseCnx, 500));
        }

        [Fact]
        public void AGrantForADeviceWithNoSessionIsNotLoggedIn()
        {
            Recorder other = f.AddDevice("01000000000000000064", "10.0.0.64", 4520, RECORDER_TYPE.NONE);

            Assert.Equal(RES_CODE.NOT_LOGIN_YET, Search(other, AUTH, 5));
            // With no session, the grant is refused before any SEARCH_AUTHORITY reaches the
            // device.
            Assert.Null(f.Device.LastRequest(SEARCH_AUTH));
        }

        [Fact]
        public void AReleaseForAClientSessionWithNoTokenPassesTheAnswerOn()
        {
            f.Device.Answer(SEARCH_AUTH, pReq => XnsErr.E_XNS_OK);
            // The token count before the release lets the test show that a release with no token
            // removes nothing.
            int nTokens = Sess(f.Recorder).m_lstSearchToken.Count;

            // Session 9 holds no token, yet the release still goes to the device on the base
            // connection and its answer reaches the host.
            Assert.Equal(RES_CODE.NOERR, Search(f.Recorder, RELEASE, 9));
            Assert.Equal(BaseCnx, LastAuthCnx);
            Assert.Equal(nTokens, Sess(f.Recorder).m_lstSearchToken.Count);
        }

        [Fact]
        public void LogoutReleasesEveryTokenOfTheClientSessionThenAnswers()
        {
            Recorder other = f.AddDevice("01000000000000000062", "10.0.0.62", 4520, RECORDER_TYPE.NONE);
            f.Connect(other);
            f.Device.Answer(SEARCH_AUTH, pReq => XnsErr.E_XNS_OK);
            Search(f.Recorder, AUTH, 7);
            Search(other, AUTH, 7);
            Search(f.Recorder, AUTH, 8);
            uint nCnx1 = Token(f.Recorder, 7).m_nCnxID, nCnx2 = Token(other, 7).m_nCnxID;
            // The log is cleared after the grants, so Sent only sees the releases the logout
            // sends.
            lock (f.Device.Requests) { f.Device.Requests.Clear(); }

            f.Man.Request(new RequestObj(REQ_TYPE.LOGOUT) { m_nSessID = 7 });

            Assert.NotNull(f.Host.WaitResponse(REQ_TYPE.LOGOUT));
            // The logout releases session 7's token on each device, each on its own connection,
            // before the LOGOUT answer.
            Assert.True(Sent(SEARCH_AUTH, nCnx1) && Sent(SEARCH_AUTH, nCnx2));
            Assert.Null(Token(f.Recorder, 7));
            Assert.Null(Token(other, 7));
            // Session 8 is a different client session, so its token survives the logout.
            Assert.NotNull(Token(f.Recorder, 8));

            // Releases session 8's token so later tests in the class start without it.
            Search(f.Recorder, RELEASE, 8);
        }

        [Fact]
        public void SearchCalendarTurnsTheDayBitmaskIntoTheCalendarAndMapsAnSdkError()
        {
            // The device writes the day bitmask 0x40000005, whose bits 0, 2 and 30 are set; the
            // calendar shows this as days 1, 3 and 31, indexes 0, 2 and 30.
            f.Device.Answer(XnsCmd.XNS_REQ_SEARCH_CALENDAR, pReq => { ((xns_search_query_tag*)pReq->m_pData)->m_Query.m_nDay = 0x40000005; return XnsErr.E_XNS_OK; });
            SearchTime time = new SearchTime { Uuid = f.Recorder.Uuid };

            Assert.Equal(RES_CODE.NOERR, Send(REQ_TYPE.SEARCH_CALENDAR, time));

            byte[] expected = new byte[31];
            expected[0] = expected[2] = expected[30] = 1;
            Assert.Equal(expected, time.m_aCalendar);

            // An SDK error is mapped; only NO_INFO disables the device.
            f.Device.Answer(XnsCmd.XNS_REQ_SEARCH_CALENDAR, pReq => XnsErr.E_XNS_BUSY);
            Assert.Equal(RES_CODE.DEVICE_BUSY, Send(REQ_TYPE.SEARCH_CALENDAR, time));
            // A BUSY error is mapped to DEVICE_BUSY and leaves the recorder enabled.
            Assert.False(f.Recorder.Disable);
        }

        [Fact]
        public void ACalendarWithNoCameraInfoDisablesAndDisconnectsTheDevice()
        {
            // A device of its own, as it ends disabled.
            Recorder device = f.AddDevice("01000000000000000063", "10.0.0.63", 4520, RECORDER_TYPE.NONE);
            f.Connect(device);
            Camera cam = f.AddUnit<Camera>(device, "04000000000000000631", CHANNEL_TYPE.CAMERA);
            f.Device.Answer(XnsCmd.XNS_REQ_SEARCH_CALENDAR, pReq => XnsErr.E_XNS_CAM_NO_INFO);

            // CAM_NO_INFO is mapped to NO_MEDIA_INFO and also disables the device.
            Assert.Equal(RES_CODE.NO_MEDIA_INFO, Send(REQ_TYPE.SEARCH_CALENDAR, new SearchTime { Uuid = device.Uuid }));

            // The UPDATE_OBJECT event that carries the device must also carry its camera, since
            // both are disabled together.
            EventObj evt = f.Host.Wait(f.Host.Events, e => e.m_nCommand == EVENT_TYPE.UPDATE_OBJECT && e.m_lstData.Contains(device));
            Assert.Contains(cam, evt.m_lstData);
            Assert.True(device.Disable && cam.Disable);
            // Disabling closes the device's session, so a DISCONNECT goes out on that session's
            // connection.
            Assert.True(Sent(DISCONNECT, Sess(device).m_nCnxID));
            Assert.NotNull(f.Host.WaitResponse(REQ_TYPE.DISABLE));
        }

        [Fact]
        public void MotionGridAndMotionRecordsComeBackForCamerasInTheRecordersZone()
        {
            Camera cam = f.AddUnit<Camera>(f.Recorder, "04000000000000000011", CHANNEL_TYPE.CAMERA);
            BaseChannel sensor = f.AddUnit<BaseChannel>(f.Recorder, "05000000000000000011", CHANNEL_TYPE.ALARM_IN);
            // The answer fills the grid result with a 16 by 12 grid whose cells come from a zeroed
            // buffer with two bytes set.
            f.Device.Answer(XnsCmd.XNS_REQ_SEARCH_MOTION_GRID, pReq =>
            {
                xns_motion_grid_tag* pGrid = (xns_motion_grid_tag*)pReq->m_pData;
                byte[] rows = new byte[XnsDefine.MAX_MOTION_GRID_ROW * XnsDefine.MAX_MOTION_GRID_COLUMN];
                // Byte 2 * MAX_MOTION_GRID_COLUMN + 5 is row 2, column 5; the assertion expects
                // the buffer's last byte at row 11, column 15.
                rows[2 * XnsDefine.MAX_MOTION_GRID_COLUMN + 5] = rows[rows.Length - 1] = 1;
                pGrid->m_nGridColumn = 16;
                pGrid->m_nGridRow = 12;
                pGrid->m_GridData = (xns_motion_grid_data_tag*)Marshal.AllocHGlobal(rows.Length);
                Marshal.Copy(rows, 0, (IntPtr)pGrid->m_GridData, rows.Length);
                return XnsErr.E_XNS_OK;
            });
            SearchMotionGrid grid = new SearchMotionGrid { Uuid = cam.Uuid };

            Assert.Equal(RES_CODE.NOERR, Send(REQ_TYPE.SEARCH_MOTION_GRID, grid));
            Assert.Equal(new uint[] { 16, 12 }, new[] { grid.m_nGridColumn, grid.m_nGridRow });
            // Cell [2,4] sits beside a set cell and must stay 0, showing that rows and columns
            // were not shifted.
            Assert.Equal(new byte[] { 1, 1, 0 }, new[] { grid.m_ucGrid[2, 5], grid.m_ucGrid[11, 15], grid.m_ucGrid[2, 4] });

            // The recorder is at UTC+9; the alarm input's ranges are dropped.
            f.Device.Answer(XnsCmd.XNS_REQ_SEARCH_MOTION, pReq =>
            {
                // One result is for the camera and one for the alarm input, and both share the
                // same two time ranges; the camera's two ranges are the only ones expected back.
                xns_result_camera_tag camRes = new xns_result_camera_tag { m_nCount = 2 }, sensorRes = new xns_result_camera_tag { m_nCount = 1 };
                TestDevice.SetOID(camRes.m_btOID, cam.OID);
                TestDevice.SetOID(sensorRes.m_btOID, sensor.OID);
                camRes.m_pTimeLine = sensorRes.m_pTimeLine = (void*)Native(new xns_timeline_tag { m_nStartTime = 1700000000, m_nEndTime = 1700000600 },
                                                                           new xns_timeline_tag { m_nStartTime = 1700003600, m_nEndTime = 1700004000 });
                // The day result is allocated here and placed in m_pData, so DeviceMan reads it
                // from the request after the answer returns.
                pReq->m_pData = TestDevice.New(new xns_result_day_tag { m_nCount = 2, m_pResultCamera = (void*)Native(camRes, sensorRes) });
                return XnsErr.E_XNS_OK;
            });
            SearchMotion motion = new SearchMotion { Uuid = cam.Uuid };

            Assert.Equal(RES_CODE.NOERR, Send(REQ_TYPE.SEARCH_MOTION, motion));
            // The alarm input's ranges are left out, so only the camera's two remain.
            Assert.Equal(2, motion.m_lstRecData.Count);
            Assert.Equal("15 07:13:20", Time(motion.m_lstRecData[0].m_tStart)); // 1700000000 is Nov 14 22:13:20 UTC
            // 1700004000 is 1700000000 plus 4000 s, which is 23:20:00 UTC on Nov 14; plus 9 hours
            // gives 08:20:00 on the 15th.
            Assert.Equal("15 08:20:00", Time(motion.m_lstRecData[1].m_tEnd));
        }

        [Fact]
        public void PosSearchPagesReachTheHostUntilTheSearchAnswersAndPosCancel()
        {
            Camera cam = f.AddUnit<Camera>(f.Recorder, "04000000000000000012", CHANNEL_TYPE.CAMERA);
            BaseChannel epos = f.AddUnit<BaseChannel>(f.Recorder, "0E000000000000000011", CHANNEL_TYPE.NONE);
            // The event time 1700000000 converts at UTC+9 to 15 07:13:20, as in the motion test.
            xns_pos_info_tag pos = new xns_pos_info_tag { m_nAssociateCount = 1, m_pAssociateOTID = (byte*)Marshal.AllocHGlobal(10), m_tEventTime = 1700000000 };
            TestDevice.SetOID(pos.m_pAssociateOTID, cam.OID);
            TestDevice.SetOID(pos.m_btOID, epos.OID);
            // The text carries a 0x05 byte between item and price; the host is expected to receive
            // a pipe in its place.
            byte[] text = Encoding.ASCII.GetBytes("COLA\x05" + "1.50");
            Marshal.Copy(text, 0, (IntPtr)pos.m_szText, text.Length);
            // One page holding one POS record, raised twice below on the connection of the search
            // request.
            IntPtr pPage = (IntPtr)TestDevice.New(new xns_search_result_pos_tag { m_nTotalCount = 1, m_nCount = 1, m_pPosInfo = TestDevice.New(pos) });

            // The device raises two pages, then answers.
            f.Device.Answer(XnsCmd.XNS_CMD_SEARCH_POS, pReq =>
            {
                TestDevice.RaiseEvent(XnsCmd.XNS_EVT_POS_RESULT, pReq->m_nCnxID, (void*)pPage);
                TestDevice.RaiseEvent(XnsCmd.XNS_EVT_POS_RESULT, pReq->m_nCnxID, (void*)pPage);
                // Both pages are raised before the response, so both reach the host as progress
                // answers before the search ends; ANSWER_LATER stops a second answer from the
                // handler's return value.
                XnsSdk.RaiseResponse(*pReq);
                return XnsSdk.ANSWER_LATER;
            });
            RequestObj ReqObj = new RequestObj(REQ_TYPE.POS_SEARCH);
            ReqObj.m_lstData.Add(new PosSearchQuery { Uuid = f.Recorder.Uuid });
            f.Man.Request(ReqObj);

            // The final answer is the request object itself, matched by reference so it is not
            // confused with the page answers.
            Assert.Equal(RES_CODE.NOERR, f.Host.Wait(f.Host.Responses, r => r == ReqObj).m_nResCode);
            // Each page arrives as a POS_SEARCH response with ERPROGRES, and there are exactly
            // two.
            lock (f.Host) Assert.Equal(2, f.Host.Responses.FindAll(r => r.m_nCommand == REQ_TYPE.POS_SEARCH && r.m_nResCode == RES_CODE.ERPROGRES).Count);
            // Takes one of the page answers to check how the POS record was converted.
            RequestObj page = f.Host.WaitResponse(REQ_TYPE.POS_SEARCH);
            PosSearchResult.PosInfo info = ((PosSearchResult)page.m_lstData[0]).m_lstPosInfo[0];
            Assert.Equal(new[] { cam.Uuid }, info.m_lstCamUuid);
            Assert.Equal(epos.Uuid, info.m_nEposUuid);
            Assert.Equal("COLA|1.50", info.m_strText);
            Assert.Equal("15 07:13:20", Time(info.m_tEventTime));
            f.Host.Clear();

            // The answer ended the search: a late page reaches no one.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_POS_RESULT, BaseCnx, (void*)pPage);
            Assert.Null(f.Host.WaitResponse(REQ_TYPE.POS_SEARCH, 1000));

            f.Device.Answer(XnsCmd.XNS_REQ_POS_CANCEL, pReq => XnsErr.E_XNS_OK);
            Assert.Equal(RES_CODE.NOERR, Send(REQ_TYPE.POS_CANCEL, new PosSearchQuery { Uuid = f.Recorder.Uuid }));
            // The cancel goes to the device on the recorder's base connection.
            Assert.True(Sent(XnsCmd.XNS_REQ_POS_CANCEL, BaseCnx));
        }
    }
}
