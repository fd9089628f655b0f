/*
 * Pairs a request sequence id and command with its request object, stamped with the tick count at
 * creation.
 */
using System;

namespace DllDeviceMan
{
    public class XnsReqData
    {
        public UInt32 m_nSeqID;
        public UInt32 m_nXnsCmd;
        public CommonLib.RequestObj m_ReqObj;
        public UInt32 m_tRegTime;
        public XnsReqData()
        {
            m_nSeqID = 0;
            m_tRegTime = CommonLib.Win32API.GetTickCount();
        }
    }
}
