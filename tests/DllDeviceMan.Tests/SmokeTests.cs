using Xunit;

namespace DllDeviceMan.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Maps()
        {
            Assert.Equal(CommonLib.RES_CODE.DEVICE_BUSY, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_BUSY));
        }
    }
}
