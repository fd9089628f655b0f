using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using LogLib;

namespace DllDeviceMan
{
    /// <summary>
    /// The device's object list and the device events that OnEvent hands on.
    /// </summary>
    internal partial class DeviceCenter
    {
        /// <summary>
        /// Adds the unit of each object to lstObject with the object's status. A camera, alarm
        /// input or alarm output the data center does not hold yet is created under the device and
        /// added to it (autoCreateUnit = 1); an unknown object of any other type is skipped.
        /// </summary>
        public unsafe int ParseObjectList(Guid uuidDevice, NetworkInfo netInfo, xns_objects_tag* pXnsObjs, ref List<BaseObj> lstObject, int nOption, ref int autoCreateUnit)
        {
            xns_object_tag* pObj;
            byte[] oid;
            BaseUnit unit;

            for (int i = 0; i < pXnsObjs->m_nCount; i++)
            {
                pObj = &((xns_object_tag*)pXnsObjs->m_pData)[i];

                oid = new byte[10];
                Marshal.Copy((IntPtr)(pObj->m_TargetOID), oid, 0, 10);

                unit = m_DataCenter.GetChannel(oid);
                if (unit == null)
                {
                    unit = NewChannelOfType(oid[0]);
                    if (unit == null)
                    {
                        LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::ParseObjectList() - no unit for OID type({0})", oid[0]));
                        continue;
                    }

                    unit.Uuid = Guid.NewGuid();
                    unit.ParentUuid = uuidDevice;
                    CommUtil.ConvertbyteOIDTostrOID(ref unit.OID, oid);

                    m_DataCenter.AddChannel(unit);
                    autoCreateUnit = 1;
                }

                unit.Status = (ENTITY_STATUS)pObj->m_nStatus;
                lstObject.Add(unit);
            }

            return RET.ERR_OK;
        }

        /// <summary>
        /// A new channel for an OID's type byte: a camera, an alarm input or an alarm output; null
        /// for any other type.
        /// </summary>
        public BaseChannel NewChannelOfType(byte btType)
        {
            switch ((SUB_TYPE)btType)
            {
                case SUB_TYPE.CAMERA:
                    return new DataCenterLib.CameraEx();

                case SUB_TYPE.ALARM_INPUT:
                    return new BaseChannel { ChannelType = CHANNEL_TYPE.ALARM_IN };

                case SUB_TYPE.ALARM_OUTPUT:
                case SUB_TYPE.ALARM_BEEP:
                    return new BaseChannel { ChannelType = CHANNEL_TYPE.ALARM_OUT };
            }
            return null;
        }

        public bool IsNvrOrDvr(BaseUnit unit)
        {
            return (unit != null && unit.ChannelType == CHANNEL_TYPE.RECORDER &&
                    ((Recorder)unit).RecorderType == RECORDER_TYPE.NVR_DVR);
        }

        /// <summary>
        /// Raises a device event (DEV_EVENT, m_nParam = the event ID) for any channel whose parent
        /// is a device, as Evt_Sensor does for alarm inputs; dropped while the session is not yet
        /// event-on.
        /// </summary>
        public unsafe int Evt_DeviceEvent(xns_event_tag* pEvent)
        {
            BaseUnit device;

            EventObj EvtObj = new EventObj();
            BaseUnit channel;
            xns_device_event_tag* pInfo = (xns_device_event_tag*)pEvent->m_pData;

            DeviceSession DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);

            byte[] oid = new byte[10];
            Marshal.Copy(((IntPtr)pInfo->m_btOID), oid, 0, 10);
            channel = m_DataCenter.GetChannel(oid);

            if (channel == null || channel.Uuid == Guid.Empty)
            {
                return RET.ERR_RESOURCE;
            }

            device = m_DataCenter.GetChannel(channel.ParentUuid);
            if (device == null || device.DataType != DATA_TYPE.DEVICE)
            {
                return RET.ERR_RESOURCE;
            }

            if (DevSess != null && DevSess.m_bEventOn == false)
            {
                LogManager.OutputDebugString(string.Format("[INFO] DeviceCenter::Evt_DeviceEvent() UUID({0}), EventID({1}) Not yet Event On ", device.Uuid, pInfo->m_nEventID));
                return XnsErr.E_XNS_FAIL;
            }

