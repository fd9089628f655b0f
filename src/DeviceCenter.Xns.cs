/*
 * Turns host requests into native SDK requests and routes the SDK's answers back to the host. A
 * request goes through SendXnsRequest, which finds the device session and connection. NewXnsData
 * then builds the command's zeroed native struct, with its buffers tracked per sequence ID in
 * m_dicXnsData. PushXnsResData registers the request as pending and xns_Request sends it. Answers
 * arrive on OnResponse, which hands them to a Res_* handler that takes the pending entry and
 * answers the host, then frees the native buffers unless the request is still pending.
 * Thread_RequestWaitData sends queued requests and Thread_ResponseWaitData times out pending ones,
 * both while m_bInit holds, and m_lstXnsResData and m_dicXnsData are shared across these threads
 * and locked where touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using LogLib;

namespace DllDeviceMan
{
    /// <summary>
    /// The SDK side of DeviceCenter: SDK start and stop, the request and response wait threads,
    /// the send helper and the response dispatcher.
    /// </summary>
    internal partial class DeviceCenter
    {
        // A pending request with no answer after this long is answered TIME_OUT.
        protected internal uint XNS_RESPONSE_TIME_OUT = 20000;

        // The SDK structs handed to pending requests, by sequence ID, freed once the request ends.
        protected Dictionary<uint, List<IntPtr>> m_dicXnsData = new Dictionary<uint, List<IntPtr>>();

        /// <summary>
        /// Maps the host request types that Req_DeviceControl handles to their SDK command. Each
        /// command listed has a case in NewXnsData and in OnResponse; a new entry without a
        /// NewXnsData case is sent with a null data pointer, and one without an OnResponse case has
        /// its answer handled by Res_Generic.
        /// </summary>
        protected static readonly Dictionary<REQ_TYPE, uint> m_dicControlCmd = new Dictionary<REQ_TYPE, uint>
        {
            { REQ_TYPE.MEDIA_CONTROL, XnsCmd.XNS_REQ_MEDIA_CONTROL },
            { REQ_TYPE.MEDIA_TALK_CONTROL, XnsCmd.XNS_REQ_MEDIA_TALK_CONTROL },
            { REQ_TYPE.SEARCH_CALENDAR, XnsCmd.XNS_REQ_SEARCH_CALENDAR },
            { REQ_TYPE.SEARCH_MOTION_GRID, XnsCmd.XNS_REQ_SEARCH_MOTION_GRID },
            { REQ_TYPE.SEARCH_MOTION, XnsCmd.XNS_REQ_SEARCH_MOTION },
            { REQ_TYPE.POS_SEARCH, XnsCmd.XNS_CMD_SEARCH_POS },
            { REQ_TYPE.POS_CANCEL, XnsCmd.XNS_REQ_POS_CANCEL },
            { REQ_TYPE.EXTERNAL_AUX_GET_INFO, XnsCmd.XNS_REQ_EXTERNAL_AUX_GET_INFO },
            { REQ_TYPE.EXTERNAL_AUX_CONTROL, XnsCmd.XNS_REQ_EXTERNAL_AUX_CONTROL },
            { REQ_TYPE.CONFIG_IMPORT, XnsCmd.XNS_REQ_CONFIG_IMPORT },
            { REQ_TYPE.CONFIG_EXPORT, XnsCmd.XNS_REQ_CONFIG_EXPORT },
            { REQ_TYPE.SW_UPLOAD, XnsCmd.XNS_REQ_SW_UPLOAD },
            { REQ_TYPE.ALARM_OUT_CONTROL, XnsCmd.XNS_REQ_ALARM_OUT_CONTROL },
            { REQ_TYPE.ALARM_RESET, XnsCmd.XNS_REQ_ALARM_RESET },
            { REQ_TYPE.NVR_CHANNEL_INFO, XnsCmd.XNS_REQ_NVR_CHANNEL_INFO },
            { REQ_TYPE.HEATMAP_GRID, XnsCmd.XNS_REQ_HEATMAP_GRID },
            { REQ_TYPE.IMAGE_ENHANCEMENT, XnsCmd.XNS_REQ_IMAGE_ENHANCEMENT },
            { REQ_TYPE.IMAGE_CAMERA_SET, XnsCmd.XNS_REQ_IMAGE_CAMERA_SET },
            { REQ_TYPE.AUTOTRACKING_CONTROL, XnsCmd.XNS_REQ_AUTOTRACKING_CONTROL },
            { REQ_TYPE.AUTOTRACKING_SET, XnsCmd.XNS_REQ_AUTOTRACKING_SET },
            { REQ_TYPE.IMAGE_FOCUS_CONTROL, XnsCmd.XNS_REQ_IMAGE_FOCUS_CONTROL },
        };

        /// <summary>
        /// Starts the SDK with this center's response, event and log handlers and the media
        /// center's video, audio and metadata handlers, and returns the SDK's result.
        /// </summary>
        public unsafe int XnsInit(string strPath)
        {
            // The delegates are kept in fields so they stay reachable for as long as the SDK may
            // call them; a delegate referenced only from native code can be collected by the
            // garbage collector.
            OnResponseSink = new Dele_OnResponse(this.OnResponse);
            OnEventSink = new Dele_OnEvent(this.OnEvent);
            OnVideoSink = new Dele_OnVideo(m_MedCenter.OnVideo);
            OnAudioSink = new Dele_OnAudio(m_MedCenter.OnAudio);
            OnMetadataSink = new Dele_OnMetadata(m_MedCenter.OnMetadata);
            OnLogSink = new Dele_OnLog(this.OnLog);

            return XnsSdk.xns_Init(OnResponseSink, OnEventSink, OnVideoSink, OnAudioSink, OnMetadataSink, OnLogSink);
        }

        /// <summary>
        /// Passes the level straight to the SDK and returns its result unchanged.
        /// </summary>
        public int SetLogger(int nLevel)
        {
            return XnsSdk.xns_SetLogLevel(nLevel);
        }

        public int xns_Release()
        {
            return XnsSdk.xns_Release();
        }

        /// <summary>
        /// Sends the requests that PushXnsReqData queued, in order, while the center runs.
        /// </summary>
        public void Thread_RequestWaitData()
        {
            while (m_bInit == true)
            {
                // Requests come out in the order PushXnsReqData queued them; null means the queue
                // is empty.
                XnsReqData ReqData = PopXnsReqData();
                if (ReqData == null)
                {
                    // With nothing queued the thread backs off 10 ms so the loop does not spin, so
                    // a newly queued request waits at most about that long.
                    Thread.Sleep(10);
                    continue;
                }

                // An exception from one send is logged and the loop goes on to the next request,
                // so one bad request does not stop the thread.
                try
                {
                    SendXnsRequest(ReqData.m_nXnsCmd, ReqData.m_ReqObj);
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] DeviceCenter::Thread_RequestWaitData() - {0}\n{1}", e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Answers the pending requests with no answer for XNS_RESPONSE_TIME_OUT with TIME_OUT; an SNMP
        /// poll with no answer is reported through Res_GetSnmpNoResponse.
        /// </summary>
        public void Thread_ResponseWaitData()
        {
            while (m_bInit == true)
            {
                // Built fresh each pass: entries are moved here under the lock and answered after
                // it is released, so host callbacks never run while m_lstXnsResData is held.
                List<XnsReqData> lstTimeOut = new List<XnsReqData>();

                try
                {
                    uint tNow = Win32API.GetTickCount();

                    Monitor.Enter(m_lstXnsResData);
                    for (int i = 0; i < m_lstXnsResData.Count; i++)
                    {
                        // The unsigned subtraction stays right when the tick count wraps: with
                        // m_tRegTime 4294967196 and tNow 100 the difference is 200. An elapsed
                        // time exactly equal to the time-out does not yet count.
                        if (tNow - m_lstXnsResData[i].m_tRegTime > XNS_RESPONSE_TIME_OUT)
                        {
                            lstTimeOut.Add(m_lstXnsResData[i]);
                            // The index steps back after RemoveAt so the entry that slid into slot
                            // i is checked as well.
                            m_lstXnsResData.RemoveAt(i--);
                        }
                    }
                    Monitor.Exit(m_lstXnsResData);

                    foreach (XnsReqData Data in lstTimeOut)
                    {
                        // FreeXnsData does nothing if the buffers of this sequence ID were already
                        // freed, so a time-out after an answer frees nothing twice.
                        FreeXnsData(Data.m_nSeqID);
                        LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Thread_ResponseWaitData() TIME_OUT XnsCmd({0}), SEQ({1})", Data.m_nXnsCmd, Data.m_nSeqID));

                        if (Data.m_ReqObj.m_nCommand == REQ_TYPE.Res_GetSnmp)
                        {
                            Res_GetSnmpNoResponse(Data.m_ReqObj);
                        }
                        else
                        {
                            // The timed-out entry is already out of the list, so any later answer
                            // for this sequence ID finds nothing pending and is dropped by its
                            // handler.
                            Data.m_ReqObj.m_nResCode = RES_CODE.TIME_OUT;
                            m_IDevMan.OnResponse(Data.m_ReqObj);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] DeviceCenter::Thread_ResponseWaitData() - {0}\n{1}", e.Message, e.StackTrace));
                }

                // Pending requests are checked every 100 ms, so a time-out is noticed up to about
                // 100 ms late.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends on the session of the request's device: the unit of the first data item, or the
        /// device above it. Without a session the host is answered NOT_LOGIN_YET.
        /// </summary>
        public int SendXnsRequest(uint nXnsCmd, RequestObj ReqObj)
        {
            BaseUnit device = null;

            // With no data items there is no device to resolve; DevSess stays null and the host is
            // answered NOT_LOGIN_YET.
            if (ReqObj.m_lstData.Count > 0)
            {
                device = m_DataCenter.GetChannel(ReqObj.m_lstData[0].Uuid);
                // Walks up the parents until a DEVICE unit: for a channel under an NVR, the first
                // lookup gives the channel and its ParentUuid gives the NVR. A missing unit or
                // parent ends the walk with null.
                while (device != null && device.DataType != DATA_TYPE.DEVICE)
                {
                    device = m_DataCenter.GetChannel(device.ParentUuid);
                }
            }

            DeviceSession DevSess = (device != null) ? GetDeviceSession(device.Uuid) : null;
            if (DevSess == null)
            {
                // Only a known device without a session is logged; an unknown unit goes straight
                // to the NOT_LOGIN_YET answer.
                if (device != null)
                {
                    ErrorLogDevSess(device, new StackFrame());
                }

                ReqObj.m_nResCode = RES_CODE.NOT_LOGIN_YET;
                m_IDevMan.OnResponse(ReqObj);
                // The host has been answered already, and nothing was registered as pending or
                // allocated, so callers only need the return code.
                return RET.ERR_RESOURCE;
            }

            // A search authority names its own connection once it has one.
            SearchAuthority searchAuth = ReqObj.m_lstData[0] as SearchAuthority;
            // An m_nCnxID2 of 0 is read as no connection of its own, and the device session's
            // connection is used.
            uint nCnxID = (searchAuth != null && searchAuth.m_nCnxID2 != 0) ? searchAuth.m_nCnxID2 : DevSess.m_nCnxID;

            return SendXnsRequest(nCnxID, nXnsCmd, ReqObj);
        }

        /// <summary>
        /// The one send helper: builds the SDK request with the command's data, registers it as
        /// pending and hands it to the SDK.
        /// </summary>
        public unsafe int SendXnsRequest(uint nCnxID, uint nXnsCmd, RequestObj ReqObj)
        {
            xns_request_tag XnsReq = new xns_request_tag();

            XnsReq.m_nCommand = (int)nXnsCmd;
            // A nonzero sequence ID on the request is reused, otherwise a fresh one is drawn; the
            // native buffers and the pending entry are both keyed by it, so it is set before
            // NewXnsData runs.
            XnsReq.m_nSeqID = (ReqObj.m_nSeqID != 0) ? ReqObj.m_nSeqID : GetNextSeqID();
            XnsReq.m_nCnxID = nCnxID;
            // For a command with no case in NewXnsData this is a null pointer.
            XnsReq.m_pData = (void*)NewXnsData(XnsReq.m_nSeqID, nXnsCmd, ReqObj);

            // Registered before the SDK call so that an answer delivered to OnResponse before
            // xns_Request returns already finds its pending entry.
            PushXnsResData(&XnsReq, ReqObj);

            int nRet = XnsSdk.xns_Request(&XnsReq);
            // On a failed send the pending entry is taken back and the buffers freed at once; the
            // host is not answered here, and the SDK error code is the only result.
            if (nRet != XnsErr.E_XNS_OK)
            {
                PopXnsResData(XnsReq.m_nSeqID);
                FreeXnsData(XnsReq.m_nSeqID);
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::SendXnsRequest() xns_Request XnsCmd({0}) = {1}", nXnsCmd, nRet));
            }
            return nRet;
        }

        /// <summary>
        /// Allocates the command's SDK struct, zeroed, with the inputs the request's data holds.
        /// </summary>
        protected unsafe IntPtr NewXnsData(uint nSeqID, uint nXnsCmd, RequestObj ReqObj)
        {
            // Only the first data item is used; with an empty list Data is null.
            BaseObj Data = (ReqObj.m_lstData.Count > 0) ? ReqObj.m_lstData[0] : null;
            IntPtr pData;
            int nSize;

            switch (nXnsCmd)
            {
                // Copies the device's IP address string, port, DDNS ID and login ID into the login
                // struct; each string is cut to 63 bytes so the zeroed last byte of its 64-byte
                // field ends it.
                case XnsCmd.XNS_REQ_LOGIN:
                    {
                        BaseComponent device = (BaseComponent)Data;
                        string strAddr;
                        ushort nPort;
                        device.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out strAddr, out nPort);

                        pData = AllocXnsData(nSeqID, sizeof(xns_login_tag));
                        xns_login_tag* pLogin = (xns_login_tag*)pData;
                        CopyStringToChar(strAddr, pLogin->m_szAddress, 64);
                        pLogin->m_nPort = nPort;
                        CopyStringToChar(device.NetInfo.m_strDdnsID, pLogin->m_szDdnsID, 64);
                        CopyStringToChar(device.NetInfo.m_strID, pLogin->m_szID, 64);
                        return pData;
                    }

                case XnsCmd.XNS_REQ_MS_SET:
                    {
                        MediaServerConfig MsConfig = (MediaServerConfig)Data;

                        pData = AllocXnsData(nSeqID, sizeof(xns_ms_config_tag));
                        xns_ms_config_tag* pMs = (xns_ms_config_tag*)pData;
                        pMs->m_nMsCommand = MsConfig.m_nMsCommand;
                        pMs->m_nMsSubCommand = MsConfig.m_nMsSubCommand;
                        if (MsConfig.m_strXmlData != null)
                        {
                            byte[] btXml = Encoding.UTF8.GetBytes(MsConfig.m_strXmlData);
                            // One byte more than the UTF-8 text, so the zeroed buffer keeps a
                            // terminating zero after it. This buffer and the binary one are filed
                            // under the same sequence ID and freed with the struct.
                            pMs->m_pXml = (sbyte*)AllocXnsData(nSeqID, btXml.Length + 1);
                            Marshal.Copy(btXml, 0, (IntPtr)pMs->m_pXml, btXml.Length);
                        }
                        if (MsConfig.m_btMsBinaryData != null)
                        {
                            pMs->m_pBinary = (byte*)AllocXnsData(nSeqID, MsConfig.m_btMsBinaryData.Length);
                            // The binary block has no terminator; its length travels in
                            // m_nBinarySize.
                            pMs->m_nBinarySize = (uint)MsConfig.m_btMsBinaryData.Length;
                            Marshal.Copy(MsConfig.m_btMsBinaryData, 0, (IntPtr)pMs->m_pBinary, MsConfig.m_btMsBinaryData.Length);
                        }
                        return pData;
                    }

                // The three media commands share one struct: unit OID, agent media ID, profile and
                // stream type.
                case XnsCmd.XNS_REQ_MEDIA_OPEN:
                case XnsCmd.XNS_REQ_MEDIA_CLOSE:
                case XnsCmd.XNS_REQ_METADATA_CLOSE:
                    {
                        MediaReq MedReq = (MediaReq)Data;

                        pData = AllocXnsData(nSeqID, sizeof(xns_media_tag));
                        xns_media_tag* pMedia = (xns_media_tag*)pData;
                        CopyUnitOID(MedReq.Uuid, pMedia->m_btOID);
                        pMedia->m_nMediaID = MedReq.m_nAgentMID;
                        pMedia->m_nProfile = MedReq.m_nProfile;
                        pMedia->m_nStreamType = (uint)MedReq.m_nStreamType;
                        return pData;
                    }

                // Motion search returns its zeroed result struct at once, with no OID or input
                // fields filled in.
                case XnsCmd.XNS_REQ_SEARCH_MOTION: return AllocXnsData(nSeqID, sizeof(xns_result_day_tag));
                case XnsCmd.XNS_REQ_MEDIA_CONTROL: nSize = sizeof(xns_media_control_tag); break;
                case XnsCmd.XNS_REQ_MEDIA_TALK_CONTROL: nSize = sizeof(xns_talk_tag); break;
                case XnsCmd.XNS_REQ_SEARCH_CALENDAR: nSize = sizeof(xns_search_query_tag); break;
                case XnsCmd.XNS_REQ_SEARCH_MOTION_GRID: nSize = sizeof(xns_motion_grid_tag); break;
                case XnsCmd.XNS_REQ_EXTERNAL_AUX_GET_INFO: nSize = sizeof(xns_external_control_list); break;
                case XnsCmd.XNS_REQ_EXTERNAL_AUX_CONTROL: nSize = sizeof(xns_external_control_unit); break;
                case XnsCmd.XNS_REQ_CONFIG_IMPORT: nSize = sizeof(xns_cfg_import); break;
                case XnsCmd.XNS_REQ_CONFIG_EXPORT: nSize = sizeof(xns_cfg_export); break;
                case XnsCmd.XNS_REQ_SW_UPLOAD: nSize = sizeof(xns_sw_upload); break;
                case XnsCmd.XNS_REQ_NVR_CHANNEL_INFO: nSize = sizeof(xns_channel_info); break;
                case XnsCmd.XNS_REQ_HEATMAP_GRID: nSize = sizeof(xns_heatmap_grid_tag); break;
                case XnsCmd.XNS_REQ_GET_SNMP: nSize = sizeof(xns_snmp_info_tag); break;
                case XnsCmd.XNS_REQ_IMAGE_ENHANCEMENT: nSize = sizeof(xns_image_enhancement_tag); break;

                // These commands all use the plain target struct: the unit's OID and, for an alarm
                // output, a value.
                case XnsCmd.XNS_REQ_ALARM_OUT_CONTROL:
                case XnsCmd.XNS_REQ_ALARM_RESET:
                case XnsCmd.XNS_REQ_IMAGE_CAMERA_SET:
                case XnsCmd.XNS_REQ_AUTOTRACKING_CONTROL:
                case XnsCmd.XNS_REQ_AUTOTRACKING_SET:
                case XnsCmd.XNS_REQ_IMAGE_FOCUS_CONTROL:
                case XnsCmd.XNS_REQ_SEARCH_AUTHORITY:
                case XnsCmd.XNS_CMD_SEARCH_POS:
                case XnsCmd.XNS_REQ_POS_CANCEL:
                    nSize = sizeof(xns_target_tag);
                    break;

                // An unlisted command gets no struct, and IntPtr.Zero goes to the SDK as its data.
                default:
                    return IntPtr.Zero;
            }

            // Each of these SDK structs begins with the OID of the unit it targets.
            pData = AllocXnsData(nSeqID, nSize);
            // The cast to xns_target_tag reaches only that shared leading OID field, whatever the
            // real struct is.
            CopyUnitOID(Data.Uuid, ((xns_target_tag*)pData)->m_btOID);

            // Inputs are chosen by the data's runtime type before the command: an AlarmOutCtrl
            // sets m_nValue whichever target command it came with.
            if (Data is AlarmOutCtrl)
            {
                ((xns_target_tag*)pData)->m_nValue = ((AlarmOutCtrl)Data).m_nStatus;
            }
            else if (Data is MediaCtrl)
            {
                ((xns_media_control_tag*)pData)->m_nMediaID = ((MediaCtrl)Data).m_nMediaID;
                // For talk control the media ID is written through the media control layout and
                // the action through the talk layout, both on the same buffer.
                if (nXnsCmd == XnsCmd.XNS_REQ_MEDIA_TALK_CONTROL)
                {
                    ((xns_talk_tag*)pData)->m_nAction = ((MediaCtrl)Data).m_nCommand;
                }
            }
            else if (Data is ImageEnhancement)
            {
                ((xns_image_enhancement_tag*)pData)->m_nParameter = ((ImageEnhancement)Data).m_nParameter;
                ((xns_image_enhancement_tag*)pData)->m_bDISEnable = ((ImageEnhancement)Data).m_bDISEnable ? 1u : 0u;
            }
            else if (nXnsCmd == XnsCmd.XNS_REQ_EXTERNAL_AUX_CONTROL)
            {
                // Only the first item of the control list is sent; the list must hold at least
                // one.
                ExtAuxCtrl.ListItem Item = ((ExtAuxCtrl)Data).m_lstItem[0];
                xns_external_control_unit* pUnit = (xns_external_control_unit*)pData;
                pUnit->m_nIndex = Item.m_nIndex;
                pUnit->m_nType = Item.m_nType;
                pUnit->m_nStatus = Item.m_nStatus;
            }
            return pData;
        }

        /// <summary>
        /// Allocates nSize bytes of unmanaged memory, zeroes them and files the pointer under the
        /// sequence ID. One ID may own several buffers, as a media server request owns its struct,
        /// XML and binary block.
        /// </summary>
        protected IntPtr AllocXnsData(uint nSeqID, int nSize)
        {
            IntPtr pData = Marshal.AllocHGlobal(nSize);
            // Zeroing through a managed array of zeros gives struct fields a default of zero and
            // gives strings copied shorter than their field a terminator.
            byte[] btZero = new byte[nSize];
            Marshal.Copy(btZero, 0, pData, nSize);

            lock (m_dicXnsData)
            {
                List<IntPtr> lstData;
                if (m_dicXnsData.TryGetValue(nSeqID, out lstData) != true)
                {
                    lstData = new List<IntPtr>();
                    m_dicXnsData.Add(nSeqID, lstData);
                }
                lstData.Add(pData);
            }
            return pData;
        }

        /// <summary>
        /// Frees all buffers of the sequence ID together. The entry is taken out under the lock and
        /// the memory freed after it, so a second call for the same ID finds nothing and returns
        /// without freeing anything twice.
        /// </summary>
        protected void FreeXnsData(uint nSeqID)
        {
            List<IntPtr> lstData;
            lock (m_dicXnsData)
            {
                if (m_dicXnsData.TryGetValue(nSeqID, out lstData) != true)
                    return;
                m_dicXnsData.Remove(nSeqID);
            }

            foreach (IntPtr pData in lstData)
            {
                Marshal.FreeHGlobal(pData);
            }
        }

        /// <summary>
        /// Writes the 10-byte OID of the unit with this UUID into pOID. An unknown unit, or an OID
        /// string that does not convert, leaves pOID as it was.
        /// </summary>
        protected unsafe void CopyUnitOID(Guid uuid, byte* pOID)
        {
            BaseUnit unit = m_DataCenter.GetChannel(uuid);
            byte[] btOID = new byte[10];

            if (unit != null && CommUtil.ConvertstrOIDTbyteOID(ref btOID, unit.OID) == true)
            {
                Marshal.Copy(btOID, 0, (IntPtr)pOID, 10);
            }
        }

        /// <summary>
        /// Copies the UTF-8 bytes of strSrc into a char field of nSize bytes, at most nSize - 1 of
        /// them: a 70-byte string in a 64-byte field copies 63 bytes. No terminator is written, so
        /// the last byte relies on the buffer being zeroed; a null or empty string leaves the field
        /// as it was.
        /// </summary>
        protected static unsafe void CopyStringToChar(string strSrc, sbyte* szDst, int nSize)
        {
            if (string.IsNullOrEmpty(strSrc))
                return;

            byte[] btSrc = Encoding.UTF8.GetBytes(strSrc);
            Marshal.Copy(btSrc, 0, (IntPtr)szDst, Math.Min(btSrc.Length, nSize - 1));
        }

        /// <summary>
        /// The one generic path for device controls and searches: one SDK command per request
        /// type, sent on the session of the data's device.
        /// </summary>
        public int Req_DeviceControl(RequestObj ReqObj)
        {
            uint nXnsCmd;

            // A request type not in m_dicControlCmd is logged and rejected with ERR_PARAM_INVALID,
            // and the host gets no OnResponse for it.
            if (m_dicControlCmd.TryGetValue(ReqObj.m_nCommand, out nXnsCmd) != true)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Req_DeviceControl() NOT DEFINED command({0})", ReqObj.m_nCommand));
                return RET.ERR_PARAM_INVALID;
            }

            return SendXnsRequest(nXnsCmd, ReqObj);
        }

        /// <summary>
        /// SDK response callback: hands each answer to the Res_* handler of its command.
        /// </summary>
        public unsafe int OnResponse(xns_request_tag* pReq)
        {
            // Stays E_XNS_FAIL only when the handler throws, since every other command reaches
            // Res_Generic.
            int nRet = XnsErr.E_XNS_FAIL;

            try
            {
                // A handler that ends a request takes its pending entry with PopXnsResData, as
                // Res_Generic does; one that leaves the entry in place keeps the request pending.
                switch ((uint)pReq->m_nCommand)
                {
                    case XnsCmd.XNS_REQ_LOGOUT: nRet = Res_LogOut(pReq); break;
                    case XnsCmd.XNS_REQ_DISCONNECT: nRet = Res_DeviceDisConnect(pReq); break;
                    case XnsCmd.XNS_REQ_MS_SET: nRet = Res_MediaServerConfig(pReq); break;
                    case XnsCmd.XNS_REQ_MEDIA_CLOSE: nRet = Res_MediaClose(pReq); break;
                    case XnsCmd.XNS_REQ_METADATA_CLOSE: nRet = Res_MetadataClose(pReq); break;
                    case XnsCmd.XNS_REQ_MEDIA_CONTROL: nRet = Res_MediaControl(pReq); break;
                    case XnsCmd.XNS_REQ_MEDIA_TALK_CONTROL: nRet = Res_MediaTalkControl(pReq); break;
                    case XnsCmd.XNS_REQ_SEARCH_AUTHORITY: nRet = Res_SearchAuthority(pReq); break;
                    case XnsCmd.XNS_REQ_SEARCH_CALENDAR: nRet = Res_SearchCalendar(pReq); break;
                    case XnsCmd.XNS_REQ_SEARCH_MOTION_GRID: nRet = Res_SearchMotionGrid(pReq); break;
                    case XnsCmd.XNS_REQ_SEARCH_MOTION: nRet = Res_SearchMotionRecord(pReq); break;
                    case XnsCmd.XNS_CMD_SEARCH_POS: nRet = Res_PosSearch(pReq); break;
                    case XnsCmd.XNS_REQ_POS_CANCEL: nRet = Res_PosCancel(pReq); break;
                    case XnsCmd.XNS_REQ_EXTERNAL_AUX_GET_INFO: nRet = Res_ExtAuxGetInfo(pReq); break;
                    case XnsCmd.XNS_REQ_EXTERNAL_AUX_CONTROL: nRet = Res_ExtAuxControl(pReq); break;
                    case XnsCmd.XNS_REQ_CONFIG_IMPORT: nRet = Res_ConfigImport(pReq); break;
                    case XnsCmd.XNS_REQ_CONFIG_EXPORT: nRet = Res_ConfigExport(pReq); break;
                    case XnsCmd.XNS_REQ_SW_UPLOAD: nRet = Res_SwUpload(pReq); break;
                    case XnsCmd.XNS_REQ_ALARM_OUT_CONTROL: nRet = Res_AlarmOut(pReq); break;
                    case XnsCmd.XNS_REQ_ALARM_RESET: nRet = Res_AlarmReset(pReq); break;
                    case XnsCmd.XNS_REQ_NVR_CHANNEL_INFO: nRet = Res_NvrChannelInfo(pReq); break;
                    case XnsCmd.XNS_REQ_HEATMAP_GRID: nRet = Res_HeatmapGrid(pReq); break;
                    case XnsCmd.XNS_REQ_IMAGE_ENHANCEMENT: nRet = Res_ImageEnhancementSet(pReq); break;
                    case XnsCmd.XNS_REQ_IMAGE_CAMERA_SET: nRet = Res_ImageCameraSet(pReq); break;
                    case XnsCmd.XNS_REQ_AUTOTRACKING_CONTROL: nRet = Res_AutotrackingControl(pReq); break;
                    case XnsCmd.XNS_REQ_AUTOTRACKING_SET: nRet = Res_AutotrackingSet(pReq); break;
                    case XnsCmd.XNS_REQ_IMAGE_FOCUS_CONTROL: nRet = Res_ImageFocusControl(pReq); break;
                    case XnsCmd.XNS_REQ_GET_SNMP: nRet = Res_GetSnmp(pReq); break;
                    default: nRet = Res_Generic(pReq); break;
                }
            }
            catch (Exception e)
            {
                LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] DeviceCenter::OnResponse() XnsCmd({0}) - {1}\n{2}", pReq->m_nCommand, e.Message, e.StackTrace));
            }

            // A request that is still pending (a progress answer) keeps its data for the next one,
            // and its time-out counts from this answer.
            uint nSeqID = pReq->m_nSeqID;
            // Runs even when the handler threw. The buffers of a request whose entry the handler
            // popped, or that timed out earlier, are freed here.
            lock (m_lstXnsResData)
            {
                XnsReqData Pending = m_lstXnsResData.Find(Data => Data.m_nSeqID == nSeqID);
                if (Pending != null)
                {
                    Pending.m_tRegTime = Win32API.GetTickCount();
                }
                else
                {
                    FreeXnsData(nSeqID);
                }
            }

            return nRet;
        }

        /// <summary>
        /// An answer with no handler of its own: the host gets the mapped SDK result.
        /// </summary>
        public unsafe int Res_Generic(xns_request_tag* pReq)
        {
            // Taking the entry ends the request. If it is gone, the request already timed out,
            // failed to send or was ended by an earlier answer, and this answer is dropped.
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_Generic() - ResObj == nullptr XnsCmd({0}), SEQ({1})", pReq->m_nCommand, pReq->m_nSeqID));
                return XnsErr.E_XNS_FAIL;
            }

            // XnsErr2ResCode maps the SDK error code to the host's result code.
            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// The logout that follows a disconnect ends the device session; the host was answered
        /// by the disconnect already.
        /// </summary>
        public unsafe int Res_LogOut(xns_request_tag* pReq)
        {
            // The pending entry is dropped without an answer to the host, and the session is found
            // by the connection ID the answer carries rather than by device.
            PopXnsResData(pReq->m_nSeqID);

            return DeleteDeviceSession(GetDeviceSessionByCnxID(pReq->m_nCnxID));
        }
    }
}
