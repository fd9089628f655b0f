using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CommonLib;
using CommonLib.Control;
using LogLib;

namespace DllDeviceMan
{
    /// <summary>
    /// Live media: open and close requests, the media events, and MediaCenter's frame handlers.
    /// </summary>
    internal partial class DeviceCenter
    {
        /// <summary>
        /// The media session (data[0] MediaReq: ParentUuid the device, Uuid the camera) is added
        /// first when the device has a session, replacing one with the same media id, then the
        /// open is sent; its answer is the generic one.
        /// </summary>
        public int Req_MediaOpen(RequestObj ReqObj)
        {
            MediaReq MediaReqData = (MediaReq)ReqObj.m_lstData[0];

            if (GetDeviceSession(MediaReqData.ParentUuid) != null)
            {
                m_MedCenter.AddMediaSession(MediaReqData);
            }

            return SendXnsRequest(XnsCmd.XNS_REQ_MEDIA_OPEN, ReqObj);
        }

        /// <summary>
        /// Sent straight to the SDK, not queued: Release closes every media session after the
        /// request thread has stopped. MEDIA_CLOSE and MEDIA_DELETE close the stream,
        /// METADATA_CLOSE the metadata; the host's MEDIA_CLOSE also removes the media session.
        /// </summary>
        public int Req_MediaClose(RequestObj ReqObj)
        {
            uint nXnsCmd = (ReqObj.m_nCommand == REQ_TYPE.METADATA_CLOSE) ? (uint)XnsCmd.XNS_REQ_METADATA_CLOSE : (uint)XnsCmd.XNS_REQ_MEDIA_CLOSE;

            if (ReqObj.m_nCommand == REQ_TYPE.MEDIA_CLOSE)
            {
                MediaReq MediaReqData = (MediaReq)ReqObj.m_lstData[0];
                m_MedCenter.DeleteMediaSession(MediaReqData.m_nAgentMID, MediaReqData.m_nStreamType);
            }

            return SendXnsRequest(nXnsCmd, ReqObj);
        }

        /// <summary>
        /// Reports a media event to the host for the session's camera (m_nParam the event type,
        /// m_nParam2 the media id); a stopped stream closes the session first.
        /// </summary>
        public unsafe int Evt_MediaEvent(xns_event_tag* pEvent)
        {
            xns_media_event_tag* pInfo = (xns_media_event_tag*)pEvent->m_pData;
            MediaSession msa = m_MedCenter.GetMediaSession(pInfo->m_nMediaID);

            if (msa == null)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Evt_MediaEvent() - GetMediaSession({0}) == nullptr, EventType({1})", pInfo->m_nMediaID, pInfo->m_nEventType));
                return RET.ERR_RESOURCE;
            }

            EventObj EvtObj = new EventObj(EVENT_TYPE.MEDIA_EVENT);
            EvtObj.m_Uuid = msa.m_Uuid;
            EvtObj.m_ParentUuid = msa.m_ComponentUuid;
            EvtObj.m_nParam = (int)pInfo->m_nEventType;
            EvtObj.m_nParam2 = (int)pInfo->m_nMediaID;
            EvtObj.m_nResCode = XnsErr2ResCode((uint)pEvent->m_nErrCode);

            // Closed before the host hears of it, so a reopen with the same media id is kept.
            if (pInfo->m_nEventType == XnsDefine.XNSE_MEDIA_STOP)
            {
                m_MedCenter.CloseMediaSession(pInfo->m_nMediaID);
            }

            return m_IDevMan.OnEventEx(EvtObj);
        }

        public unsafe int Evt_VideoInfo(xns_event_tag* pEvent)
        {
            xns_video_info_tag* pInfo = (xns_video_info_tag*)pEvent->m_pData;
            MediaSession msa = m_MedCenter.GetMediaSession(pInfo->m_nMediaID);

            if (msa == null)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Evt_VideoInfo() - GetMediaSession({0}) == nullptr", pInfo->m_nMediaID));
                return RET.ERR_RESOURCE;
            }

