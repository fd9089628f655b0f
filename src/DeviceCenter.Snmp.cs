using System;

namespace DllDeviceMan
{
    internal partial class DeviceCenter
    {
        public void Thread_GetSnmpInfo() { /* issue 8 */ }
    }
}
