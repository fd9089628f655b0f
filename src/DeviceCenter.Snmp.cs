using System;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using LogLib;

namespace DllDeviceMan
{
    internal partial class DeviceCenter
    {
        /// <summary>
        /// Every SNMP_RESOURCE_MONITOR_TIME, asks each NVR/DVR under this gateway whose session is
        /// on for its SNMP data (answered in Res_GetSnmp). Any other device with a session is
        /// reported through Res_GetSnmpNoResponse; a device with no session is skipped.
        /// </summary>
        public void Thread_GetSnmpInfo()
        {
            RequestObj ReqObj = null;
            SnmpInfo SnmpInfo = null;
            BaseComponent device = null;

            while (m_bSnmpInfo == true)
            {
                try
                {
                    foreach (Guid uuid in GetDeviceUuidList())
                    {
                        if (GetDeviceSession(uuid) == null)
                            continue;

                        device = (BaseComponent)m_DataCenter.GetChannel(uuid);

                        ReqObj = new RequestObj(REQ_TYPE.Res_GetSnmp);
                        SnmpInfo = new SnmpInfo();
                        SnmpInfo.Uuid = device.Uuid;
                        SnmpInfo.m_ParentUuid = device.Uuid;
                        ReqObj.m_lstData.Add(SnmpInfo);

                        // Sent directly: this thread is not an SDK callback.
                        if (IsNvrOrDvr(device) == true && (device.StatusEx & ENTITY_STATUS_EX.SESSION_ON) == ENTITY_STATUS_EX.SESSION_ON)
                            SendXnsRequest(XnsCmd.XNS_REQ_GET_SNMP, ReqObj);
                        else
                            Res_GetSnmpNoResponse(ReqObj);
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] DeviceCenter::Thread_GetSnmpInfo() - {0}\n{1}", e.Message, e.StackTrace));
                }

                // The wait ends as soon as Release clears the flag.
                for (int nSlept = 0; nSlept < SNMP_RESOURCE_MONITOR_TIME && m_bSnmpInfo == true; nSlept += 100)
                    Thread.Sleep(100);
            }
        }
    }
}
