using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using LogLib;
using XmlLib;

namespace DllDeviceMan
{
    /// <summary>
    /// Media-server configuration: the MS set request, its answers by MS command, the MS config
    /// and RAID status events, and the object list of a media server's XML.
    /// </summary>
    internal partial class DeviceCenter
    {
        /// <summary>
        /// data[0] is the MediaServerConfig (Uuid the device or a unit under it); its command,
        /// XML and binary go into the SDK's MS struct (NewXnsData).
        /// </summary>
        public int Req_MediaServerConfig(RequestObj ReqObj)
        {
            return SendXnsRequest(XnsCmd.XNS_REQ_MS_SET, ReqObj);
        }

        /// <summary>
        /// The answer's XML and binary replace the request's in data[0]; each MS command goes to
        /// its handler with the session of the answering connection.
        /// </summary>
        public unsafe int Res_MediaServerConfig(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null || ResObj.m_lstData.Count == 0)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_MediaServerConfig() - ResObj == nullptr SEQ({0})", pReq->m_nSeqID));
                return XnsErr.E_XNS_FAIL;
            }

            MediaServerConfig mediaServerConfig = (MediaServerConfig)ResObj.m_lstData[0];
            string strReqMsCfgXml = mediaServerConfig.m_strXmlData;

            CopyMsConfig((xns_ms_config_tag*)pReq->m_pData, mediaServerConfig);

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

            DeviceSession DevSess = GetDeviceSessionByCnxID(pReq->m_nCnxID);