            EvtObj.m_Uuid = channel.Uuid;
            EvtObj.m_ParentUuid = channel.ParentUuid;
            EvtObj.m_nCommand = EVENT_TYPE.DEV_EVENT;
            EvtObj.m_nParam = (int)pInfo->m_nEventID;

            if (((BaseComponent)device).m_TimeZone != null)
            {
                EvtObj.m_tLocalEvent = ((BaseComponent)device).m_TimeZone.ConvertTimeTToDateTime((uint)pInfo->m_nTime);
            }

            EvtObj.m_tDeviceEvent = pInfo->m_nTime;

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// An intelligent-video rule fired on a channel: the same device-event data, the rule's
        /// event ID in m_nParam.
        /// </summary>
        public unsafe int Evt_IVRuleInfo(xns_event_tag* pEvent)
        {
            return Evt_DeviceEvent(pEvent);
        }

        /// <summary>
        /// The device switched an alarm output: its ACTIVATION flag follows the status (1 = on),
        /// as in Res_AlarmOut, and the host gets UPDATE_STATUS for it.
        /// </summary>
        public unsafe int Evt_AlarmOut(xns_event_tag* pEvent)
        {
            xns_device_event_tag* pInfo = (xns_device_event_tag*)pEvent->m_pData;

            byte[] oid = new byte[10];
            Marshal.Copy(((IntPtr)pInfo->m_btOID), oid, 0, 10);
            BaseUnit channel = m_DataCenter.GetChannel(oid);

            if (channel == null || channel.ChannelType != CHANNEL_TYPE.ALARM_OUT)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_AlarmOut() - channel == nullptr || channel->ChannelType != ALARM_OUT");
                return RET.ERR_RESOURCE;
            }

            if (pInfo->m_nStatus == 1)
            {
                channel.StatusEx |= ENTITY_STATUS_EX.ACTIVATION;
            }
            else
            {
                channel.StatusEx &= ~ENTITY_STATUS_EX.ACTIVATION;
            }

            EventObj EvtObj = new EventObj(EVENT_TYPE.UPDATE_STATUS, SUB_EVENT_TYPE.UPDATE_OBJECT_BUILDING);
            EvtObj.m_Uuid = channel.Uuid;
            EvtObj.m_ParentUuid = channel.ParentUuid;
            EvtObj.m_lstData.Add(channel);

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// The SDK could not connect the session's device: its status is reset and the host gets
        /// UPDATE_STATUS with the mapped error.
        /// </summary>
        public unsafe int Evt_ConnectFail(xns_event_tag* pEvent)
        {
            DeviceSession DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);
            if (DevSess == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ConnectFail() - GetDeviceSessionByCnxID(pEvent->m_nCnxID) DevSess == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            BaseUnit device = m_DataCenter.GetChannel(DevSess.m_Uuid);
            if (device == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ConnectFail() - m_DataCenter->GetChannel(DevSess->m_Uuid) == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            device.Status = ENTITY_STATUS.NONE;
            device.StatusEx = ENTITY_STATUS_EX.NONE;

            EventObj EvtObj = new EventObj(EVENT_TYPE.UPDATE_STATUS, SUB_EVENT_TYPE.UPDATE_OBJECT_DEVICE);
            EvtObj.m_Uuid = device.Uuid;
            EvtObj.m_lstData.Add(device);
            EvtObj.m_nResCode = XnsErr2ResCode((uint)pEvent->m_nErrCode);

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// A device found by auto scan comes with the same data as an IP-install result and reaches
        /// the host the same way.
        /// </summary>
        public unsafe int Evt_DeviceAutoScan(xns_event_tag* pEvent)
        {
            return Evt_DeviceIPInstall(pEvent);
        }

        /// <summary>
        /// A notice of the SDK itself, with no device session: it is logged.
        /// </summary>
        public unsafe int Evt_CallbackEvent(xns_event_tag* pEvent)
        {
            LogManager.OutputDebugString(LOG_LEVEL.INFO, this, string.Format("[INFO] DeviceCenter::Evt_CallbackEvent() CnxID({0}), ErrCode({1})", pEvent->m_nCnxID, pEvent->m_nErrCode));
            return XnsErr.E_XNS_OK;
        }
    }
}
