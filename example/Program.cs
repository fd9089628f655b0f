// The host's part, and no more: a data center with one device, a manager interface that prints
// what DeviceMan answers and raises, and the device itself played through the SDK stand-in
// (stubs/XnsSdk.cs). It connects, waits for the device's objects, disconnects and exits 0; it
// exits 1 when the objects never come.
using System;
using System.Runtime.InteropServices;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using CommonLib.IManager;
using DataCenterLib;
using DllDeviceMan;

namespace Example
{
    /// <summary>The host's manager interface: prints what comes back.</summary>
    class Host : IBaseMan
    {
        public readonly ManualResetEvent ObjectsUpdated = new ManualResetEvent(false);
        public readonly ManualResetEvent Disconnected = new ManualResetEvent(false);

        public int OnResponse(RequestObj ReqObj)
        {
            Console.WriteLine("response {0}: {1}", ReqObj.m_nCommand, ReqObj.m_nResCode);
            if (ReqObj.m_nCommand == REQ_TYPE.DISCONNECT)
                Disconnected.Set();
            return 0;
        }

        public int OnResponseEx(RequestObj ReqObj) { return OnResponse(ReqObj); }

        public int OnEvent(EventObj EvtObj)
        {
            Console.WriteLine("event {0} {1}: {2}", EvtObj.m_nCommand, EvtObj.m_nSubCommand, EvtObj.m_nResCode);
            foreach (BaseObj Obj in EvtObj.m_lstData)
            {
                BaseUnit unit = Obj as BaseUnit;
                if (unit != null)
                    Console.WriteLine("  {0,-8} OID {1} uuid {2}", unit.ChannelType, unit.OID, unit.Uuid);
            }
            if (EvtObj.m_nCommand == EVENT_TYPE.UPDATE_OBJECT)
                ObjectsUpdated.Set();
            return 0;
        }

        public int OnEventEx(EventObj EvtObj) { return OnEvent(EvtObj); }

        public int OnMedia(MediaFrame frame) { return 0; }
    }

    static unsafe class Program
    {
        const string DeviceOID = "01000000000000000001";
        // The device's objects: the device itself, a camera (OID byte 0 = 4) and an alarm input (5).
        static readonly string[] ObjectOIDs = { DeviceOID, "04000000000000000101", "05000000000000000101" };

        // Kept in a field so that it lives as long as the SDK may call it.
        static readonly Dele_Device s_Device = PlayDevice;

        /// <summary>The device: accepts the login and answers the object-list request.</summary>
        static int PlayDevice(xns_request_tag* pReq)
        {
            switch (pReq->m_nCommand)
            {
                case XnsCmd.XNS_REQ_LOGIN:
                    RaiseEvent(XnsCmd.XNS_EVT_DEV_CONNECT, pReq->m_nCnxID, null);
                    break;

                case XnsCmd.XNS_REQ_OBJECT_LIST:
                    RaiseEvent(XnsCmd.XNS_EVT_DEV_OBJECTS, pReq->m_nCnxID, Objects(ObjectOIDs));
                    break;
            }
            return XnsErr.E_XNS_OK;
        }

        static void RaiseEvent(int nEventID, uint nCnxID, void* pData)
        {
            xns_event_tag evt = new xns_event_tag();
            evt.m_nEventID = nEventID;
            evt.m_nCnxID = nCnxID;
            evt.m_pData = pData;
            XnsSdk.RaiseEvent(evt);
        }

        /// <summary>The object list (left allocated: the event is handled later on the SDK's thread).</summary>
        static xns_objects_tag* Objects(string[] oids)
        {
            xns_object_tag* pObjs = (xns_object_tag*)Marshal.AllocHGlobal(sizeof(xns_object_tag) * oids.Length);
            for (int i = 0; i < oids.Length; i++)
            {
                byte[] btOID = new byte[10];
                CommUtil.ConvertstrOIDTbyteOID(ref btOID, oids[i]);
                pObjs[i] = new xns_object_tag();
                Marshal.Copy(btOID, 0, (IntPtr)pObjs[i].m_TargetOID, 10);
            }

            xns_objects_tag* pList = (xns_objects_tag*)Marshal.AllocHGlobal(sizeof(xns_objects_tag));
            pList->m_nCount = oids.Length;
            pList->m_pData = pObjs;
            return pList;
        }

        static int Main()
        {
            GlobalValue.MediaGatewayUuid = Guid.NewGuid();

            MGDataCenter dc = new MGDataCenter();
            Recorder device = new Recorder();
            device.Uuid = Guid.NewGuid();
            device.ParentUuid = GlobalValue.MediaGatewayUuid;
            device.Name = "Example device";
            device.OID = DeviceOID;
            device.m_lstTempParam[TEMP_PARAM_KEY.OID] = DeviceOID;
            device.NetInfo.SetAddress(ADDRESS_TYPE.IP_STR, "127.0.0.1", 4520);
            dc.AddChannel(device);

            Host host = new Host();
            XnsSdk.Device = s_Device;
            DeviceMan man = new DeviceMan(dc, host);
            int nExit = 0;

            try
            {
                RequestObj ReqObj = new RequestObj(REQ_TYPE.CONNECT);
                ReqObj.m_lstData.Add(device);
                man.Request(ReqObj);

                if (host.ObjectsUpdated.WaitOne(10000) != true)
                {
                    Console.WriteLine("no UPDATE_OBJECT from the device");
                    nExit = 1;
                }
                else
                {
                    ReqObj = new RequestObj(REQ_TYPE.DISCONNECT);
                    ReqObj.m_lstData.Add(device);
                    man.Request(ReqObj);
                    host.Disconnected.WaitOne(5000);
                }
            }
            finally
            {
                Console.WriteLine("disposing: disconnects what is left, stops the threads");
                man.Dispose();
            }

            Console.WriteLine("exit {0}", nExit);
            return nExit;
        }
    }
}
