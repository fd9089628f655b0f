using System;
using System.Collections.Generic;

using CommonLib;
using CommonLib.Channels;
using XmlLib;

namespace DllDeviceMan
{
    internal partial class DeviceCenter
    {
        public int Req_MediaServerConfig(RequestObj ReqObj) { throw new NotImplementedException("issue 7"); }
        public unsafe int Res_MediaServerConfig(xns_request_tag* pReq) { throw new NotImplementedException("issue 7"); }
        public unsafe int Evt_MediaServerConfig(xns_event_tag* pEvent) { throw new NotImplementedException("issue 7"); }
        public unsafe int Evt_RaidStatus(xns_event_tag* pEvent) { throw new NotImplementedException("issue 7"); }
        public int ParseObjectList(Guid uuidDevice, NetworkInfo netInfo, ObjectList objectList, ref List<BaseObj> lstObject, List<string> oidList, SUB_REQ_TYPE subReq) { throw new NotImplementedException("issue 7"); }
        public bool IsMonitoringDevice(BaseUnit unit) { throw new NotImplementedException("issue 7"); }
    }
}
