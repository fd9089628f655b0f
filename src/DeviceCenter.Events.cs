using System;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;

namespace DllDeviceMan
{
    internal partial class DeviceCenter
    {
        public unsafe int ParseObjectList(Guid uuidDevice, NetworkInfo netInfo, xns_objects_tag* pXnsObjs, ref System.Collections.Generic.List<BaseObj> lstObject, int nOption, ref int autoCreateUnit) { throw new NotImplementedException("issue 4"); }
        public bool IsNvrOrDvr(BaseUnit unit) { throw new NotImplementedException("issue 4"); }
        public unsafe int Evt_DeviceEvent(xns_event_tag* pEvent) { throw new NotImplementedException("issue 4"); }
        public unsafe int Evt_IVRuleInfo(xns_event_tag* pEvent) { throw new NotImplementedException("issue 4"); }
        public unsafe int Evt_AlarmOut(xns_event_tag* pEvent) { throw new NotImplementedException("issue 4"); }
        public unsafe int Evt_ConnectFail(xns_event_tag* pEvent) { throw new NotImplementedException("issue 4"); }
        public unsafe int Evt_DeviceAutoScan(xns_event_tag* pEvent) { throw new NotImplementedException("issue 4"); }
        public unsafe int Evt_CallbackEvent(xns_event_tag* pEvent) { throw new NotImplementedException("issue 4"); }
    }
}
