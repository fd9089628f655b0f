/*
 * Stands in for both ends of DeviceMan. TestHost records every response, event and media frame
 * DeviceMan hands the host, and lets a test block until a matching item arrives. TestDevice
 * installs itself as the SDK's device, logs every request, and answers each SDK command with a
 * handler the test sets. Its static helpers raise device events and build unmanaged SDK
 * structures. DeviceManFixture builds the data center with one recorder, then a DeviceMan over it,
 * and offers helpers to add units, log a device in, and read private fields. One fixture serves a
 * whole test class, and its Dispose releases DeviceMan.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using CommonLib.IManager;
using DataCenterLib;

namespace DllDeviceMan.Tests
{
    /// <summary>
    /// Plays the host: records what DeviceMan answers and raises, and waits for it.
    /// </summary>
    public class TestHost : IBaseMan
    {
        public readonly List<RequestObj> Responses = new List<RequestObj>();
        public readonly List<EventObj> Events = new List<EventObj>();
        public readonly List<MediaFrame> Frames = new List<MediaFrame>();

        public int OnResponse(RequestObj ReqObj) { return Add(Responses, ReqObj); }
        public int OnResponseEx(RequestObj ReqObj) { return Add(Responses, ReqObj); }
        public int OnEvent(EventObj EvtObj) { return Add(Events, EvtObj); }
        public int OnEventEx(EventObj EvtObj) { return Add(Events, EvtObj); }
        public int OnMedia(MediaFrame frame) { return Add(Frames, frame); }

        /// <summary>
        /// Adding under the host lock and pulsing wakes every Wait blocked on that lock, so it can
        /// look at the list again; the return value 0 is what DeviceMan receives from each
        /// callback.
        /// </summary>
        int Add<T>(List<T> list, T item)
        {
            lock (this) { list.Add(item); Monitor.PulseAll(this); }
            return 0;
        }

        /// <summary>Waits for the first item that matches, taking it from the list; null after the timeout.</summary>
        public T Wait<T>(List<T> list, Func<T, bool> match, int nTimeout = 5000) where T : class
        {
            // A fixed deadline means a wake-up for an item that doesn't match only waits out the
            // time that is left, not a fresh nTimeout.
            DateTime tEnd = DateTime.Now.AddMilliseconds(nTimeout);
            lock (this)
            {
                while (true)
                {
                    T found = list.Find(x => match(x));
                    // Removing the match means each item is returned once, so two waits for the
                    // same command get two different answers.
                    if (found != null) { list.Remove(found); return found; }
                    // For example, a 5000 ms wait woken after 1200 ms by an item that doesn't
                    // match waits again for about 3800 ms.
                    int nLeft = (int)(tEnd - DateTime.Now).TotalMilliseconds;
                    if (nLeft <= 0) return null;
                    Monitor.Wait(this, nLeft);
                }
            }
        }

        public RequestObj WaitResponse(REQ_TYPE cmd, int nTimeout = 5000) { return Wait(Responses, r => r.m_nCommand == cmd, nTimeout); }
        public EventObj WaitEvent(EVENT_TYPE cmd, int nTimeout = 5000) { return Wait(Events, e => e.m_nCommand == cmd, nTimeout); }

        public void Clear()
        {
            // Under the same lock as Add, so callbacks from DeviceMan threads can't add to a list
            // while it is being emptied.
            lock (this) { Responses.Clear(); Events.Clear(); Frames.Clear(); }
        }
    }

    /// <summary>
    /// Plays the device through the SDK stand-in: an answer per SDK command, and the events and
    /// frames a device raises.
    /// </summary>
    public unsafe class TestDevice
    {
        /// <summary>
        /// One handler per SDK command number; a command without a handler is answered E_XNS_OK.
        /// </summary>
        public readonly Dictionary<int, Dele_Device> Answers = new Dictionary<int, Dele_Device>();
        public readonly List<xns_request_tag> Requests = new List<xns_request_tag>();
        readonly Dele_Device m_Device;

        public TestDevice()
        {
            m_Device = new Dele_Device(OnRequest);
            // Assigns this instance as the SDK device, so requests from DeviceMan reach OnRequest.
            XnsSdk.Device = m_Device;
        }

        int OnRequest(xns_request_tag* pReq)
        {
            // The request is copied into the log before the handler runs, so it is logged even
            // when the handler answers later or raises events.
            lock (Requests) { Requests.Add(*pReq); }
            Dele_Device answer;
            lock (Answers) { Answers.TryGetValue(pReq->m_nCommand, out answer); }
            return (answer != null) ? answer(pReq) : XnsErr.E_XNS_OK;
        }

        public void Answer(int nXnsCmd, Dele_Device answer) { lock (Answers) { Answers[nXnsCmd] = answer; } }

        public xns_request_tag? LastRequest(int nXnsCmd)
        {
            lock (Requests)
            {
                // Searches from the end, so the most recent request with that command is returned,
                // or null when none was logged.
                int i = Requests.FindLastIndex(r => r.m_nCommand == nXnsCmd);
                return (i < 0) ? (xns_request_tag?)null : Requests[i];
            }
        }

        /// <summary>
        /// Builds an SDK event for a connection and hands it to the SDK's event path, as a device
        /// would raise it.
        /// </summary>
        public static void RaiseEvent(int nEventID, uint nCnxID, void* pData, int nErrCode = 0)
        {
            xns_event_tag evt = new xns_event_tag();
            evt.m_nEventID = nEventID;
            evt.m_nCnxID = nCnxID;
            evt.m_nErrCode = nErrCode;
            evt.m_pData = pData;
            XnsSdk.RaiseEvent(evt);
        }

        /// <summary>Unmanaged copy of a struct that stays valid for the rest of the run.</summary>
        public static T* New<T>(T value) where T : unmanaged
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(value, p, false);
            return (T*)p;
        }

        public static byte[] OID(string strOID)
        {
            // The OID is always 10 bytes, the size SetOID copies into SDK structures.
            byte[] btOID = new byte[10];
            CommUtil.ConvertstrOIDTbyteOID(ref btOID, strOID);
            return btOID;
        }

        public static void SetOID(byte* pDst, string strOID)
        {
            Marshal.Copy(OID(strOID), 0, (IntPtr)pDst, 10);
        }

        /// <summary>Objects answer for XNS_EVT_DEV_OBJECTS: one object per OID.</summary>
        public static xns_objects_tag* Objects(params string[] oids)
        {
            // One unmanaged block for the whole array, with each object's target OID set from the
            // matching string.
            xns_object_tag* pObjs = (xns_object_tag*)Marshal.AllocHGlobal(sizeof(xns_object_tag) * oids.Length);
            for (int i = 0; i < oids.Length; i++)
            {
                pObjs[i] = new xns_object_tag();
                SetOID(pObjs[i].m_TargetOID, oids[i]);
            }
            xns_objects_tag objs = new xns_objects_tag();
            objs.m_nCount = oids.Length;
            objs.m_pData = pObjs;
            return New(objs);
        }
    }

    /// <summary>
    /// One started DeviceMan per test class (its Release takes up to ~20 s), with a host, a device
    /// and a data center holding one device under this gateway.
    /// </summary>
    public class DeviceManFixture : IDisposable
    {
        public const string DeviceOID = "01000000000000000001";
        public readonly MGDataCenter DataCenter = new MGDataCenter();
        public readonly TestHost Host = new TestHost();
        public readonly TestDevice Device = new TestDevice();
        public readonly DeviceMan Man;
        public readonly Recorder Recorder;

        public DeviceManFixture()
        {
            // A fresh gateway Uuid is set before any device is added, so the recorder's ParentUuid
            // marks it as under this gateway.
            GlobalValue.MediaGatewayUuid = Guid.NewGuid();
            // The recorder is in the data center before DeviceMan is constructed, so DeviceMan can
            // see it from the start.
            Recorder = AddDevice(DeviceOID, "10.0.0.1", 4520, RECORDER_TYPE.NONE);
            Man = new DeviceMan(DataCenter, Host);
        }

        internal DeviceCenter Center { get { return Man.m_DevCenter; } }

        public Recorder AddDevice(string strOID, string strAddr, ushort nPort, RECORDER_TYPE type)
        {
            Recorder device = new Recorder();
            device.Uuid = Guid.NewGuid();
            device.ParentUuid = GlobalValue.MediaGatewayUuid;
            device.OID = strOID;
            device.RecorderType = type;
            // The OID is also stored as a temporary parameter next to the OID property.
            device.m_lstTempParam[TEMP_PARAM_KEY.OID] = strOID;
            device.NetInfo.SetAddress(ADDRESS_TYPE.IP_STR, strAddr, nPort);
            DataCenter.AddChannel(device);
            return device;
        }

        public T AddUnit<T>(BaseUnit parent, string strOID, CHANNEL_TYPE type) where T : BaseUnit, new()
        {
            T unit = new T();
            unit.Uuid = Guid.NewGuid();
            unit.ParentUuid = parent.Uuid;
            unit.OID = strOID;
            unit.ChannelType = type;
            DataCenter.AddChannel(unit);
            return unit;
        }

        /// <summary>
        /// Connects the device through DeviceMan: the device accepts the login and raises the
        /// connect event; returns the session's connection ID.
        /// </summary>
        public unsafe uint Connect(BaseComponent device)
        {
            // The login handler raises the connect event on the same connection ID the login
            // request carries, as a device that accepts it would.
            Device.Answer(XnsCmd.XNS_REQ_LOGIN, pReq =>
            {
                TestDevice.RaiseEvent(XnsCmd.XNS_EVT_DEV_CONNECT, pReq->m_nCnxID, null);
                return XnsErr.E_XNS_OK;
            });
            RequestObj ReqObj = new RequestObj(REQ_TYPE.CONNECT);
            ReqObj.m_lstData.Add(device);
            Man.Request(ReqObj);
            // The CONNECT answer can come before the session is up, so the loop below polls for
            // SESSION_ON for at most 500 times 10 ms, about five seconds.
            Host.WaitResponse(REQ_TYPE.CONNECT);
            for (int i = 0; i < 500 && (device.StatusEx & ENTITY_STATUS_EX.SESSION_ON) == 0; i++)
                Thread.Sleep(10);
            // Fails at once with a TimeoutException instead of letting later steps fail on a
            // missing session.
            if ((device.StatusEx & ENTITY_STATUS_EX.SESSION_ON) == 0)
                throw new TimeoutException("the device did not connect");
            return Center.GetDeviceSession(device.Uuid).m_nCnxID;
        }

        public static T Field<T>(object obj, string strName)
        {
            // Reads an instance field, public or not, by name; an unknown name makes GetField
            // return null, and the GetValue call then throws.
            return (T)obj.GetType().GetField(strName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(obj);
        }

        public void Dispose()
        {
            Man.Dispose();
        }
    }
}
