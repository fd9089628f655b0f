using System;
using System.Collections.Generic;

using CommonLib;
using CommonLib.Control;

namespace DllDeviceMan
{
    internal partial class DeviceCenter
    {
        public int Req_MediaOpen(RequestObj ReqObj) { throw new NotImplementedException("issue 5"); }
        public int Req_MediaClose(RequestObj ReqObj) { throw new NotImplementedException("issue 5"); }
        public unsafe int Evt_MediaEvent(xns_event_tag* pEvent) { throw new NotImplementedException("issue 5"); }
        public unsafe int Evt_VideoInfo(xns_event_tag* pEvent) { throw new NotImplementedException("issue 5"); }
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

        public unsafe int OnVideo(xns_frame_tag* pFrame) { throw new NotImplementedException("issue 5"); }
        public unsafe int OnAudio(xns_frame_tag* pFrame) { throw new NotImplementedException("issue 5"); }
        public unsafe int OnMetadata(xns_frame_tag* pFrame) { throw new NotImplementedException("issue 5"); }
    }
}
