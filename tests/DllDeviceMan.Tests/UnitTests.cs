/*
 * Unit tests that call DeviceCenter, DeviceSession and MediaSession directly and check their
 * results. Each test builds its own inputs, so no test depends on another or on the order they run
 * in. Two tests pin native byte buffers with fixed. One test writes real keys under
 * HKEY_LOCAL_MACHINE and removes them again when it finishes.
 */
using System;
using System.Text;

using CommonLib;
using Microsoft.Win32;
using Xunit;

namespace DllDeviceMan.Tests
{
    /// <summary>
    /// The rules the jobs rest on: SDK error mapping, OID comparison, native strings, the device
    /// registry check, search tokens and the video frame chain.
    /// </summary>
    public unsafe class UnitTests
    {
        [Fact]
        public void XnsErr2ResCodeMapsListedSharedNestedAndUnknownCodes()
        {
            // Each SDK error code is expected to map to one RES_CODE, and different SDK codes may
            // share the same result.
            Assert.Equal(RES_CODE.DEVICE_BUSY, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_BUSY));
            // The connect timeout and the general timeout both map to TIME_OUT, so a caller cannot
            // tell them apart from the result alone.
            Assert.Equal(RES_CODE.TIME_OUT, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_CONNECT_TIME_OUT));
            Assert.Equal(RES_CODE.TIME_OUT, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_TIME_OUT));
            Assert.Equal(RES_CODE.NOT_LOGIN_YET, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_NOT_LOGIN));
            Assert.Equal(RES_CODE.FW_SIZE_MISMATCH, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_FW_SIZE_MISMATCH));
            Assert.Equal(RES_CODE.DISK_FAIL_RSV_RECORDING, DeviceCenter.XnsErr2ResCode(XnsErr.E_XNS_DISKFAIL_RSV_RECORDING));
            // A code that is not listed falls through to OTHER_ERROR; it does not throw.
            Assert.Equal(RES_CODE.OTHER_ERROR, DeviceCenter.XnsErr2ResCode(0xFFFFFF));
        }

        [Fact]
        public void OidComparisonsSkipTheirBytesAndRejectOtherLengths()
        {
            // All three arrays are 10 bytes long. mac differs from a only at indices 1 to 6, and
            // dev differs from a only at index 7, so each comparison is expected to skip just its
            // own range.
            byte[] a = { 4, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            byte[] mac = { 4, 9, 9, 9, 9, 9, 9, 7, 8, 9 };
            byte[] dev = { 4, 1, 2, 3, 4, 5, 6, 0, 8, 9 };

            Assert.Equal(XnsErr.E_XNS_OK, DeviceCenter.CompareOID(a, (byte[])a.Clone()));
            Assert.Equal(-1, DeviceCenter.CompareOID(a, mac));
            Assert.Equal(XnsErr.E_XNS_OK, DeviceCenter.CompareOIDWithoutMAC(a, mac));
            Assert.Equal(-1, DeviceCenter.CompareOIDWithoutMAC(a, dev));
            Assert.Equal(XnsErr.E_XNS_OK, DeviceCenter.CompareOIDWithOutDevice(a, dev));
            // A length other than 10 on either side gives -1 even when the shared bytes match.
            Assert.Equal(-1, DeviceCenter.CompareOID(a, new byte[9]));
            // The pointer overloads are expected to give the same results as the array overloads;
            // the array is pinned only inside this block.
            fixed (byte* p = mac)
            {
                Assert.Equal(XnsErr.E_XNS_OK, DeviceCenter.CompareOIDWithoutMAC(a, p));
                Assert.Equal(-1, DeviceCenter.CompareOID(new byte[11], p));
            }
        }

        [Fact]
        public void ConvertCharToStringReadsUpToTheTerminator()
        {
            string str = null;
            // Reading stops at the first zero byte, so the 0x43 after it never appears in the
            // result.
            fixed (byte* p = new byte[] { 0x41, 0x42, 0, 0x43 })
                DeviceCenter.ConvertCharToString((sbyte*)p, ref str, Encoding.UTF8);
            Assert.Equal("AB", str);

            // The overload without an encoding is given a buffer that starts with its terminator,
            // and it writes an empty string, not null, through ref.
            fixed (byte* p = new byte[] { 0 })
                DeviceCenter.ConvertCharToString((sbyte*)p, ref str);
            Assert.Equal("", str);
        }

        [Fact]
        public void CheckDeviceSupportedReadsTheVendorModelDeviceId()
        {
            // Mono keeps registry key names in lower case, so the models are named that way.
            string strVendor = "TestVendor" + Guid.NewGuid().ToString("N");
            // The vendor name comes from a new GUID, so each run writes to its own key. The
            // finally block removes the whole tree even when an assertion fails.
            string strPath = "SOFTWARE\\Quavilor\\Velnelor\\TSM-2100\\XNS\\Vendor\\" + strVendor;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strPath))
            {
                using (RegistryKey model = key.CreateSubKey("cam-100")) model.SetValue("Device ID", 7, RegistryValueKind.DWord);
                using (RegistryKey model = key.CreateSubKey("cam-000")) model.SetValue("Device ID", 0, RegistryValueKind.DWord);
            }
            try
            {
                Assert.True(DeviceCenter.CheckDeviceSupported(strVendor, "cam-100"));
                // A model that exists but has a Device ID of 0 counts as unsupported.
                Assert.False(DeviceCenter.CheckDeviceSupported(strVendor, "cam-000"));
                Assert.False(DeviceCenter.CheckDeviceSupported(strVendor + "X", "cam-100"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(strPath);
            }
        }

        [Fact]
        public void SearchTokensAreFoundByConnectionAndSession()
        {
            DeviceSession sess = new DeviceSession(5, null, Guid.NewGuid(), "10.0.0.9", 4520);
            // The base token is the one whose connection ID equals the first constructor argument,
            // 5. Deleting it makes the base empty again, while token 6 stays findable.
            Assert.True(sess.IsEmptyBaseSearchToken());

            sess.AddSearchToken(new SearchToken(5, 100));
            sess.AddSearchToken(new SearchToken(6, 200));
            Assert.False(sess.IsEmptyBaseSearchToken());
            Assert.Equal(6u, sess.GetSearchTokenBySessID(200).m_nCnxID);
            Assert.Null(sess.GetSearchTokenBySessID(300));

            sess.DeleteSearchToken(5);
            Assert.True(sess.IsEmptyBaseSearchToken());
            Assert.Equal(200u, sess.GetSearchToken(6).m_nSessID);
        }

        [Fact]
        public void IsValidFrameSequenceFollowsTheChainFromIdr()
        {
            MediaSession sess = new MediaSession();
            ushort IDR = (ushort)VIDEO_FRM.FRAME_TYPE_IDR, P = (ushort)VIDEO_FRM.FRAME_TYPE_P;

            // An IDR at 10 starts a chain and P at 11 extends it. P at 13 skips 12 and is
            // rejected, and P at 14 is rejected as well.
            Assert.True(sess.IsValidFrameSequence(IDR, 30, 0, 10));
            Assert.True(sess.IsValidFrameSequence(P, 30, 0, 11));
            Assert.False(sess.IsValidFrameSequence(P, 30, 0, 13));
            Assert.False(sess.IsValidFrameSequence(P, 30, 0, 14));
            // A new IDR at 0xFFFFFFFF restarts the chain, and P at 0 is accepted because the uint
            // sequence wraps around.
            Assert.True(sess.IsValidFrameSequence(IDR, 30, 0, 0xFFFFFFFF));
            Assert.True(sess.IsValidFrameSequence(P, 30, 0, 0));
        }
    }
}