            switch (mediaServerConfig.m_nMsCommand)
            {
                case MsCmd.AsyncMasterSetCmd.XNSE_MS_CAMERA_INFO:
                case MsCmd.SyncMasterSetCmd.OBJECT_LIST:
                    return Res_MediaServerObjectList(pReq, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.REGISTER_CAMERA:
                    return Res_RegisterCamera(pReq, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.NVR_RECORD:
                    return Res_NvrRecord(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.NVR_DISK_ALLOC:
                    return Res_NvrDiskAlloc(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.NVR_DISK_ALLOC_LIST:
                    return Res_NvrDiskAllocList(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.SW_UPGRADE:
                    return Res_MsSwUpgrade(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.THUMBNAIL:
                    return Res_Thumbnail(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.SSL_CONFIG:
                    return Res_SslConfig(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.ARCHIVING_SCHEDULE:
                    return Res_ArchivingSchedule(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.MONITORING_INFO:
                    return Res_GetMonitoringInfo(DevSess, ResObj, mediaServerConfig);

                case MsCmd.SyncMasterSetCmd.CAMERA_CONFIG_IMPORT:
                    return Res_CameraConfigImport(DevSess, ResObj, mediaServerConfig, strReqMsCfgXml);

                case MsCmd.SyncMasterSetCmd.CAMERA_CONFIG_EXPORT:
                    return Res_CameraConfigExport(DevSess, ResObj, mediaServerConfig, strReqMsCfgXml);
            }

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// An MS config event (m_pData xns_ms_config_tag*) becomes a CONFIG_CHANGE event of the
        /// device carrying the MediaServerConfig; the MS commands with a handler are shaped there.
        /// </summary>
        public unsafe int Evt_MediaServerConfig(xns_event_tag* pEvent)
        {
            DeviceSession DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);
            EventObj EvtObj = NewMsConfigEvent(DevSess, pEvent, EVENT_TYPE.CONFIG_CHANGE);
            MediaServerConfig mediaServerConfig = (MediaServerConfig)EvtObj.m_lstData[0];

            switch (mediaServerConfig.m_nMsCommand)
            {
                case MsCmd.AsyncMasterSetCmd.XNSE_MS_UPDATE_OBJECT:
                    return Evt_MsUpdateObject(DevSess, EvtObj, mediaServerConfig);

                case MsCmd.AsyncMasterSetCmd.XNSE_MS_CAMERA_INFO:
                    return Evt_CameraInfo(DevSess, EvtObj, mediaServerConfig);

                case MsCmd.AsyncMasterSetCmd.XNSE_MS_DISK_INFO_LIST:
                    return Evt_DiskInfoList(DevSess, EvtObj, mediaServerConfig);

                case MsCmd.AsyncMasterSetCmd.XNSE_MS_NVR_RECORD:
                    return Evt_NvrRecord(DevSess, EvtObj, mediaServerConfig);

                case MsCmd.AsyncMasterSetCmd.XNSE_MS_CLEAR_RECORDING_SERVER:
                    return Evt_ClearRecordingServer(DevSess, mediaServerConfig);
            }

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// The RAID status of a media server: a DEV_EVENT of the device (m_nParam the event id)
        /// carrying the MediaServerConfig.
        /// </summary>
        public unsafe int Evt_RaidStatus(xns_event_tag* pEvent)
        {
            DeviceSession DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);
            EventObj EvtObj = NewMsConfigEvent(DevSess, pEvent, EVENT_TYPE.DEV_EVENT);
            EvtObj.m_nParam = pEvent->m_nEventID;

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// Each MsDevice and MsCamera of the XML becomes the unit with its OID, created under the
        /// device and added to the data center when unknown (its OID then goes to oidList). An
        /// MsCamera's OID type decides the unit: alarm input, alarm output, else a camera.
        /// </summary>
        public int ParseObjectList(Guid uuidDevice, NetworkInfo netInfo, ObjectList objectList, ref List<BaseObj> lstObject, List<string> oidList, SUB_REQ_TYPE subReq)
        {
            BaseUnit unit;

            if (objectList == null)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::ParseObjectList() - objectList == nullptr, Uuid({0})", uuidDevice));
                return RET.ERR_PARAM_INVALID;
            }

            if (objectList.MsDevice != null)
            {
                foreach (MsDevice msDevice in objectList.MsDevice)
                {
                    unit = m_DataCenter.GetChannel(msDevice.OID);
                    if (unit == null)
                    {
                        BaseComponent component = new BaseComponent();
                        component.NetInfo.SetAddress(ADDRESS_TYPE.IP_STR, msDevice.Address, (ushort)msDevice.DevicePort);
                        component.NetInfo.m_strDdnsID = msDevice.DdnsID;

                        unit = AddMsUnit(component, uuidDevice, msDevice.OID, oidList);
                    }

                    // The device's own status (SESSION_ON) is kept: only its name follows the XML.
                    if (msDevice.Name != null)
                        unit.Name = msDevice.Name;

                    lstObject.Add(unit);
                }
            }

            if (objectList.MsCamera != null)
            {
                foreach (MsCamera msCamera in objectList.MsCamera)
                {
                    unit = m_DataCenter.GetChannel(msCamera.OID);
                    if (unit == null)
                    {
                        byte[] oid = new byte[10];
                        CommUtil.ConvertstrOIDTbyteOID(ref oid, msCamera.OID);

                        // An MsCamera of any other type is a camera.
                        BaseChannel channel = NewChannelOfType(oid[0]) ?? new DataCenterLib.CameraEx();

                        unit = AddMsUnit(channel, uuidDevice, msCamera.OID, oidList);
                    }

                    if (msCamera.Name != null)
                        unit.Name = msCamera.Name;
                    unit.StatusEx = (ENTITY_STATUS_EX)msCamera.MsUnit.Status;

                    lstObject.Add(unit);
                }
            }

            return RET.ERR_OK;
        }

        public bool IsMonitoringDevice(BaseUnit unit)
        {
            return (unit != null && unit.ChannelType == CHANNEL_TYPE.RECORDER &&
                    ((Recorder)unit).RecorderType == RECORDER_TYPE.RECORDING_SVR);
        }

        protected BaseUnit AddMsUnit(BaseUnit unit, Guid uuidDevice, string strOID, List<string> oidList)
        {
            unit.Uuid = Guid.NewGuid();
            unit.ParentUuid = uuidDevice;
            unit.OID = strOID;

            m_DataCenter.AddChannel(unit);
            oidList.Add(strOID);

            LogManager.OutputDebugString(LOG_LEVEL.INFO, this, string.Format("[INFO] DeviceCenter::ParseObjectList() new unit OID({0}), Uuid({1})", strOID, unit.Uuid));
            return unit;
        }

        /// <summary>
        /// The MS command, UTF-8 XML and binary of the SDK's MS struct into the MediaServerConfig.
        /// </summary>
        protected unsafe void CopyMsConfig(xns_ms_config_tag* pMsConfig, MediaServerConfig mediaServerConfig)
        {
            string strXml = null;

            if (pMsConfig->m_pXml != null)
            {
                ConvertCharToString(pMsConfig->m_pXml, ref strXml, Encoding.UTF8);
            }
            mediaServerConfig.m_strXmlData = strXml;

            mediaServerConfig.m_btMsBinaryData = null;
            if (pMsConfig->m_pBinary != null && pMsConfig->m_nBinarySize > 0)
            {
                mediaServerConfig.m_btMsBinaryData = new byte[pMsConfig->m_nBinarySize];
                Marshal.Copy((IntPtr)pMsConfig->m_pBinary, mediaServerConfig.m_btMsBinaryData, 0, (int)pMsConfig->m_nBinarySize);
            }
        }

        protected unsafe EventObj NewMsConfigEvent(DeviceSession DevSess, xns_event_tag* pEvent, EVENT_TYPE nCommand)
        {
            xns_ms_config_tag* pMsConfig = (xns_ms_config_tag*)pEvent->m_pData;
            BaseUnit device = m_DataCenter.GetChannel(DevSess.m_Uuid);

            MediaServerConfig mediaServerConfig = new MediaServerConfig();
            mediaServerConfig.Uuid = device.Uuid;
            mediaServerConfig.m_nMsCommand = pMsConfig->m_nMsCommand;
            mediaServerConfig.m_nMsSubCommand = pMsConfig->m_nMsSubCommand;
            CopyMsConfig(pMsConfig, mediaServerConfig);

            EventObj EvtObj = new EventObj(nCommand);
            EvtObj.m_Uuid = device.Uuid;
            EvtObj.m_ParentUuid = device.ParentUuid;
            EvtObj.m_lstData.Add(mediaServerConfig);

            return EvtObj;
        }
    }
}
