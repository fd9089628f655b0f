using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using LogLib;

namespace DllDeviceMan
{
    /// <summary>
    /// Device connections: connect, disconnect and the device events.
    /// </summary>
    internal partial class DeviceCenter
    {
        /// <summary>
        /// Opens a session for the device, by DDNS ID when it has one, else by address and port,
        /// and logs in; a REGISTER_DEVICE request (data: MediaServerConfig, device) registers the
        /// device through the media server instead.
        /// </summary>
        public int Req_DeviceConnect(RequestObj ReqObj)
        {
            bool bRegister = (ReqObj.m_nSubCommand == SUB_REQ_TYPE.REGISTER_DEVICE);
            BaseComponent device = (BaseComponent)ReqObj.m_lstData[bRegister ? 1 : 0];

            DeviceSession DevSess = GetDeviceSession(device.NetInfo);
            if (DevSess == null)
            {
                if (string.IsNullOrEmpty(device.NetInfo.m_strDdnsID) != true)
                {
                    DevSess = new DeviceSession(GetNextCnxID(), m_MedCenter, device.Uuid, device.NetInfo.m_strDdnsID);
                }
                else
                {
                    string strAddr;
                    ushort nPort;
                    device.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out strAddr, out nPort);
                    DevSess = new DeviceSession(GetNextCnxID(), m_MedCenter, device.Uuid, strAddr, nPort);
                }

                string strOID;
                if (device.m_lstTempParam.TryGetValue(TEMP_PARAM_KEY.OID, out strOID))
                {
                    CommUtil.ConvertstrOIDTbyteOID(ref DevSess.m_btOID, strOID);
                }

                Monitor.Enter(m_lstDevice);
                m_lstDevice.Add(DevSess);
                Monitor.Exit(m_lstDevice);
            }

            return SendXnsRequest(DevSess.m_nCnxID, bRegister ? (uint)XnsCmd.XNS_REQ_MS_SET : (uint)XnsCmd.XNS_REQ_LOGIN, ReqObj);
        }

        /// <summary>
        /// Sent straight to the SDK, not queued: Release disconnects every session after the
        /// request thread has stopped.
        /// </summary>
        public int Req_DeviceDisConnect(RequestObj ReqObj)
        {
            BaseUnit device = (BaseUnit)ReqObj.m_lstData[0];
            DeviceSession DevSess = (device != null) ? GetDeviceSession(device.Uuid) : null;

            if (DevSess == null)
            {
                if (device != null)
                {
                    ErrorLogDevSess(device, new StackFrame());
                }

                ReqObj.m_nResCode = RES_CODE.NOT_LOGIN_YET;
                return m_IDevMan.OnResponse(ReqObj);
            }

            return SendXnsRequest(DevSess.m_nCnxID, XnsCmd.XNS_REQ_DISCONNECT, ReqObj);
        }

        /// <summary>
        /// Closes a search connection (SearchAuthority.m_nCnxID2); its answer is dropped by
        /// Res_DeviceDisConnect's type check.
        /// </summary>
        public int Req_DeviceDisConnect2(RequestObj ReqObj)
        {
            PushXnsReqData(XnsCmd.XNS_REQ_DISCONNECT, ReqObj);
            return XnsErr.E_XNS_OK;
        }
    }
}
