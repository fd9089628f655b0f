using System;

using CommonLib;

namespace DllDeviceMan
{
    internal partial class DeviceCenter
    {
        public int Req_SearchAuthority(RequestObj ReqObj) { throw new NotImplementedException("issue 6"); }
    }
}
