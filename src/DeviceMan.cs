using System;

using CommonLib;
using DataCenterLib;

namespace DllDeviceMan
{
    /// <summary>
    /// The class the host calls: it hands over its channel data center and manager interface,
    /// sends requests through Request and gets responses and events back through that interface.
    /// </summary>
    public class DeviceMan : IDisposable
    {
        internal DeviceCenter m_DevCenter;

        public DeviceMan(MGDataCenter dc, CommonLib.IManager.IBaseMan IDevMan)
        {
            m_DevCenter = new DeviceCenter(dc, IDevMan);
        }

        /// <summary>
        /// Routes a host request to its handler by command; the answer comes back through the
        /// host's manager interface.
        /// </summary>
        public int Request(RequestObj ReqObj)
        {
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.CONNECT:
                    return m_DevCenter.Req_DeviceConnect(ReqObj);

                case REQ_TYPE.DISCONNECT:
                case REQ_TYPE.DISABLE:
                    return m_DevCenter.Req_DeviceDisConnect(ReqObj);

                case REQ_TYPE.EVENT_ON:
                    return m_DevCenter.Req_DeviceEventOn(ReqObj);

                case REQ_TYPE.LOGOUT:
                    return m_DevCenter.Req_LogOutSession(ReqObj);

                case REQ_TYPE.GET_SNMP:
                    return m_DevCenter.Req_GetSnmp(ReqObj);

                case REQ_TYPE.MS_CONFIG:
                    return m_DevCenter.Req_MediaServerConfig(ReqObj);

                case REQ_TYPE.SEARCH:
                    return m_DevCenter.Req_SearchAuthority(ReqObj);

                case REQ_TYPE.MEDIA_OPEN:
                    return m_DevCenter.Req_MediaOpen(ReqObj);

                case REQ_TYPE.MEDIA_CLOSE:
                case REQ_TYPE.METADATA_CLOSE:
                case REQ_TYPE.MEDIA_DELETE:
                    return m_DevCenter.Req_MediaClose(ReqObj);
            }

            return m_DevCenter.Req_DeviceControl(ReqObj);
        }

        public void Dispose()
        {
            if (m_DevCenter != null)
            {
                m_DevCenter.Dispose();
                m_DevCenter = null;
            }
        }
    }
}