            msa.m_nFrameWidth = pInfo->m_nWidth;
            msa.m_nFrameHeight = pInfo->m_nHeight;

            return XnsErr.E_XNS_OK;
        }
    }

    internal partial class MediaCenter
    {
        /// <summary>
        /// Closes every media session as CloseMediaSession does, stopping its stream on the device.
        /// </summary>
        public void DeleteAllMediaSession()
        {
            List<uint> lstMediaID;
            lock (m_dicMediaSess)
            {
                lstMediaID = new List<uint>(m_dicMediaSess.Keys);
            }

            foreach (uint nMediaID in lstMediaID)
            {
                CloseMediaSession(nMediaID);
            }
        }

        public MediaSession GetMediaSession(uint nVideoUID, STREAM_TYPE nType)
        {
            lock (m_dicMediaSess)
            {
                foreach (MediaSession msa in m_dicMediaSess.Values)
                {
                    if (msa.m_nMediaID == nVideoUID && msa.m_nStreamType == nType)
                        return msa;
                }
            }
            return null;
        }

        /// <summary>
        /// A video frame of an open session in sequence goes to the host with the session's own
        /// sequence number; any other is counted as skipped.
        /// </summary>
        public unsafe int OnVideo(xns_frame_tag* pFrame)
        {
            MediaSession msa = GetMediaSession(pFrame->m_nMediaID);
            if (msa == null)
            {
                m_nVideoSkipCnt++;
                return RET.ERR_RESOURCE;
            }

            if (msa.IsValidFrameSequence(pFrame->m_nFrameType, pFrame->m_nGOPSize, pFrame->m_nPGroupCount, pFrame->m_nSequence) != true)
            {
                m_nVideoSkipCnt++;
                return RET.ERR_PARAM_INVALID;
            }

            m_nVideoCnt++;
            return m_IDevMan.OnMedia(NewMediaFrame(msa, MEDIA_TYPE.VIDEO, msa.m_nVideoSequence++, pFrame));
        }

        public unsafe int OnAudio(xns_frame_tag* pFrame)
        {
            MediaSession msa = GetMediaSession(pFrame->m_nMediaID);
            if (msa == null)
            {
                m_nAudioSkipCnt++;
                return RET.ERR_RESOURCE;
            }

            m_nAudioCnt++;
            return m_IDevMan.OnMedia(NewMediaFrame(msa, MEDIA_TYPE.AUDIO, msa.m_nAudioSequence++, pFrame));
        }

        public unsafe int OnMetadata(xns_frame_tag* pFrame)
        {
            MediaSession msa = GetMediaSession(pFrame->m_nMediaID);
            if (msa == null)
            {
                return RET.ERR_RESOURCE;
            }

            return m_IDevMan.OnMedia(NewMediaFrame(msa, MEDIA_TYPE.METADATA, 0, pFrame));
        }

        /// <summary>
        /// The host's copy of a frame: the session's camera and device, the frame time in the
        /// session's time zone.
        /// </summary>
        protected unsafe MediaFrame NewMediaFrame(MediaSession msa, MEDIA_TYPE nMediaType, ushort nSequence, xns_frame_tag* pFrame)
        {
            MediaFrame frame = new MediaFrame();
            frame.Uuid = msa.m_Uuid;
            frame.ParentUuid = msa.m_ComponentUuid;
            frame.m_nMediaType = nMediaType;
            frame.m_nMediaID = msa.m_nMediaID;
            frame.m_nSequence = nSequence;
            frame.m_nFrameType = pFrame->m_nFrameType;
            frame.m_tFrameTime = msa.m_TzInfo.ConvertTimeTToDateTime((uint)pFrame->m_tTime);
            frame.m_btData = new byte[pFrame->m_nSize];
            Marshal.Copy((IntPtr)pFrame->m_pData, frame.m_btData, 0, (int)pFrame->m_nSize);
            return frame;
        }
    }
}
