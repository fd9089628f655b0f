// Stand-in for the outside library ConvertLib (conversions between the media server's XML data
// classes and the host's data classes). It holds only the members the project uses:
// MediaServerConverter.ConvertMonitoringInfo and ConvertObjectListMS.
using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using XmlLib;

namespace ConvertLib
{
    public static class MediaServerConverter
    {
        /// <summary>DDNS address type in MsDevice.AddressType.</summary>
        public const int ADDRESS_TYPE_DDNS = 4;

        /// <summary>
        /// One MonitoringCameraInfo per MONITORING_CAMERA_INFO, in the same order. Null info gives
        /// a MonitoringInfo with no cameras.
        /// </summary>
        public static MonitoringInfo ConvertMonitoringInfo(MONITORING_SERVER_INFO info)
        {
            MonitoringInfo result = new MonitoringInfo();

            if (info == null || info.MONITORING_CAMERA_INFO == null)
                return result;

            foreach (MONITORING_CAMERA_INFO camera in info.MONITORING_CAMERA_INFO)
            {
                result.m_lstMonitoringCameraInfo.Add(new MonitoringCameraInfo());
            }

            return result;
        }

        /// <summary>
        /// Each BaseComponent device becomes an MsDevice (address and port of IP_STR, DDNS id,
        /// AddressType 4 when a DDNS id is set else 0, OID, name); each Camera becomes an MsCamera
        /// (OID, name, status). Other items are skipped. Null list gives an empty ObjectList.
        /// </summary>
        public static ObjectList ConvertObjectListMS(List<BaseObj> list)
        {
            List<MsDevice> devices = new List<MsDevice>();
            List<MsCamera> cameras = new List<MsCamera>();

            if (list != null)
            {
                foreach (BaseObj obj in list)
                {
                    BaseComponent device = obj as BaseComponent;
                    if (device != null)
                    {
                        MsDevice msDevice = new MsDevice();
                        msDevice.OID = device.OID;
                        msDevice.Name = device.Name;
                        msDevice.MsUnit.Status = (uint)device.StatusEx;

                        if (device.NetInfo != null)
                        {
                            string address;
                            ushort port;
                            device.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out address, out port);
                            msDevice.Address = address;
                            msDevice.DevicePort = port;
                            msDevice.DdnsID = device.NetInfo.m_strDdnsID;
                            msDevice.AddressType = string.IsNullOrEmpty(device.NetInfo.m_strDdnsID) ? 0 : ADDRESS_TYPE_DDNS;
                        }

                        devices.Add(msDevice);
                        continue;
                    }

                    Camera camera = obj as Camera;
                    if (camera != null)
                    {
                        MsCamera msCamera = new MsCamera();
                        msCamera.OID = camera.OID;
                        msCamera.Name = camera.Name;
                        msCamera.MsUnit.Status = (uint)camera.StatusEx;
                        cameras.Add(msCamera);
                    }
                }
            }

            ObjectList result = new ObjectList();
            result.MsDevice = devices.ToArray();
            result.MsCamera = cameras.ToArray();
            return result;
        }
    }
}
