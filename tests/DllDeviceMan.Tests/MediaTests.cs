/*
 * Tests the live-media path. A MEDIA_OPEN request goes to the device as XNS_REQ_MEDIA_OPEN and
 * adds a MediaSession keyed by the agent media ID, and frames raised through XnsSdk reach the host
 * only for open sessions. Media events and close requests remove sessions, and every close sends
 * XNS_REQ_MEDIA_CLOSE, which the constructor records in m_lstClosed. Counts reads OnTimer's log
 * line to learn how many frames were passed or skipped since the previous timer pass, using a
 * metadata frame as the sign that the raised frames were handled. MediaReleaseTests disposes a
 * fixture of its own to check that release closes every session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using Xunit;

namespace DllDeviceMan.Tests
{
    /// <summary>
    /// Live media: open, frames, media events, control, talk and close.
    /// </summary>
    public unsafe class MediaTests : IClassFixture<DeviceManFixture>
    {
        const string CameraOID = "04000000000000000101";
        readonly DeviceManFixture f;
        readonly Camera m_Camera;
        /// <summary>
        /// Media IDs the device was asked to close. They are written from the SDK thread, so they
        /// are read under lock.
        /// </summary>
        readonly List<uint> m_lstClosed = new List<uint>();

        public MediaTests(DeviceManFixture fixture)
        {
            f = fixture;
            f.Host.Clear();
            // The shared fixture keeps its session and camera across tests, so each is created
            // only once.
            if (f.Center.GetDeviceSession(f.Recorder.Uuid) == null)
                f.Connect(f.Recorder);
            m_Camera = (f.DataCenter.GetChannel(CameraOID) as Camera) ?? f.AddUnit<Camera>(f.Recorder, CameraOID, CHANNEL_TYPE.CAMERA);
            f.Device.Answer(XnsCmd.XNS_REQ_MEDIA_CLOSE, pReq =>
            {
                lock (m_lstClosed) { m_lstClosed.Add(((xns_media_tag*)pReq->m_pData)->m_nMediaID); }
                return XnsErr.E_XNS_OK;
            });
        }

        MediaCenter Media { get { return f.Center.m_MedCenter; } }

        /// <summary>
        /// m_nMediaID is fixed at 7. The session is keyed and checked by nAgentMID, for example 101
        /// in the open test.
        /// </summary>
        internal static MediaReq Req(BaseUnit device, BaseUnit camera, uint nAgentMID, uint nProfile)
        {
            MediaReq req = new MediaReq();
            req.ParentUuid = device.Uuid;
            req.Uuid = camera.Uuid;
            req.m_nMediaID = 7;
            req.m_nAgentMID = nAgentMID;
            req.m_nProfile = nProfile;
            req.m_nStreamType = STREAM_TYPE.LIVE;
            return req;
        }

        internal static RequestObj Send(DeviceManFixture fx, REQ_TYPE cmd, BaseObj data)
        {
            RequestObj ReqObj = new RequestObj(cmd);
            ReqObj.m_lstData.Add(data);
            fx.Man.Request(ReqObj);
            // Waits for the next response of that command type, not for this exact request object.
            return fx.Host.WaitResponse(cmd);
        }

        static xns_frame_tag Frame(uint nMediaID, VIDEO_FRM type, uint nSequence, params byte[] data)
        {
            xns_frame_tag frame = new xns_frame_tag();
            frame.m_nMediaID = nMediaID;
            frame.m_nFrameType = (ushort)type;
            frame.m_nSequence = nSequence;
            // 1000000000 s after the epoch, which with a bias of 540 gives the 2001-09-09 10:46:40
            // local time asserted later.
            frame.m_tTime = 1000000000;
            frame.m_nSize = (uint)data.Length;
            // Allocates at least one byte, so an empty frame still gets a valid pointer.
            frame.m_pData = (byte*)Marshal.AllocHGlobal(Math.Max(data.Length, 1));
            Marshal.Copy(data, 0, (IntPtr)frame.m_pData, data.Length);
            return frame;
        }

        /// <summary>
        /// Raises the frames, then a metadata frame of the open session nMarkerMID to know they are
        /// handled; returns OnTimer's log line of what they counted.
        /// </summary>
        string Counts(uint nMarkerMID, Action raise)
        {
            // A timer pass first, so the logged counts cover only the frames raised after it.
            Media.OnTimer(null);
            raise();
            XnsSdk.RaiseMetadata(Frame(nMarkerMID, 0, 0, 9));
            // The wait matches any METADATA frame, so it relies on the constructor's Host.Clear
            // having removed older ones.
            Assert.NotNull(f.Host.Wait(f.Host.Frames, fr => fr.m_nMediaType == MEDIA_TYPE.METADATA));

            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(TextWriter.Synchronized(log));
            // The second pass logs the counts, captured from standard error.
            try { Media.OnTimer(null); }
            finally { Console.SetError(stderr); }
            return log.ToString();
        }

        static void WaitFor(Func<bool> done)
        {
            // Waits up to about five seconds and returns without failing; callers assert
            // afterwards.
            for (int i = 0; i < 500 && !done(); i++)
                Thread.Sleep(10);
        }

        [Fact]
        public void MediaOpenAddsTheSessionAndReplacesOneWithTheSameMediaId()
        {
            byte[] btOID = new byte[10];
            xns_media_tag sent = new xns_media_tag();
            f.Device.Answer(XnsCmd.XNS_REQ_MEDIA_OPEN, pReq =>
            {
                // The struct and its OID bytes are copied inside the answer, while the request
                // pointer is still valid.
                sent = *(xns_media_tag*)pReq->m_pData;
                Marshal.Copy((IntPtr)((xns_media_tag*)pReq->m_pData)->m_btOID, btOID, 0, 10);
                return XnsErr.E_XNS_OK;
            });

            Assert.Equal(RES_CODE.NOERR, Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 101, 1)).m_nResCode);

            // The camera's OID reaches the device as 10 bytes.
            Assert.Equal(TestDevice.OID(CameraOID), btOID);
            Assert.Equal(101u, sent.m_nMediaID);
            Assert.Equal(1u, sent.m_nProfile);
            Assert.Equal((uint)STREAM_TYPE.LIVE, sent.m_nStreamType);
            // The session is keyed by the agent media ID 101 and holds the camera and the
            // recorder.
            MediaSession msa = Media.GetMediaSession(101);
            Assert.Equal(m_Camera.Uuid, msa.m_Uuid);
            Assert.Equal(f.Recorder.Uuid, msa.m_ComponentUuid);

            // The same media id again: the old stream is closed and the new session takes its place.
            Assert.Equal(RES_CODE.NOERR, Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 101, 2)).m_nResCode);

            // The earlier stream with ID 101 was closed through the SDK.
            lock (m_lstClosed) Assert.Contains(101u, m_lstClosed);
            Assert.Equal(2u, Media.GetMediaSession(101).m_nVideoProfile);

            // A device with no session, and one not in the data center: no media session is added.
            Recorder other = f.AddDevice("01000000000000000109", "10.0.0.109", 4520, RECORDER_TYPE.NONE);
            Camera cam = f.AddUnit<Camera>(other, "04000000000000000109", CHANNEL_TYPE.CAMERA);
            // A device that was added but never connected.
            Assert.Equal(RES_CODE.NOT_LOGIN_YET, Send(f, REQ_TYPE.MEDIA_OPEN, Req(other, cam, 108, 1)).m_nResCode);
            // Objects that are not in the data center.
            Assert.Equal(RES_CODE.NOT_LOGIN_YET, Send(f, REQ_TYPE.MEDIA_OPEN, Req(new Recorder(), new Camera(), 109, 1)).m_nResCode);
            Assert.Null(Media.GetMediaSession(108));
            // After the two failures, no further MEDIA_OPEN response is pending.
            Assert.Null(f.Host.WaitResponse(REQ_TYPE.MEDIA_OPEN, 500));
        }

        [Fact]
        public void FramesOfAnOpenSessionReachTheHostInItsTimeZoneAndAreCounted()
        {
            // A bias of 540, nine hours, on the frame time 2001-09-09 01:46:40 UTC gives 10:46:40.
            f.Recorder.m_TimeZone.m_nBias = 540;
            Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 102, 1));

            string log = Counts(102, () =>
            {
                XnsSdk.RaiseVideo(Frame(102, VIDEO_FRM.FRAME_TYPE_IDR, 10, 1, 2, 3));
                XnsSdk.RaiseVideo(Frame(102, VIDEO_FRM.FRAME_TYPE_P, 11, 4));
                XnsSdk.RaiseAudio(Frame(102, 0, 50, 5));
            });

            // Two video frames and one audio frame passed, and nothing was skipped.
            Assert.Contains("TV(2),TA(1),SkipV(0),SkipA(0)", log);
            // Sequences are renumbered from 0 per media type on the way to the host. Device
            // sequences 10 and 11 come out as 0 and 1, and audio 50 as 0.
            MediaFrame idr = f.Host.Wait(f.Host.Frames, fr => fr.m_nMediaType == MEDIA_TYPE.VIDEO && fr.m_nSequence == 0);
            Assert.Equal(m_Camera.Uuid, idr.Uuid);
            Assert.Equal(f.Recorder.Uuid, idr.ParentUuid);
            Assert.Equal(102u, idr.m_nMediaID);
            Assert.Equal((ushort)VIDEO_FRM.FRAME_TYPE_IDR, idr.m_nFrameType);
            Assert.Equal(new byte[] { 1, 2, 3 }, idr.m_btData);
            Assert.Equal(new DateTime(2001, 9, 9, 10, 46, 40), idr.m_tFrameTime);
            Assert.Equal((ushort)VIDEO_FRM.FRAME_TYPE_P, f.Host.Wait(f.Host.Frames, fr => fr.m_nMediaType == MEDIA_TYPE.VIDEO && fr.m_nSequence == 1).m_nFrameType);
            Assert.Equal(new byte[] { 5 }, f.Host.Wait(f.Host.Frames, fr => fr.m_nMediaType == MEDIA_TYPE.AUDIO && fr.m_nSequence == 0).m_btData);
        }

        [Fact]
        public void AFrameForAnUnknownMediaIdIsSkipped()
        {
            Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 103, 1));

            string log = Counts(103, () =>
            {
                // 999 has no media session, so each frame counts as skipped.
                XnsSdk.RaiseVideo(Frame(999, VIDEO_FRM.FRAME_TYPE_IDR, 1, 1));
                XnsSdk.RaiseAudio(Frame(999, 0, 1, 1));
            });

            Assert.Contains("TV(0),TA(0),SkipV(1),SkipA(1)", log);
            lock (f.Host) Assert.Empty(f.Host.Frames);
        }

        [Fact]
        public void APFrameAfterAGapIsSkipped()
        {
            Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 104, 1));

            string log = Counts(104, () =>
            {
                XnsSdk.RaiseVideo(Frame(104, VIDEO_FRM.FRAME_TYPE_IDR, 1, 1));
                // Sequence 3 after 1 leaves a gap, so this P frame is skipped and only the IDR
                // reaches the host.
                XnsSdk.RaiseVideo(Frame(104, VIDEO_FRM.FRAME_TYPE_P, 3, 1));
            });

            Assert.Contains("TV(1),TA(0),SkipV(1),SkipA(0)", log);
            lock (f.Host) Assert.Single(f.Host.Frames, fr => fr.m_nMediaType == MEDIA_TYPE.VIDEO);
        }

        [Fact]
        public void VideoInfoSetsTheFrameSizeAndAStoppedStreamIsReportedAndClosed()
        {
            Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 105, 1));
            MediaSession msa = Media.GetMediaSession(105);
            uint nCnxID = f.Center.GetDeviceSession(f.Recorder.Uuid).m_nCnxID;
            xns_video_info_tag info = new xns_video_info_tag { m_nMediaID = 105, m_nWidth = 1920, m_nHeight = 1080 };
            xns_media_event_tag stop = new xns_media_event_tag { m_nMediaID = 105, m_nEventType = XnsDefine.XNSE_MEDIA_STOP };

            // Video info then a stop event, both on the recorder's connection. The stop removes
            // the session and closes the stream.
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_VIDEO_INFO, nCnxID, TestDevice.New(info));
            TestDevice.RaiseEvent(XnsCmd.XNS_EVT_MEDIA_EVENT, nCnxID, TestDevice.New(stop));

            EventObj EvtObj = f.Host.WaitEvent(EVENT_TYPE.MEDIA_EVENT);
            Assert.Equal(m_Camera.Uuid, EvtObj.m_Uuid);
            Assert.Equal((int)XnsDefine.XNSE_MEDIA_STOP, EvtObj.m_nParam);
            // msa was taken before the stop, so its size can still be read after the removal.
            Assert.Equal(1920u, msa.m_nFrameWidth);
            Assert.Equal(1080u, msa.m_nFrameHeight);
            Assert.Null(Media.GetMediaSession(105));
            // The close request is sent asynchronously, so the test waits for it.
            WaitFor(() => { lock (m_lstClosed) return m_lstClosed.Contains(105); });
            lock (m_lstClosed) Assert.Contains(105u, m_lstClosed);
        }

        [Fact]
        public void MediaControlGetsTheControlIdAndTalkControlTheMappedResult()
        {
            // The device writes control ID 77 into the request, and it comes back in ctrl.
            f.Device.Answer(XnsCmd.XNS_REQ_MEDIA_CONTROL, pReq => { ((xns_media_control_tag*)pReq->m_pData)->m_nMediaControlID = 77; return XnsErr.E_XNS_OK; });
            List<uint> lstAction = new List<uint>();
            f.Device.Answer(XnsCmd.XNS_REQ_MEDIA_TALK_CONTROL, pReq => { lstAction.Add(((xns_talk_tag*)pReq->m_pData)->m_nAction); return XnsErr.E_XNS_BUSY; });
            MediaCtrl ctrl = new MediaCtrl { Uuid = m_Camera.Uuid, m_nMediaID = 106 };

            Assert.Equal(RES_CODE.NOERR, Send(f, REQ_TYPE.MEDIA_CONTROL, ctrl).m_nResCode);
            Assert.Equal(77u, ctrl.m_nMediaControlID);

            // E_XNS_BUSY comes back as DEVICE_BUSY.
            Assert.Equal(RES_CODE.DEVICE_BUSY, Send(f, REQ_TYPE.MEDIA_TALK_CONTROL, new MediaCtrl { Uuid = m_Camera.Uuid, m_nCommand = XnsErr.XNSE_TALK_ON }).m_nResCode);
            Send(f, REQ_TYPE.MEDIA_TALK_CONTROL, new MediaCtrl { Uuid = m_Camera.Uuid });
            // A talk request with no m_nCommand sends action 0.
            Assert.Equal(new uint[] { XnsErr.XNSE_TALK_ON, 0 }, lstAction);
        }

        [Fact]
        public void MetadataCloseKeepsTheSessionAndMediaCloseRemovesIt()
        {
            f.Device.Answer(XnsCmd.XNS_REQ_METADATA_CLOSE, pReq => XnsErr.E_XNS_BUSY);
            Send(f, REQ_TYPE.MEDIA_OPEN, Req(f.Recorder, m_Camera, 107, 1));

            Assert.Equal(RES_CODE.DEVICE_BUSY, Send(f, REQ_TYPE.METADATA_CLOSE, Req(f.Recorder, m_Camera, 107, 1)).m_nResCode);
            // The metadata close goes out on the recorder's connection ID.
            Assert.Equal(f.Center.GetDeviceSession(f.Recorder.Uuid).m_nCnxID, f.Device.LastRequest(XnsCmd.XNS_REQ_METADATA_CLOSE).Value.m_nCnxID);
            // Its failure leaves the media session in place.
            Assert.NotNull(Media.GetMediaSession(107));

            Assert.Equal(RES_CODE.NOERR, Send(f, REQ_TYPE.MEDIA_CLOSE, Req(f.Recorder, m_Camera, 107, 1)).m_nResCode);
            lock (m_lstClosed) Assert.Contains(107u, m_lstClosed);
            Assert.Null(Media.GetMediaSession(107));
        }

        [Fact]
        public void ClosingAnUnknownMediaIdFails()
        {
            // -1 for a media ID with no session.
            Assert.Equal(-1, Media.CloseMediaSession(4242));
        }
    }

    /// <summary>
    /// Uses a fixture of its own because Dispose releases the SDK.
    /// </summary>
    public class MediaReleaseTests
    {
        [Fact]
        public void DisposeClosesEveryMediaSessionThroughTheSdk()
        {
            DeviceManFixture fx = new DeviceManFixture();
            MediaCenter media = fx.Center.m_MedCenter;
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            try
            {
                uint nCnxID = fx.Connect(fx.Recorder);
                Camera camera = fx.AddUnit<Camera>(fx.Recorder, "04000000000000000102", CHANNEL_TYPE.CAMERA);
                MediaTests.Send(fx, REQ_TYPE.MEDIA_OPEN, MediaTests.Req(fx.Recorder, camera, 201, 1));
                MediaTests.Send(fx, REQ_TYPE.MEDIA_OPEN, MediaTests.Req(fx.Recorder, camera, 202, 2));
                // Two sessions, with agent IDs 201 and 202.
                Assert.Equal(2, media.m_dicMediaSess.Count);

                Console.SetError(TextWriter.Synchronized(log));
                // The timer is saved before Dispose and put back after it, so OnTimer runs against
                // a timer that Dispose has already disposed.
                Timer timer = media.m_Timer;
                fx.Dispose();
                Console.SetError(stderr);
                // A frame-count callback that runs while Release waits finds the timer disposed.
                media.m_Timer = timer;
                media.OnTimer(null);

                // The SDK logs each request as it is handed over, before the release drops its queue.
                string strClose = "XNS request cmd(" + XnsCmd.XNS_REQ_MEDIA_CLOSE + ") ";
                // Exactly one close request per session on that connection, counted in the SDK's
                // log lines.
                Assert.Equal(2, log.ToString().Split('\n').Count(l => l.Contains(strClose) && l.Contains("cnx(" + nCnxID + ")")));
                Assert.Empty(media.m_dicMediaSess);
            }
            finally
            {
                Console.SetError(stderr);
                // Disposing again in finally covers an assert that fails before the first Dispose.
                fx.Dispose();
            }
        }
    }
}
