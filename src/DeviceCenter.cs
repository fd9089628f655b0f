/*
 * Connects a video-device SDK, reached through native structs and pointers, to the rest of the
 * program through m_IDevMan and the channel objects held in MGDataCenter. Outgoing work is queued
 * with PushXnsReqData, and each request sent to the SDK is parked in m_lstXnsResData under its
 * sequence ID. The Res_ handlers pair an SDK reply with that entry through PopXnsResData, or
 * through PeekXnsResData while progress replies are still arriving, translate the SDK error code
 * with XnsErr2ResCode and hand the result back through OnResponse or OnResponseEx. OnEvent finds
 * the DeviceSession for a connection ID in m_lstDevice and routes SDK events to the Evt_ handlers,
 * which raise EventObj notifications. Polling threads fill and drain the SNMP and monitoring
 * lists, each guarded by its own monitor, and Release stops every thread before it tears down the
 * sessions and the SDK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using ConvertLib;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using DataCenterLib;
using LogLib;
using XmlLib;
using SnmpLib;


namespace DllDeviceMan
{
    internal partial class DeviceCenter : IDisposable
    {
        /// <summary>
        /// Receiver of everything this class produces: responses go out through OnResponse or
        /// OnResponseEx and notifications through OnEvent or OnEventEx.
        /// </summary>
        public CommonLib.IManager.IBaseMan m_IDevMan;
        /// <summary>
        /// Created in the constructor with this instance passed in. DeleteAllDeviceSession asks it
        /// to drop all media sessions before device sessions are disconnected, and Release releases
        /// it after the SDK.
        /// </summary>
        public MediaCenter m_MedCenter;

        protected Dele_OnResponse OnResponseSink;
        protected Dele_OnEvent OnEventSink;
        protected Dele_OnVideo OnVideoSink;
        protected Dele_OnAudio OnAudioSink;
        protected Dele_OnMetadata OnMetadataSink;
        protected Dele_OnLog OnLogSink;

        /// <summary>
        /// Source of channel objects. Most handlers resolve a UUID, an OID byte array or an OID
        /// string to a BaseUnit here and treat a null result as a channel that no longer exists.
        /// </summary>
        protected MGDataCenter m_DataCenter;

        /// <summary>
        /// Set true by the constructor and cleared first in Release, before the joins on the
        /// request and response worker threads.
        /// </summary>
        protected bool m_bInit = false;
        /// <summary>
        /// Last sequence ID handed out by GetNextSeqID. It is guarded by the monitor on this
        /// instance and is never left at 0 after a call.
        /// </summary>
        protected UInt16 m_nSeqID = 0;
        /// <summary>
        /// Last connection ID handed out by GetNextCnxID. It shares the monitor on this instance
        /// with m_nSeqID.
        /// </summary>
        protected uint m_nBaseCnxID = 0;

        /// <summary>
        /// All device sessions. Every reader and writer locks the list itself with Monitor, and
        /// each lookup returns the first matching entry in list order.
        /// </summary>
        protected List<DeviceSession> m_lstDevice;
        /// <summary>
        /// Requests already sent to the SDK and waiting for a reply, keyed by sequence ID.
        /// PushXnsResData adds entries, PopXnsResData removes them, and the two PeekXnsResData
        /// overloads read them without removing.
        /// </summary>
        protected List<XnsReqData> m_lstXnsResData;
        /// <summary>
        /// Outgoing requests not yet sent, in FIFO order. PushXnsReqData enqueues and PopXnsReqData
        /// dequeues, both under the queue's own monitor.
        /// </summary>
        protected Queue<XnsReqData> m_queReqData;

        /// <summary>
        /// Both threads are started by the constructor and joined in Release after m_bInit has been
        /// cleared.
        /// </summary>
        protected Thread m_ReqWaitDataThread;
        protected Thread m_ResWaitDataThread;

        /// <summary>
        /// Each polling thread below has a paired bool that its loop tests before every pass.
        /// Release clears the flag before joining that thread, and the constructor sets it before
        /// Start.
        /// </summary>
        protected Thread m_SnmpInfoThread;
        protected bool m_bSnmpInfo;

        protected Thread m_EventSnmpInfoThread;
        protected bool m_bEventSnmpInfo;

        protected Thread m_MonitoringInfoThread;
        protected bool m_bMonitoringInfo;

        protected Thread m_EventMonitoringInfoThread;
        protected bool m_bEventMonitoringInfo;

        /// <summary>
        /// SNMP results waiting to be raised as events. Res_GetSnmp, Res_GetSnmpNoResponse and
        /// UpdateObjectsSnmp add to m_lstSnmpInfo, and Thread_EventSnmpInfo drains all three lists
        /// every SNMP_RESOURCE_MONITOR_TIME.
        /// </summary>
        protected List<SnmpData> m_lstSnmpInfo;
        protected List<NVRSnmpData> m_lstNvrSnmpInfo;
        protected List<DVRSnmpData> m_lstDvrSnmpInfo;

        /// <summary>
        /// Monitoring results waiting for Thread_EventMonitoringInfo. Thread_GetMonitoringInfo adds
        /// entries for devices without a session, and Res_GetMonitoringInfo adds entries built from
        /// media-server replies.
        /// </summary>
        protected List<MonitoringInfo> m_lstMonitoringInfo;

        /// <summary>
        /// Ten-byte OID of this media gateway, built by SetMediaGatewayOID. Byte 0 is 0, bytes 1 to
        /// 6 come from a MAC address, byte 7 is 1 and bytes 8 and 9 are 0.
        /// </summary>
        protected byte[] m_btMGOID;

        /// <summary>
        /// Milliseconds between passes of Thread_EventSnmpInfo, that is 10 s.
        /// </summary>
        protected uint SNMP_RESOURCE_MONITOR_TIME = 10000;
        /// <summary>
        /// Milliseconds between passes of the two monitoring threads, that is 60 s.
        /// Thread_GetMonitoringInfo waits it out in 100 ms steps, while Thread_EventMonitoringInfo
        /// waits it out in one Sleep call.
        /// </summary>
        protected uint MONITORING_INFO_TIME = 60000;

        /// <summary>
        /// Passed as the fallback to SystemConfig.GetValue("Log", ...) when the constructor reads
        /// the log level.
        /// </summary>
        protected uint DEFAULT_SP_LOG_LEVEL = 3;
        protected int m_nLogLevel = 0;

        /// <summary>
        /// Read once from the DVR_DASHBOARD setting when the instance is built. Any nonzero value
        /// makes it true.
        /// </summary>
        protected bool bDVRDashboard = (SystemConfig.GetValue("DVR_DASHBOARD", 0) != 0);

        #region "Public methods"

        /// <summary>
        /// Builds the session and request collections, starts the six worker threads, and then sets
        /// up the gateway OID, the SDK and logging, in that order.
        /// </summary>
        public DeviceCenter(MGDataCenter dc, CommonLib.IManager.IBaseMan IMedMan)
        {
            m_DataCenter = dc;
            m_IDevMan = IMedMan;

            m_MedCenter = new MediaCenter(IMedMan, this, dc);
            // These collections exist before any thread starts. The methods that lock them, such
            // as PopXnsReqData and PopXnsResData, would throw on a null list because Monitor.Enter
            // rejects null.
            m_lstDevice = new List<DeviceSession>();
            m_lstXnsResData = new List<XnsReqData>();
            m_queReqData = new Queue<XnsReqData>();

            m_bInit = true;
            m_nSeqID = 0;
            // The "Log" setting, or 3 when it is absent, is kept in m_nLogLevel and applied by
            // SetLogger as the last step of construction.
            m_nLogLevel = SystemConfig.GetValue("Log", (int)DEFAULT_SP_LOG_LEVEL);

            // RequestWaitData
            m_ReqWaitDataThread = new Thread(Thread_RequestWaitData);
            m_ReqWaitDataThread.Name = "RequestWaitData";
            m_ReqWaitDataThread.Start();

            // ResponseWaitData
            m_ResWaitDataThread = new Thread(Thread_ResponseWaitData);
            m_ResWaitDataThread.Name = "ResponseWaitData";
            m_ResWaitDataThread.Start();


            // GetSnmpInfo
            m_lstSnmpInfo = new List<SnmpData>();
            // All three SNMP lists are created before Thread_EventSnmpInfo starts, because that
            // loop enters a monitor on each of them on every pass.
            m_lstNvrSnmpInfo = new List<NVRSnmpData>();
            m_lstDvrSnmpInfo = new List<DVRSnmpData>();
            // The flag is set before Start so that the loop condition is already true on the
            // thread's first check. Otherwise the while loop would end at once.
            m_bSnmpInfo = true;
            m_SnmpInfoThread = new Thread(Thread_GetSnmpInfo);
            m_SnmpInfoThread.Name = "GetSnmpInfo";
            m_SnmpInfoThread.Start();

            // EventSnmpInfo
            m_bEventSnmpInfo = true;
            m_EventSnmpInfoThread = new Thread(Thread_EventSnmpInfo);
            m_EventSnmpInfoThread.Name = "EventSnmpInfo";
            m_EventSnmpInfoThread.Start();


            // GetMonitoringInfo
            m_lstMonitoringInfo = new List<MonitoringInfo>();
            // m_lstMonitoringInfo was created just above, before both monitoring threads start,
            // because both threads lock it on their first pass.
            m_bMonitoringInfo = true;
            m_MonitoringInfoThread = new Thread(Thread_GetMonitoringInfo);
            m_MonitoringInfoThread.Name = "GetMonitoringInfo";
            m_MonitoringInfoThread.Start();

            m_bEventMonitoringInfo = true;
            m_EventMonitoringInfoThread = new Thread(Thread_EventMonitoringInfo);
            m_EventMonitoringInfoThread.Name = "EventMonitoringInfo";
            m_EventMonitoringInfoThread.Start();

            // Allocated before SetMediaGatewayOID, which writes all ten bytes of this array in
            // place.
            m_btMGOID = new byte[10];
            SetMediaGatewayOID();

            XnsInit("");
            SetLogger(m_nLogLevel);
        }

        /// <summary>
        /// Reads a NUL-terminated byte string from native memory into strDst. The scan finds the
        /// terminator and len counts it too, so "AB" followed by NUL gives len 3. All len bytes are
        /// copied and decoded, and the string is then cut at the first '\0', which removes the
        /// decoded terminator. An empty source gives len 1 and ends as "". A null encoding falls
        /// back to code page 0, the system's default ANSI page.
        /// </summary>
        public static unsafe void ConvertCharToString(sbyte* szSrc, ref string strDst, Encoding encoding)
        {
            string test;
            int len = 0;
            sbyte* pChar = szSrc;

            // The do-while runs only when the first byte is not NUL, so pChar always stops on the
            // terminator and never steps past it.
            if (*szSrc != '\0')
            {
                do
                {
                    pChar++;

                } while (*pChar != '\0');
            }

            len = (int)(pChar - szSrc + 1);

            byte[] destination = new byte[len];
            Marshal.Copy((IntPtr)szSrc, destination, 0, len);

            if (encoding != null)
            {
                test = encoding.GetString(destination, 0, len);
                strDst = test;
            }
            else
            {
                test = Encoding.GetEncoding(0).GetString(destination, 0, len); // (0) Default encoding in Windows
                strDst = test;
            }

            // The copied bytes include the terminator, which decodes to '\0'. Removing from the
            // first '\0' leaves only the text before it.
            int index = strDst.IndexOf('\0');
            if(index > -1) strDst = strDst.Remove(index);
        }

        /// <summary>
        /// Same scan, copy and trim as the overload above, but it always decodes with code page 0.
        /// OnLog, Evt_DeviceIPInstall, Evt_PosResult and Res_NvrChannelInfo use it for SDK strings.
        /// </summary>
        public static unsafe void ConvertCharToString(sbyte* szSrc, ref string strDst)
        {
            string test;
            int len = 0;
            sbyte* pChar = szSrc;

            if (*szSrc != '\0')
            {
                do
                {
                    pChar++;

                } while (*pChar != '\0');
            }

            len = (int)(pChar - szSrc + 1);

            byte[] destination = new byte[len];
            Marshal.Copy((IntPtr)szSrc, destination, 0, len);
            test = Encoding.GetEncoding(0).GetString(destination, 0, len); // (0) Default encoding in Windows
            strDst = test;

            int index = strDst.IndexOf('\0');
            if (index > -1) strDst = strDst.Remove(index);
        }

        /// <summary>
        /// Returns E_XNS_OK when the ten bytes at ucOID equal btOID, and -1 otherwise. A btOID that
        /// is not exactly 10 bytes long fails at once, and ucOID must point at 10 readable bytes.
        /// </summary>
        public static unsafe int CompareOID(byte[] btOID, byte* ucOID)
        {
            if (btOID.Length != 10)
                return -1;

            for (int i = 0; i < 10; i++)
            {
                if (btOID[i] != ucOID[i])
                    return -1;
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Managed form of the comparison. Both arrays must be exactly 10 bytes long, and every
        /// byte must match.
        /// </summary>
        public static int CompareOID(byte[] btOID1, byte[] btOID2)
        {
            if (btOID1.Length != 10 || btOID2.Length != 10)
                return -1;

            for (int i = 0; i < 10; i++)
            {
                if (btOID1[i] != btOID2[i])
                    return -1;
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Works like CompareOID but skips bytes 1 to 6, the positions SetMediaGatewayOID fills
        /// from the MAC address. Two OIDs that differ only there still match. Example: arrays that
        /// differ only at index 3 return E_XNS_OK, while arrays that differ at index 7 return -1.
        /// </summary>
        public static unsafe int CompareOIDWithoutMAC(byte[] btOID, byte* ucOID)
        {
            if (btOID.Length != 10)
                return -1;

            for (int i = 0; i < 10; i++)
            {
                if (1 <= i && i <= 6) continue;
                if (btOID[i] != ucOID[i])
                    return -1;
            }

            return XnsErr.E_XNS_OK;
        }


        /// <summary>
        /// Managed form of the pointer overload above, with the same skipped range of bytes 1 to 6.
        /// </summary>
        public static int CompareOIDWithoutMAC(byte[] btOID1, byte[] btOID2)
        {
            if (btOID1.Length != 10 || btOID2.Length != 10)
                return -1;

            for (int i = 0; i < 10; i++)
            {
                if (1 <= i && i <= 6) continue;
                if (btOID1[i] != btOID2[i])
                    return -1;
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Skips only byte 7, the byte SetMediaGatewayOID sets to 1 for the gateway. All other
        /// bytes must match, so arrays that differ only at index 7 return E_XNS_OK.
        /// </summary>
        public static int CompareOIDWithOutDevice(byte[] btOID1, byte[] btOID2)
        {
            if (btOID1.Length != 10 || btOID2.Length != 10)
                return -1;

            for (int i = 0; i < 10; i++)
            {
                if (i == 7) continue;

                if (btOID1[i] != btOID2[i])
                    return -1;
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Maps an SDK error code to the RES_CODE reported upward. NOT_LOGIN is tested before the
        /// switch. Codes missing from the outer switch fall into nested switches in turn: the stop,
        /// metadata and code-server group, then the firmware group, then the disk group. Anything
        /// still unmatched becomes OTHER_ERROR. Several SDK codes share one result:
        /// NO_DEVICE_RESPONSE and STATUS_NOT_READY both give DEV_NOT_READY, and CONNECT_TIME_OUT
        /// and TIME_OUT both give TIME_OUT.
        /// </summary>
        public static RES_CODE XnsErr2ResCode(uint nErrCode)
        {
            if (nErrCode == XnsErr.E_XNS_NOT_LOGIN)
                return RES_CODE.NOT_LOGIN_YET;

            switch (nErrCode)
            {

            case XnsErr.E_XNS_OK: return RES_CODE.NOERR;
            case XnsErr.E_XNS_INVALID_HANDLE: return RES_CODE.OTHER_ERROR;
            // A missing reply is reported as INVALID_REQUEST. This differs from NO_DEVICE_RESPONSE
            // on the next line, which becomes DEV_NOT_READY.
            case XnsErr.E_XNS_NO_RESPONSE: return RES_CODE.INVALID_REQUEST;
            case XnsErr.E_XNS_NO_DEVICE_RESPONSE: return RES_CODE.DEV_NOT_READY;
            case XnsErr.E_XNS_NOT_SUPPORT_VERSION: return RES_CODE.NOT_SUPPORTED;
            case XnsErr.E_XNS_INVALID_ID: return RES_CODE.INVALID_ID;
            case XnsErr.E_XNS_INVALID_PASSWD: return RES_CODE.INVALID_PW;
            case XnsErr.E_XNS_AUTHORITY_NOT_ENOUGH: return RES_CODE.AUTHORIZATION_DENIED;
            case XnsErr.E_XNS_NOT_SUPPORT: return RES_CODE.NOT_SUPPORTED;
            case XnsErr.E_XNS_ALREADY_CONNECT: return RES_CODE.ALREADY_CONNECT;
            case XnsErr.E_XNS_BUSY: return RES_CODE.DEVICE_BUSY;
            case XnsErr.E_XNS_CORE_OVERLOAD: return RES_CODE.CORE_BUSY;
            case XnsErr.E_XNS_NOT_LOGIN: return RES_CODE.NOT_LOGIN_YET; // same result code with NOT LOGIN YET
            case XnsErr.E_XNS_OPEN_FAIL: return RES_CODE.ALREADY_READ_ONLY;
            case XnsErr.E_XNS_STATUS_NOT_READY: return RES_CODE.DEV_NOT_READY;
            case XnsErr.E_XNS_ALREADY_RESERVED: return RES_CODE.ALREADY_RESERVED;
            case XnsErr.E_XNS_UPNP_NOT_INIT: return RES_CODE.NO_DEVICE_RESPONSE;
            case XnsErr.E_XNS_FAIL_CONNECT: return RES_CODE.CONNECT_FAIL;
            case XnsErr.E_XNS_CONNECT_TIME_OUT: return RES_CODE.TIME_OUT;
            case XnsErr.E_XNS_TIME_OUT: return RES_CODE.TIME_OUT;
            case XnsErr.E_XNS_INTERNAL_ERR: return RES_CODE.INTERNAL_ERROR;
            case XnsErr.E_XNS_INVALID_PARAMETER: return RES_CODE.INVALID_PARAMETER;
            case XnsErr.E_XNS_ALREADY_OPENCHANNEL: return RES_CODE.INVALID_ID;
            case XnsErr.E_XNS_NOT_ENOUGH_RSC: return RES_CODE.RESOURCE_UNAVAILABLE;
            case XnsErr.E_XNS_INVALID_DATETIME: return RES_CODE.INVALID_DATETIME;
            case XnsErr.E_XNS_NAS_NOT_CONNECTED: return RES_CODE.NAS_NOT_CONNECTED;
            case XnsErr.E_XNS_SCHEDULE_OVERLAP: return RES_CODE.SCHEDULE_OVERLAP;
            case XnsErr.E_XNS_ALREADY_CHANGED: return RES_CODE.ALREADY_CHANGED;
            case XnsErr.E_XNS_ALREADY_REMOVED: return RES_CODE.ALREADY_REMOVED;
            case XnsErr.E_XNS_UNMATCH_FDATA_SIZE: return RES_CODE.SIZE_UNMATCHED;
            case XnsErr.E_XNS_ALREADY_STARTED: return RES_CODE.ALREADY_STARTED;
            case XnsErr.E_XNS_OPERATOR_DENIED: return RES_CODE.OPERATOR_DENIED;
            case XnsErr.E_XNS_PTZ_CONTROLLED: return RES_CODE.PTZ_CONTROLLED;
            case XnsErr.E_XNS_CAM_NO_INFO: return RES_CODE.NO_MEDIA_INFO;
            case XnsErr.E_XNS_CAM_NO_VIDEO: return RES_CODE.NO_MEDIA_VIDEO;
            case XnsErr.E_XNS_CAM_NO_AUDIO: return RES_CODE.NO_MEDIA_AUDIO;
            case XnsErr.E_XNS_CAM_LAYER: return RES_CODE.LAYER;
            case XnsErr.E_XNS_CAM_UNSUPPORTED_FORMAT: return RES_CODE.UNSUPPORTED_FILE_TYPE;
            case XnsErr.E_XNS_CAM_OPEN_FILE_FAIL: return RES_CODE.OPEN_FILE_FAIL;
            case XnsErr.E_XNS_CAM_NO_DSP: return RES_CODE.NO_PLAYER;
            case XnsErr.E_XNS_CAM_FAIL_VIDEO_ENCODE: return RES_CODE.FAIL_VIDEO_ENCODE;
            case XnsErr.E_XNS_CAM_NONE_PROVIDER_STREAM: return RES_CODE.NONE_PROVIDER_STREAM;
            case XnsErr.E_XNS_CAM_NOT_OPEN_VIDEO: return RES_CODE.NONE_OPEN_VIDEO;
            case XnsErr.E_XNS_CAM_VIDEO_EOF: return RES_CODE.VIDEO_EOF;
            case XnsErr.E_XNS_CAM_AUDIO_EOF: return RES_CODE.AUDIO_EOF;
            case XnsErr.E_XNS_CAM_ALREADY_RECORD: return RES_CODE.ALREADY_RECORD;
            case XnsErr.E_XNS_CAM_NOT_RECORD: return RES_CODE.NOT_RECORD;
            case XnsErr.E_XNS_CAM_PLAYER_PLAY: return RES_CODE.PLAYER_PLAY;
            case XnsErr.E_XNS_CAM_PLAYER_PAUSE: return RES_CODE.PLAYER_PAUSE;
            case XnsErr.E_XNS_CAM_FIND_FAIL: return RES_CODE.FIND_FAIL;
            case XnsErr.E_XNS_CAM_PLAYER_FAST: return RES_CODE.PLAYER_FAST;
            case XnsErr.E_XNS_AUTOMODE: return RES_CODE.AUTOMODE;
            case XnsErr.E_XNS_PTZMODE: return RES_CODE.PTZMODE;
            case XnsErr.E_XNS_OSDMENU: return RES_CODE.OSDMENU;
            case XnsErr.E_XNS_PWMODE: return RES_CODE.PWMODE;    //pw menu on while typing p/w
            case XnsErr.E_XNS_NONE_BEEPER: return RES_CODE.NONE_BEEPER;
            case XnsErr.E_XNS_NONE_LDD: return RES_CODE.NONE_LDD;
            case XnsErr.E_XNS_NO_SENSOR_FILM: return RES_CODE.NO_SENSOR_FILM;
            case XnsErr.E_XNS_NOTBSL_FILTER: return RES_CODE.NOTBSL_FILTER; // device not support bsl filter (block,sunshade,light)
            case XnsErr.E_XNS_SD_NOT_READY: return RES_CODE.SD_NOT_READY;
            case XnsErr.E_XNS_LICENSE_INVALID_KEY: return RES_CODE.INVALID_KEY;
            case XnsErr.E_XNS_LICENSE_EXPIRE: return RES_CODE.EXPIRED;
            case (uint)XnsErr.E_XNS_CAP_VERSION_FORMAT: return RES_CODE.CAP_VERSION_FORMAT;
            
            case XnsErr.E_XNS_SERVER_MODE: return RES_CODE.WRONG_MODE;

            case (uint)XnsErr.E_XNS_NOT_USE_FUNCTION: return RES_CODE.NOT_USE_FUNCTION;
            // Codes not listed above are tried against each inner group in turn. Only the
            // innermost default produces OTHER_ERROR, so a code absent from every group ends
            // there.
            default:
                switch (nErrCode)
                {
	                case (uint)XnsErr.E_XNS_ERROR_STOP: return RES_CODE.ERROR_SET_NOT_END;
                    case (uint)XnsErr.E_XNS_NOT_DETECT_METADATA: return RES_CODE.NOT_DETECT_METADATA;
                    case (uint)XnsErr.E_XNS_CODE_SERVER_NOT_FOUND: return RES_CODE.CODE_SERVER_NOT_FOUND;
                    case (uint)XnsErr.E_XNS_CODE_PASSWORD_FAIL: return RES_CODE.CODE_PASSWORD_FAIL;
                    case (uint)XnsErr.E_XNS_CODE_OTHER_ERROR: return RES_CODE.CODE_OTHER_ERROR;
                    default:
                        switch (nErrCode)
	                    {
		                    case (uint)XnsErr.E_XNS_FW_NOT_FOUND: return RES_CODE.FW_NOT_FOUND;
		                    case (uint)XnsErr.E_XNS_FW_LIST_ERROR: return RES_CODE.FW_LIST_ERROR;
		                    case (uint)XnsErr.E_XNS_FW_SIZE_MISMATCH: return RES_CODE.FW_SIZE_MISMATCH;
		                    case (uint)XnsErr.E_XNS_FW_TEMP_FLASH_ERROR: return RES_CODE.FW_TEMP_FLASH_ERROR;
		                    case (uint)XnsErr.E_XNS_FW_WRITE_ERROR: return RES_CODE.FW_WRITE_ERROR;
		                    case (uint)XnsErr.E_XNS_FW_OPEN_ERROR: return RES_CODE.FW_OPEN_ERROR;
		                    default:
                                switch (nErrCode)
			                    {
			                        case (uint)XnsErr.E_XNS_DISKFAIL_NOT_SPECIFIED: return RES_CODE.DISK_FAIL_NOT_SPECIFIED ; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_ALREADY_COMMON: return RES_CODE.DISK_FAIL_ALREADY_COMMON; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_RSV_IS_EMPTY: return RES_CODE.DISK_FAIL_RSV_IS_EMPTY; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_ALREADY_REGISTED: return RES_CODE.DISK_FAIL_ALREADY_REGISTED; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_RSV_ALLOCATED: return RES_CODE.DISK_FAIL_RSV_ALLOCATED; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_RSV_RECORDING: return RES_CODE.DISK_FAIL_RSV_RECORDING; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_ALLOC_STANDBY: return RES_CODE.DISK_FAIL_ALLOC_STANDBY; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_ALLOC_COMMON: return RES_CODE.DISK_FAIL_ALLOC_COMMON; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_NO_MORE_RESERVED: return RES_CODE.DISK_FAIL_NO_MORE_RESERVED; 
	                                case (uint)XnsErr.E_XNS_DISKFAIL_NO_MORE_ALLOCATED: return RES_CODE.DISK_FAIL_NO_MORE_ALLOCATED; 
	                                default:	return RES_CODE.OTHER_ERROR;
			                    }
		                    }
                }
            }
        }


        /// <summary>
        /// Looks under HKLM for a subkey named after the vendor and, inside it, for a subkey whose
        /// name equals strModel under ordinal, case-sensitive string equality. The model counts as
        /// supported only when its "Device ID" value reads as a nonzero Int32. A missing vendor
        /// key, a missing model, an ID of zero or any exception returns false; a value that fails
        /// the Int32 cast is one example of such an exception. The vendor key is closed in finally
        /// on every path.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CheckDeviceSupported(String strVendor, String strModel)
        {
            RegistryKey oRegKey = null;
            Exception e = null;
            string[] strNames = null;
            String strPath;
            string strNameElem = null;
            int nDeviceID = 0;
            

            try
            {
                strPath = string.Format("SOFTWARE\\Quavilor\\Velnelor\\TSM-2100\\XNS\\Vendor\\{0}", strVendor);
                oRegKey = Registry.LocalMachine.OpenSubKey(strPath);

                if (oRegKey == null)
                    return false;

                strNames = oRegKey.GetSubKeyNames();

                for (int i = 0; i < strNames.Length; i++)
                {
                    strNameElem = strNames[i];

                    if (strNameElem == strModel)
                    {
                        // Registry.GetValue needs the full key name with the hive prefix, unlike
                        // OpenSubKey above, which was given a path relative to LocalMachine.
                        strPath = "HKEY_LOCAL_MACHINE\\" + strPath + "\\" + strModel;

                        // A missing "Device ID" value yields the default 0 and is treated the same
                        // as an ID of 0.
                        nDeviceID = (Int32)Registry.GetValue(strPath, "Device ID", 0);
                        if (nDeviceID == 0)
                            return false;

                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                e = ex;
                LogManager.OutputDebugString("[EXCEPTION] DeviceCenter::CheckDevivceSupported() " + e.Message);
                return false;
            }
            finally
            {
                if (oRegKey != null)
                    oRegKey.Close();
            }

            return false;
        }

        /// <summary>
        /// Shuts down in a fixed order: the worker threads first, then the device sessions, then
        /// the SDK, then the media center. Each thread gets 5 s to end after its flag is cleared
        /// and is aborted if it has not ended. Abort is followed by a Join with no timeout, which
        /// waits for the abort to complete. Dispose(true) calls this method.
        /// </summary>
        public void Release()
        {
            // Cleared before the request and response threads are joined. Nothing else in Release
            // signals those two threads.
            m_bInit = false ;
            if (!m_ReqWaitDataThread.Join(5000))
            {
                if (m_ReqWaitDataThread.IsAlive)
                {
                    m_ReqWaitDataThread.Abort();
                    m_ReqWaitDataThread.Join();
                }
            }

            if (!m_ResWaitDataThread.Join(5000))
            {
                if (m_ResWaitDataThread.IsAlive)
                {
                    m_ResWaitDataThread.Abort();
                    m_ResWaitDataThread.Join();
                }
            }

            m_bSnmpInfo = false;
            if (!m_SnmpInfoThread.Join(5000))
            {
                if (m_SnmpInfoThread.IsAlive)
                {
                    m_SnmpInfoThread.Abort();
                    m_SnmpInfoThread.Join();
                }
            }

            // Thread_EventSnmpInfo checks its flag only between its 10 s sleeps, so this 5 s join
            // can run out and end in Abort.
            m_bEventSnmpInfo = false;
            if (!m_EventSnmpInfoThread.Join(5000))
            {
                if (m_EventSnmpInfoThread.IsAlive)
                {
                    m_EventSnmpInfoThread.Abort();
                    m_EventSnmpInfoThread.Join();
                }
            }

            // The wait in Thread_GetMonitoringInfo's finally also checks this flag every 100 ms,
            // so that thread can leave within the 5 s join.
            m_bMonitoringInfo = false;
            if (!m_MonitoringInfoThread.Join(5000))
            {
                if (m_MonitoringInfoThread.IsAlive)
                {
                    m_MonitoringInfoThread.Abort();
                    m_MonitoringInfoThread.Join();
                }
            }

            // Thread_EventMonitoringInfo sleeps for MONITORING_INFO_TIME in a single call. While
            // it sleeps, the 5 s join runs out and the thread is aborted.
            m_bEventMonitoringInfo = false;
            if (!m_EventMonitoringInfoThread.Join(5000))
            {
                if (m_EventMonitoringInfoThread.IsAlive)
                {
                    m_EventMonitoringInfoThread.Abort();
                    m_EventMonitoringInfoThread.Join();
                }
            }

            // Sessions are dropped only after every thread has stopped. DeleteAllDeviceSession
            // sends a disconnect for each session before it clears the list.
            DeleteAllDeviceSession();

            // The SDK is released only after the disconnect requests for all sessions have been
            // issued.
            xns_Release();

            if (m_MedCenter != null)
                m_MedCenter.Release();

            GC.Collect();
        }

        /// <summary>
        /// Every SNMP_RESOURCE_MONITOR_TIME, drains the three SNMP lists and raises one event with
        /// an empty UUID for each list that is not empty: SNMP_INFO, SNMP_NVR_INFO or
        /// SNMP_DVR_INFO. Entries whose UUID no longer resolves in the data center are dropped.
        /// Each list has its own try block, so an exception in one block is logged and the other
        /// two still run in that pass.
        /// </summary>
        public void Thread_EventSnmpInfo()
        {
            EventObj EvtObj = null;

            while (m_bEventSnmpInfo == true)
            {
                SnmpInfo SnmpInfo = new SnmpInfo();
                List<SnmpData> lstRemainInfo = null;

                try
                {

                    // The general list is copied and cleared under its lock, and the data-center
                    // lookups then run on the copy after the lock is released. Producers are
                    // therefore held up only for the copy.
                    Monitor.Enter(m_lstSnmpInfo);

                    lstRemainInfo = new List<SnmpData>(m_lstSnmpInfo);

                    m_lstSnmpInfo.Clear();

                    Monitor.Exit(m_lstSnmpInfo);

                    foreach (SnmpData Data in lstRemainInfo)
                    {
                        BaseUnit ChannelInfo = m_DataCenter.GetChannel(Data.m_Uuid);

                        if (ChannelInfo != null)
                        {
                            // The live channel's CreateTime is stamped onto the entry before the
                            // entry is sent.
                            Data.m_nCreateTime = ChannelInfo.CreateTime;
                            SnmpInfo.m_lstSnmpData.Add(Data);
                        }
                    }


                    // An event is raised only when at least one entry survived the filter, so a
                    // pass with nothing queued sends nothing.
                    if (SnmpInfo != null && SnmpInfo.m_lstSnmpData.Count > 0)
                    {
                        EvtObj = new EventObj();
                        EvtObj.m_Uuid = Guid.Empty;
                        EvtObj.m_nCommand = EVENT_TYPE.SNMP_INFO;
                        EvtObj.m_lstData.Add(SnmpInfo);

                        m_IDevMan.OnEventEx(EvtObj);
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] -1 DeviceCenter::Thread_EventSnmpInfo() - {0}\n{1}", e.Message, e.StackTrace));
                }
                finally
                {

                }

                try
                {
                    // Unlike the first block, the NVR list is filtered while its lock is held and
                    // then cleared. Entries whose channel is gone are discarded along with the
                    // rest.
                    Monitor.Enter(m_lstNvrSnmpInfo);

                    NVRSnmpInfo nvrSnmpInfo = new NVRSnmpInfo();
                    foreach (NVRSnmpData Data in m_lstNvrSnmpInfo)
                    {
                        BaseUnit ChannelInfo = m_DataCenter.GetChannel(Data.m_Uuid);

                        if (ChannelInfo != null)
                        {
                            nvrSnmpInfo.m_lstNvrSnmpData.Add(Data);
                        }
                    }

                    m_lstNvrSnmpInfo.Clear();
                    Monitor.Exit(m_lstNvrSnmpInfo);

                    if (nvrSnmpInfo != null && nvrSnmpInfo.m_lstNvrSnmpData.Count > 0)
                    {

                        EvtObj = new EventObj();
                        EvtObj.m_Uuid = Guid.Empty;
                        EvtObj.m_nCommand = EVENT_TYPE.SNMP_NVR_INFO;
                        EvtObj.m_lstData.Add(nvrSnmpInfo);
                        m_IDevMan.OnEventEx(EvtObj);
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] -2 DeviceCenter::Thread_EventSnmpInfo() - {0}\n{1}", e.Message, e.StackTrace));
                }
                finally
                {

                }

                try
                {
                    // Same pattern as the NVR block, applied to the DVR list and raised as
                    // SNMP_DVR_INFO.
                    Monitor.Enter(m_lstDvrSnmpInfo);

                    DVRSnmpInfo dvrSnmpInfo = new DVRSnmpInfo();
                    foreach (DVRSnmpData Data in m_lstDvrSnmpInfo)
                    {
                        BaseUnit ChannelInfo = m_DataCenter.GetChannel(Data.m_Uuid);

                        if (ChannelInfo != null)
                        {
                            dvrSnmpInfo.m_lstDvrSnmpData.Add(Data);
                        }
                    }

                    m_lstDvrSnmpInfo.Clear();
                    Monitor.Exit(m_lstDvrSnmpInfo);

                    if (dvrSnmpInfo != null && dvrSnmpInfo.m_lstDvrSnmpData.Count > 0)
                    {

                        EvtObj = new EventObj();
                        EvtObj.m_Uuid = Guid.Empty;
                        EvtObj.m_nCommand = EVENT_TYPE.SNMP_DVR_INFO;
                        EvtObj.m_lstData.Add(dvrSnmpInfo);
                        m_IDevMan.OnEventEx(EvtObj);
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] -3 DeviceCenter::Thread_EventSnmpInfo() - {0}\n{1}", e.Message, e.StackTrace));
                }
                finally
                {

                }

                Thread.Sleep((int)SNMP_RESOURCE_MONITOR_TIME);
            }
        }


        /// <summary>
        /// Once per MONITORING_INFO_TIME, walks every device directly under the media gateway and
        /// gathers monitoring data for the devices IsMonitoringDevice accepts. A device without
        /// SESSION_ON gets a MonitoringInfo with status 0 queued at once. A connected device gets
        /// an MS_CONFIG request with MONITORING_INFO instead. Res_GetMonitoringInfo adds the
        /// MonitoringInfo it builds from a media-server reply to the same m_lstMonitoringInfo,
        /// which Thread_EventMonitoringInfo drains.
        /// </summary>
        public void Thread_GetMonitoringInfo()
        {
            RequestObj ReqObj = null;
            MonitoringInfo MonitoringInfo;
            MediaServerConfig MediaConfigData;

            BaseComponent device = null;

            string strIp = null;
            ushort usPort;
            List<Guid> listUuid;

            while (m_bMonitoringInfo == true)
            {
                try
                {
                    // GetDeviceUuidList never returns null, so an empty list takes the else branch
                    // below.
                    listUuid = GetDeviceUuidList();

                    if (listUuid != null && listUuid.Count > 0)
                    {
                        foreach (Guid uuid in listUuid)
                        {
                            Guid deviceUuid = uuid;
                            if (deviceUuid == Guid.Empty)
                                continue;

                            device = (BaseComponent)m_DataCenter.GetChannel(uuid);
                            if (device != null)
                            {
                                device.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out strIp, out usPort);
                               
#region MONITORING_TYPE::MS
                                if (IsMonitoringDevice(device))
                                {
                                    // Only the SESSION_ON bit is tested, so other status bits do
                                    // not affect which branch is taken.
                                    if ((device.StatusEx & ENTITY_STATUS_EX.SESSION_ON) != ENTITY_STATUS_EX.SESSION_ON)
                                    {
                                        MonitoringInfo = new MonitoringInfo();

                                        // Status 0 is what Thread_EventMonitoringInfo reports for
                                        // a device whose session is not on.
                                        MonitoringInfo.m_nStatus = 0;
                                        MonitoringInfo.Uuid = device.Uuid;

                                        Monitor.Enter(m_lstMonitoringInfo);
                                        m_lstMonitoringInfo.Add(MonitoringInfo);
                                        Monitor.Exit(m_lstMonitoringInfo);
                                    }
                                    else
                                    {
                                        ReqObj = new RequestObj();

                                        MediaConfigData = new MediaServerConfig();
                                        ReqObj.m_nCommand = REQ_TYPE.MS_CONFIG;
                                        MediaConfigData.m_nMsCommand = MsCmd.SyncMasterSetCmd.MONITORING_INFO;
                                        MediaConfigData.Uuid = device.Uuid;
                                        ReqObj.m_lstData.Add(MediaConfigData);

                                        // Issued directly through Req_MediaServerConfig rather
                                        // than queued with PushXnsReqData, and the loop goes on to
                                        // the next device without looking at a result.
                                        this.Req_MediaServerConfig(ReqObj);
                                    }
                                }
#endregion
                            }
                        }
                    }
                    else
                    {
                        // With no devices, the loop pauses 100 ms here and then still waits the
                        // full interval in finally.
                        Thread.Sleep(100);
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.EXCEPTION, this, String.Format("[EXCEPTION] DeviceCenter::Thread_GetMonitoringInfo() - {0}\n{1}", e.Message, e.StackTrace));
                    continue;
                }
                finally
                {
                    // The sleep sits in finally so that every pass, including one that fails,
                    // waits MONITORING_INFO_TIME (60 s) before polling again. An abort waits for a
                    // finally block to end, so the wait also ends as soon as Release clears the flag.
                    for (int nSlept = 0; nSlept < MONITORING_INFO_TIME && m_bMonitoringInfo == true; nSlept += 100)
                        Thread.Sleep(100);
                }

            }
        }

        /// <summary>
        /// Every MONITORING_INFO_TIME, moves all queued MonitoringInfo entries whose UUID still
        /// resolves into one MonitoringInfoList. It raises that list as a MONITORING_INFO event
        /// with an empty UUID. Entries for channels that are gone are discarded when the queue is
        /// cleared.
        /// </summary>
        public void Thread_EventMonitoringInfo()
        {
            EventObj EvtObj = null;
            MonitoringInfoList MonitoringInfoList = null;

            while (m_bEventMonitoringInfo == true)
            {
                MonitoringInfoList = new MonitoringInfoList();
                List<MonitoringInfo> lstRemainInfo = null;

                try
                {
                    // Filtering runs while the lock is held, so producers wait until the
                    // data-center lookups for the whole list are done.
                    Monitor.Enter(m_lstMonitoringInfo);

                    MonitoringInfo myMonitoringInfo = null;
                    BaseObj myBaseObj = null;
                    for (int index = 0; index < m_lstMonitoringInfo.Count; index++)
                    {
                        myMonitoringInfo = m_lstMonitoringInfo[index];
                        myBaseObj = m_DataCenter.GetChannel(myMonitoringInfo.Uuid);
                        if (myBaseObj != null)
                        {
                            MonitoringInfoList.m_lstMonitoringInfo.Add(myMonitoringInfo);
                        }
                    }

                    m_lstMonitoringInfo.Clear();

                    Monitor.Exit(m_lstMonitoringInfo);

                    lstRemainInfo = MonitoringInfoList.m_lstMonitoringInfo;

                    // lstRemainInfo is the list inside MonitoringInfoList, so this check counts
                    // the entries that will actually be sent.
                    if (lstRemainInfo != null && lstRemainInfo.Count > 0)
                    {
                        EvtObj = new EventObj();
                        EvtObj.m_Uuid = Guid.Empty;

                        EvtObj.m_nCommand = EVENT_TYPE.MONITORING_INFO;
                        EvtObj.m_lstData.Add(MonitoringInfoList);

                        m_IDevMan.OnEventEx(EvtObj);
                    }
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString(string.Format("[EXCEPTION] DeviceCenter::Thread_EventMonitoringInfo() : {0}\n{1}", e.Message, e.StackTrace));
                }
                finally
                {

                }
                
                Thread.Sleep((int)MONITORING_INFO_TIME);
            }
        }

        /// <summary>
        /// Parks ReqObj under the SDK request's sequence ID and command so that a later reply can
        /// be matched to it. The entry has to be pushed before the reply is handled, or
        /// PopXnsResData and PeekXnsResData find nothing.
        /// </summary>
        public unsafe void PushXnsResData(xns_request_tag* pXnsReq, RequestObj ReqObj)
        {
            XnsReqData ResData = new XnsReqData();

            ResData.m_nSeqID = pXnsReq->m_nSeqID;
            ResData.m_nXnsCmd = (uint)pXnsReq->m_nCommand;
            ResData.m_ReqObj = ReqObj;

            Monitor.Enter(m_lstXnsResData);
            m_lstXnsResData.Add(ResData);
            Monitor.Exit(m_lstXnsResData);
        }

        /// <summary>
        /// Removes and returns the first pending request with this sequence ID, or returns null
        /// when none matches. If duplicate IDs are pending, the oldest one added is returned first.
        /// The entry is removed inside the foreach and the method returns at once, so the
        /// enumerator never advances over the changed list.
        /// </summary>
        public RequestObj PopXnsResData(uint nSeqID)
        {
            Monitor.Enter(m_lstXnsResData);

            foreach (XnsReqData Data in m_lstXnsResData)
            {
                if (Data.m_nSeqID == nSeqID)
                {
                    m_lstXnsResData.Remove(Data);
                    Monitor.Exit(m_lstXnsResData);
                    return Data.m_ReqObj;
                }
            }

            Monitor.Exit(m_lstXnsResData);
            return null;
        }

        /// <summary>
        /// Returns the first pending request whose SDK command equals nXnsCmd, without removing it.
        /// Evt_PosResult uses this so that the search entry stays registered for later result
        /// batches.
        /// </summary>
        public RequestObj PeekXnsResData(uint nXnsCmd, uint nCnxID)
        {
            Monitor.Enter(m_lstXnsResData);

            foreach (XnsReqData Data in m_lstXnsResData)
            {
                if (Data.m_nXnsCmd == nXnsCmd)
                {
                    Monitor.Exit(m_lstXnsResData);
                    return Data.m_ReqObj;
                }    
            }

            Monitor.Exit(m_lstXnsResData);
            return null;
        }

        /// <summary>
        /// Returns the pending request with this sequence ID but leaves it in place. The progress
        /// branches of Res_ConfigImport, Res_ConfigExport and Res_SwUpload rely on this so that the
        /// final reply can still pop it.
        /// </summary>
        public RequestObj PeekXnsResData(uint nSeqID)
        {
            Monitor.Enter(m_lstXnsResData);

            foreach (XnsReqData Data in m_lstXnsResData)
            {
                if (Data.m_nSeqID == nSeqID)
                {
                    Monitor.Exit(m_lstXnsResData);

                    return Data.m_ReqObj;
                }
            }

            Monitor.Exit(m_lstXnsResData);
            return null;
        }

        /// <summary>
        /// Queues ReqObj together with the SDK command to send it with. Evt_DeviceConnect and
        /// Res_DeviceDisConnect queue their follow-up requests here.
        /// </summary>
        public void PushXnsReqData(uint nXnsCmd, RequestObj ReqObj)
        {
            XnsReqData ReqData = new XnsReqData();
            
            ReqData.m_nXnsCmd = nXnsCmd;
            ReqData.m_ReqObj = ReqObj;

            Monitor.Enter(m_queReqData);
            m_queReqData.Enqueue(ReqData);
            Monitor.Exit(m_queReqData);
        }

        /// <summary>
        /// Dequeues the oldest waiting request, or returns null when the queue is empty, so a
        /// polling caller never blocks here.
        /// </summary>
        public XnsReqData PopXnsReqData()
        {
            XnsReqData ReqData = null;

            Monitor.Enter(m_queReqData);
            if (m_queReqData.Count > 0)
                ReqData = m_queReqData.Dequeue();
            Monitor.Exit(m_queReqData);
       
            return ReqData;
        }

        /// <summary>
        /// Releases the SDK on its own. Release also calls xns_Release directly as part of its
        /// shutdown order.
        /// </summary>
        public void XnsRelease()
        {
           xns_Release();
        }

        /// <summary>
        /// Hands out sequence IDs 1 to 65535 in turn under the monitor on this instance. UInt16
        /// addition wraps, so after 65535 the counter becomes 0, which is replaced by 1: the
        /// sequence runs 65534, 65535, 1, 2. ID 0 is never returned.
        /// </summary>
        public UInt16 GetNextSeqID()
        {
            UInt16 nSeqID;

            Monitor.Enter(this);

            m_nSeqID++;

            if (m_nSeqID == 0)
                nSeqID = 1;
            else			
                nSeqID = (UInt16)m_nSeqID;

            m_nSeqID = nSeqID;

            Monitor.Exit(this);

            return nSeqID;
        }

        /// <summary>
        /// Same scheme on a 32-bit counter: after 4294967295 the counter wraps to 0, which is
        /// replaced by 1, so 0 is never returned.
        /// </summary>
        public uint GetNextCnxID()
        {
            uint nCnxID;

            Monitor.Enter(this);

            m_nBaseCnxID++;

            if (m_nBaseCnxID == 0)
                nCnxID = 1;
            else
                nCnxID = m_nBaseCnxID;

            m_nBaseCnxID = nCnxID;

            Monitor.Exit(this);

            return nCnxID;
        }

        /// <summary>
        /// Entry point for SDK events. The session is found by connection ID, including connections
        /// held by search tokens, through GetDeviceSessionByCnxID2. Without a session, only
        /// auto-scan, IP-install and callback events are handled. With a session, the session's
        /// channel must still exist in the data center before the event ID is dispatched. An
        /// unknown event ID returns ERR_INTERNAL_FAILURE, and an exception is logged and returns
        /// E_XNS_FAIL.
        /// </summary>
        public unsafe int OnEvent(xns_event_tag* pEvent)
        {
            BaseUnit device;
            DeviceSession DevSess;

            try
            {
                // 1. pEvent가 null이면 에러.
                if (pEvent == null)
                {
                    LogManager.OutputDebugString("[ERROR] DeviceCenter::OnEvent() - pEvent == NULL");
                    return XnsErr.E_XNS_FAIL;
                }

                DevSess = null;
                DevSess = GetDeviceSessionByCnxID2(pEvent->m_nCnxID);

                // Only auto-scan, IP-install and callback events are dispatched without a session.
                // Every other event without a session returns ERR_RESOURCE.
                if (DevSess == null)
                {
                    //SERVER_CONF_CH -> Auto scan + IP install
                    switch (pEvent->m_nEventID)
                    {
                        case XnsCmd.XNS_EVT_DEV_AUTO_SCAN:
                            return this.Evt_DeviceAutoScan(pEvent);

                        case XnsCmd.XNS_EVT_DEV_IP_INSTALL:
                            return this.Evt_DeviceIPInstall(pEvent);

                        case XnsCmd.XNS_EVT_CALLBACK:
                            return this.Evt_CallbackEvent(pEvent);
                    }

                    return RET.ERR_RESOURCE;
                }

                device = m_DataCenter.GetChannel(DevSess.m_Uuid);
                if (device == null)
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::OnEvent() - Component is Null(Uuid = {0}), EventID({1})", DevSess.m_Uuid, pEvent->m_nEventID));
                    return XnsErr.E_XNS_FAIL;
                }

                LogManager.OutputDebugString(LOG_LEVEL.TRACE, this, string.Format("[EVENT] DeviceCenter::OnEvent() Uuid({0}) EventID({1})", device.Uuid, pEvent->m_nEventID));


                // AUTO_SCAN and IP_INSTALL appear again in this switch so that they are handled
                // the same way when a session does match the connection ID.
                switch (pEvent->m_nEventID)
                {
                    case XnsCmd.XNS_EVT_DEV_CONNECT:
                        return this.Evt_DeviceConnect(pEvent);

                    case XnsCmd.XNS_EVT_DEV_DISCONNECT:
                        return this.Evt_DeviceDisConnect(pEvent);

                    case XnsCmd.XNS_EVT_DEV_OBJECTS:
                        return this.Evt_ObjectList(pEvent);

                    case XnsCmd.XNS_EVT_DEVICE_EVENT:
                        return this.Evt_DeviceEvent(pEvent);

                    case XnsCmd.XNS_EVT_MEDIA_EVENT:
                        return this.Evt_MediaEvent(pEvent);

                    case XnsCmd.XNS_EVT_ALARM_OUT:
                        return this.Evt_AlarmOut(pEvent);

                    case XnsCmd.XNS_EVT_DEV_AUTO_SCAN:
                        return this.Evt_DeviceAutoScan(pEvent);

                    case XnsCmd.XNS_EVT_DEV_IP_INSTALL:
                        return this.Evt_DeviceIPInstall(pEvent);

                    case XnsCmd.XNS_EVT_SENSOR:
                        return this.Evt_Sensor(pEvent);

                    case XnsCmd.XNS_EVT_VIDEO_INFO:
                        return this.Evt_VideoInfo(pEvent);

                    case XnsCmd.XNS_EVT_IV_RULE_INPUT:
                        return this.Evt_IVRuleInfo(pEvent);

                    case XnsCmd.XNS_EVT_POS_RESULT:
                        return this.Evt_PosResult(pEvent);

                    case XnsCmd.XNS_EVT_CONNECTION_FAIL:
                        return this.Evt_ConnectFail(pEvent);

                    case XnsCmd.XNS_EVT_MS_CONFIG:
                        return this.Evt_MediaServerConfig(pEvent);

                    case XnsCmd.XNS_CALLBACK_EVT_MS_RAID_STATUS:
                        return this.Evt_RaidStatus(pEvent);
                }

                return RET.ERR_INTERNAL_FAILURE;
            }

            catch (Exception e)
            {
            	LogManager.OutputDebugString("[EXCEPTION] DeviceCenter::OnEvent() : " + e.Message);
            }

            // Reached only after an exception, because every path inside the try returns.
            LogManager.OutputDebugString("[ERROR] DeviceCenter::OnEvent() - NOT DEFINED command" );

            return XnsErr.E_XNS_FAIL;
        }


        /// <summary>
        /// Converts the SDK's module name and message with the default code page and logs them as
        /// one line. Levels above 5 are clamped to 5, so level 7 is logged at 5, while levels 0 to
        /// 5 pass through unchanged. Always returns E_XNS_OK.
        /// </summary>
        public unsafe int OnLog(UInt32 level, sbyte* moduleName, sbyte* logMessage)
        {
            string moduleNameStr = null;
            string logMessageStr = null;

            ConvertCharToString(moduleName, ref moduleNameStr);
            ConvertCharToString(logMessage, ref logMessageStr);

            if (level > 5)
            {
                LogManager.OutputDebugString(5, null, moduleNameStr + " " + logMessageStr);
            }
            else
            {
                LogManager.OutputDebugString((int)level, null, moduleNameStr + " " + logMessageStr);                
            }

            return XnsErr.E_XNS_OK;
        }


        /// <summary>
        /// A device with a DDNS ID is matched by its DDNS ID alone; a device without one is matched
        /// by address and port.
        /// </summary>
        public DeviceSession GetDeviceSession(NetworkInfo netInfo)
        {
            if (string.IsNullOrEmpty(netInfo.m_strDdnsID) != true) return GetDeviceSession(netInfo.m_strDdnsID);

            string addr = null;
            ushort port = 0;

            netInfo.GetAddress(ADDRESS_TYPE.IP_STR, out addr, out port);

            // Address and port must both match, and the first session in list order wins. The lock
            // is released on both the found and the not-found paths.
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession elem in m_lstDevice)
            {
                if ((elem.m_strAddress == addr && elem.m_nPort == port) || 
                    (string.IsNullOrEmpty(netInfo.m_strDdnsID) != true && elem.m_strDdnsId == netInfo.m_strDdnsID))
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }
            }

            Monitor.Exit(m_lstDevice);
            return null;
        }


        /// <summary>
        /// A null or empty DDNS ID returns null without taking the lock, so this overload never
        /// matches sessions by an empty ID.
        /// </summary>
        public DeviceSession GetDeviceSession(string strDdnsId)
        {
            if (string.IsNullOrEmpty(strDdnsId) != true)
            {
                Monitor.Enter(m_lstDevice);

                foreach (DeviceSession elem in m_lstDevice)
                {
                    if (elem.m_strDdnsId == strDdnsId)
                    {
                        Monitor.Exit(m_lstDevice);
                        return elem;
                    }
                }

                Monitor.Exit(m_lstDevice);
            }

            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the address string plus the port number.
        /// </summary>
        public DeviceSession GetDeviceSession(string strAddress, int nPort)
        {
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession elem in m_lstDevice)
            {
                if (elem.m_strAddress == strAddress && elem.m_nPort == nPort)
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }
            }

            Monitor.Exit(m_lstDevice);
            return null;
        }

        /// <summary>
        /// All ten bytes must match. A lookup OID that is not 10 bytes long makes every entry skip,
        /// so the result is null, and a session whose stored OID is not 10 bytes long is never
        /// returned.
        /// </summary>
        public DeviceSession GetDeviceSession(byte[] btOID)
        {
            Monitor.Enter(m_lstDevice);
            foreach (DeviceSession elem in m_lstDevice)
            {
                byte[] tmp = elem.m_btOID;
                int i=0;

                if (btOID.Length != 10 || tmp.Length != 10) continue;

                for (i = 0; i < 10; i++)
                {
                    if (btOID[i] != tmp[i]) break;
                }
                // i reaches 10 only when the inner loop ran to the end without a mismatch.
                if(i == 10)
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }
            }

            Monitor.Exit(m_lstDevice);
            return null;
        }

        /// <summary>
        /// Matches the session's m_Uuid, which Req_DeviceEventOn binds to the device's UUID.
        /// </summary>
        public DeviceSession GetDeviceSession(Guid uuid)
        {
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession elem in m_lstDevice)
            {
                if (elem.m_Uuid == uuid)
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }
            }

            Monitor.Exit(m_lstDevice);
            return null;
        }

        /// <summary>
        /// Matches only a session's main connection ID. GetDeviceSessionByCnxID2 below also matches
        /// connections held by search tokens.
        /// </summary>
        public DeviceSession GetDeviceSessionByCnxID(uint nCnxID)
        {
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession elem in m_lstDevice)
            {
                if (elem.m_nCnxID == nCnxID)
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }
            }

            Monitor.Exit(m_lstDevice);
            return null;
        }

        /// <summary>
        /// Returns the session whose main connection ID matches, or the session that holds a search
        /// token for this connection ID. Each session is checked both ways before the loop moves on
        /// to the next session.
        /// </summary>
        public DeviceSession GetDeviceSessionByCnxID2(uint nCnxID)
        {
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession elem in m_lstDevice)
            {
                if (elem.m_nCnxID == nCnxID)
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }

                if (elem.GetSearchToken(nCnxID) != null)
                {
                    Monitor.Exit(m_lstDevice);
                    return elem;
                }
            }

            Monitor.Exit(m_lstDevice);
            return null;
        }
              
        /// <summary>
        /// Collects the UUIDs of channels that are devices and whose parent is the media gateway.
        /// Returns an empty list rather than null when the data center returns no channels.
        /// </summary>
        public List<Guid> GetDeviceUuidList()
        {
            List<BaseUnit> listDevice;
            List<Guid> listUuid = new List<Guid>();

            listDevice = m_DataCenter.GetAllChannelList();
            if (listDevice != null)
            {
                foreach (BaseUnit device in listDevice)
                {
                    if (device.DataType == DATA_TYPE.DEVICE && device.ParentUuid == GlobalValue.MediaGatewayUuid)
                    {
                        Guid tmp = device.Uuid;
                        listUuid.Add(tmp);
                    }
                }
            }

            return listUuid;
        }

        /// <summary>
        /// Logs every session in one message while holding the list lock. The lock is released in
        /// finally even when formatting throws. A session whose OID cannot be converted prints
        /// "null" in the OID field.
        /// </summary>
        public void PrintDeviceSesssion()
        {
            string tracestr = "";
            
            try
            {
                Monitor.Enter(m_lstDevice);
                foreach (DeviceSession elem in m_lstDevice)
                {
                    string strOID = null;
                    if (CommUtil.ConvertbyteOIDTostrOID(ref strOID, elem.m_btOID) != true)
                        strOID = "null";
                        
                    tracestr += string.Format("Uuid({0}), m_nCnxID({1}), m_btOID({2}). m_strAddress({3}), m_strDdnsId({4}). m_nPort({5})\n",
                                                elem.m_Uuid, elem.m_nCnxID, strOID, elem.m_strAddress, elem.m_strDdnsId, elem.m_nPort);
                }
                
                LogManager.OutputDebugString("m_lstDevice" + tracestr);
            }
            catch (Exception e)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::PrintDeviceSesssion() : " + e.Message);
            }
            finally
            {
                Monitor.Exit(m_lstDevice);
            }
        }

        /// <summary>
        /// Removes the given session if it is present and always returns 0. A null session only
        /// takes and releases the lock.
        /// </summary>
        public int DeleteDeviceSession(DeviceSession DevSess)
        {
            Monitor.Enter(m_lstDevice);

            if (DevSess != null)
            {
                LogManager.OutputDebugString(LOG_LEVEL.INFO, this, string.Format("[INFO] DeviceCenter::DeleteDeviceSession({0}:{1})", 
                         DevSess.m_strAddress, DevSess.m_nPort));

                m_lstDevice.Remove(DevSess);
            }

            Monitor.Exit(m_lstDevice);
            return 0;
        }

        /// <summary>
        /// Removes the first session with this DDNS ID and returns 0, or returns -1 when none
        /// matches. A null strDdnsId matches the first session whose m_strDdnsId is also null. The
        /// Remove call inside the foreach is followed at once by return, so enumeration does not
        /// resume.
        /// </summary>
        public int DeleteDeviceSession(string strDdnsId)
        {
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession Elem in m_lstDevice)
            {
                if(Elem.m_strDdnsId == strDdnsId)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.INFO, this, string.Format("[INFO] DeviceCenter::DeleteDeviceSession(strDdnsId={0})", strDdnsId));

                    m_lstDevice.Remove(Elem);

                    Monitor.Exit(m_lstDevice);
                    return 0;
                }
            }

            Monitor.Exit(m_lstDevice);

            LogManager.OutputDebugString(LOG_LEVEL.DEBUG, this, string.Format("[ERROR] DeviceCenter::DeleteDeviceSession(strDdnsId={0}) - m_lstDevice count zero",strDdnsId));

            return -1;
        }

        /// <summary>
        /// Same as the DDNS overload but keyed on address and port. Returns 0 when a session was
        /// removed and -1 otherwise.
        /// </summary>
        public int DeleteDeviceSession(string strAddress, int nPort)
        {
            Monitor.Enter(m_lstDevice);

            foreach (DeviceSession Elem in m_lstDevice)
            {
                if (Elem.m_strAddress==strAddress && Elem.m_nPort==nPort)
                {
                    LogManager.OutputDebugString(LOG_LEVEL.INFO, this, string.Format("[INFO] DeviceCenter::DeleteDeviceSession({0}:{1})", Elem.m_strAddress, Elem.m_nPort));

                    m_lstDevice.Remove(Elem);

                    Monitor.Exit(m_lstDevice);
                    return 0;
                }
            }

            Monitor.Exit(m_lstDevice);

            LogManager.OutputDebugString(LOG_LEVEL.DEBUG, this, string.Format("[ERROR] DeviceCenter::DeleteDeviceSession(addr={0}, port={1}) - m_lstDevice count zero", strAddress, nPort));

            return -1;
        }

        /// <summary>
        /// Drops all media sessions first, then sends a DISCONNECT with a fresh sequence ID for
        /// every device session, and finally clears the list. The sessions are copied out under the
        /// lock and disconnected after the lock is released, so Req_DeviceDisConnect runs without
        /// m_lstDevice held.
        /// </summary>
        public void DeleteAllDeviceSession()
        {
            m_MedCenter.DeleteAllMediaSession();

            Monitor.Enter(m_lstDevice);
            DeviceSession[] sessions = new DeviceSession[m_lstDevice.Count];
            m_lstDevice.CopyTo(sessions);
            Monitor.Exit(m_lstDevice);

            for (int i = 0; i < sessions.Length; i++)
            {
                RequestObj ReqObj = new RequestObj();
                DeviceSession DevSess = sessions[i];

                BaseUnit device = m_DataCenter.GetChannel(DevSess.m_Uuid);

                ReqObj.m_nCommand = REQ_TYPE.DISCONNECT;
                ReqObj.m_nSeqID = GetNextSeqID();
                ReqObj.m_lstData.Add(device);

                this.Req_DeviceDisConnect(ReqObj);
            }

            // The list is cleared however the individual disconnect requests turned out.
            Monitor.Enter(m_lstDevice);
            m_lstDevice.Clear();

            object[] args = new object[] { };
            LogManager.OutputDebugString(LOG_LEVEL.INFO, this, string.Format("[INFO] DeviceCenter::DeleteAllDeviceSession()", args));
            Monitor.Exit(m_lstDevice);
        }

        /// <summary>
        /// Releases every search authority that a logging-out client session holds on any device.
        /// Each device session with a token for ReqObj.m_nSessID gets a SEARCH_AUTH_RELEASE request
        /// naming that token's connection ID. The logout response is then sent for ReqObj itself.
        /// As in DeleteAllDeviceSession, the sessions are copied out of the lock before any request
        /// is made.
        /// </summary>
        public int Req_LogOutSession(RequestObj ReqObj)
        {
            Monitor.Enter(m_lstDevice);
            DeviceSession[] sessions = new DeviceSession[m_lstDevice.Count];
            m_lstDevice.CopyTo(sessions);
            Monitor.Exit(m_lstDevice);

            for (int i = 0; i < sessions.Length; i++)
            {
                DeviceSession DevSess = sessions[i];
                SearchToken searchToken = DevSess.GetSearchTokenBySessID(ReqObj.m_nSessID);
                if (searchToken != null)
                {
                    BaseUnit device = m_DataCenter.GetChannel(DevSess.m_Uuid);
                    RequestObj searchAuthReqObj = new RequestObj(REQ_TYPE.SEARCH,
                                                                SUB_REQ_TYPE.SEARCH_AUTH_RELEASE);
                    SearchAuthority searchAuth = new SearchAuthority();
                    searchAuth.Uuid = device.Uuid;
                    searchAuth.m_nCnxID2 = searchToken.m_nCnxID;
                    searchAuthReqObj.m_nSessID = ReqObj.m_nSessID;
                    searchAuthReqObj.m_lstData.Add(searchAuth);

                    this.Req_SearchAuthority(searchAuthReqObj);
                }
            }

            //client logout
            return m_IDevMan.OnResponseEx(ReqObj);
        }

        /// <summary>
        /// Answers a GET_SNMP directly only for recorders of type RECORDING_SVR, by running SnmpMan
        /// against the channel's URL address. Empty request data returns ERR_PARAM_INVALID and
        /// sends no response. Every other outcome is answered with OTHER_ERROR: an unknown channel,
        /// another channel type, or no SNMP reply.
        /// </summary>
        public int Req_GetSnmp(RequestObj ReqObj)
        {
            SnmpData Data = null;
            SnmpLib.DeviceSnmpInfo devSnmpInfo = null;
            BaseComponent Channel = null;
            string strIp = null;
            ushort usPort;
            SnmpInfo oidInfo = null;

            if (ReqObj.m_lstData.Count == 0)
            {
                return RET.ERR_PARAM_INVALID;
            }

            oidInfo = (SnmpInfo)ReqObj.m_lstData[0];
            Channel = (BaseComponent)m_DataCenter.GetChannel(oidInfo.Uuid);
            if (Channel != null)
            {
                if (Channel.ChannelType == CHANNEL_TYPE.RECORDER && ((Recorder)Channel).RecorderType == RECORDER_TYPE.RECORDING_SVR)
                {
                    SnmpMan snmpMan = new SnmpMan();

                    Channel.NetInfo.GetAddress(ADDRESS_TYPE.URL, out strIp, out usPort);

                    devSnmpInfo = snmpMan.RunSnmp(strIp);

                    if (devSnmpInfo != null)
                    {
                        oidInfo.m_lstSnmpData.Clear();

                        Data = new SnmpData();
                        Data.m_nMemory = devSnmpInfo.nMemory;
                        Data.m_nBPS = devSnmpInfo.nBPS;
                        Data.m_nCPU = devSnmpInfo.nCPU;
                        Data.m_nHDD = devSnmpInfo.nHDD;
                        Data.m_nDiskFreeSize = devSnmpInfo.nFreeSize;
                        Data.m_nDiskTotalSize = devSnmpInfo.nTotalSize;
                        // Both disk sizes are scaled down by 1024, so 5242880 becomes 5120.
                        Data.m_nDiskFreeSize /= 1024;
                        Data.m_nDiskTotalSize /= 1024;
                        // When a total disk size is present, m_nHDD is reset to 0, so the receiver
                        // gets either the disk sizes or the HDD figure.
                        if (Data.m_nDiskTotalSize != 0)
                            Data.m_nHDD = 0;

                        Data.m_Uuid = Channel.Uuid;
                        oidInfo.m_lstSnmpData.Add(Data);

                        object[] args = new object[] { devSnmpInfo.nMemory, devSnmpInfo.nBPS, devSnmpInfo.nCPU, devSnmpInfo.nHDD };
                        LogManager.OutputDebugString(LOG_LEVEL.TRACE, this, string.Format("[CMD] GET_SNMP Memory({0}), BPS({1}), CPU({2}), HDD({3})", args));

                        return m_IDevMan.OnResponseEx(ReqObj);
                    }
                }
                else
                {
                    // Any other channel goes through IsNvrOrDvr and then falls to the OTHER_ERROR
                    // reply below.
                    IsNvrOrDvr(Channel);
                }
            }

            ReqObj.m_nResCode = RES_CODE.OTHER_ERROR;
            return m_IDevMan.OnResponseEx(ReqObj);
        }

        /// <summary>
        /// Marks the device's session as ready for events and binds it to the device UUID.
        /// Evt_Sensor drops alarm-input events for a session until this flag is set. NVR/DVR
        /// recorders also get an MS_CONFIG request for NVR_ATTENTION_INFO. Returns E_XNS_OK whether
        /// or not a session was found, and sends no response of its own.
        /// </summary>
        public int Req_DeviceEventOn(RequestObj ReqObj)
        {
            RequestObj MediaReqObj = null;
            MediaServerConfig MediaServerConfigData = null;
            BaseComponent device = (BaseComponent)ReqObj.m_lstData[0];

            DeviceSession DevSess = GetDeviceSession(device.NetInfo);
            if (DevSess != null)
            {
                LogManager.OutputDebugString(string.Format("[INFO] DeviceCenter::Req_DeviceEventOn() UID({0}) m_bEventOn = true ", device.Uuid));
                DevSess.m_bEventOn = true;
                // Binding m_Uuid here lets GetDeviceSession(Guid), and the handlers that resolve
                // DevSess.m_Uuid, find this device.
                DevSess.m_Uuid = device.Uuid;
            }
            else
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Req_DeviceEventOn() UID({0}) DevSess == nullptr ", device.Uuid));
            }

            if (device != null && device.ChannelType == CHANNEL_TYPE.RECORDER &&
                ((Recorder)device).RecorderType == RECORDER_TYPE.NVR_DVR)
            {
                MediaReqObj = new RequestObj(REQ_TYPE.MS_CONFIG);

                MediaServerConfigData = new MediaServerConfig();
                MediaServerConfigData.Uuid = device.Uuid;
                MediaServerConfigData.m_nMsCommand = MsCmd.SyncMasterSetCmd.NVR_ATTENTION_INFO;

                MediaReqObj.m_lstData.Add(MediaServerConfigData);

                this.Req_MediaServerConfig(MediaReqObj);
            }
            return XnsErr.E_XNS_OK;
        }
        #endregion

        #region "Res"

        /// <summary>
        /// Completes a disconnect. The pending request is popped by sequence ID, and its first data
        /// item must be a device. The session found by connection ID, if there is one, stops taking
        /// events. DEV_NOT_READY additionally disables the device. Status flags are reset on the
        /// device and on every entity and channel in the request data, and Recorder objects are
        /// skipped in that pass.
        /// </summary>
        public unsafe int Res_DeviceDisConnect(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);
            DeviceSession session = GetDeviceSessionByCnxID(pReq->m_nCnxID);

            if (ResObj != null && ResObj.m_lstData.Count > 0)
            {
                if (ResObj.m_lstData[0].DataType == DATA_TYPE.DEVICE)
                {
                    BaseComponent channel = (BaseComponent)ResObj.m_lstData[0];

                    if (ResObj.m_nResCode == RES_CODE.DEV_NOT_READY)
                    {
                        channel.Disable = true;
                    }

                    if(session != null)
                    {
                        session.m_bEventOn = false;
                    }

                    channel.StatusEx = ENTITY_STATUS_EX.NONE;

                    foreach (BaseObj Obj in ResObj.m_lstData)
                    {
                        if (Obj.GetType() == typeof(Recorder))
                            continue;

                        if (Obj.DataType == DATA_TYPE.ENTITY)
                        {
                            ((CommonLib.Channels.Entities.BaseEntity)Obj).StatusEx = ENTITY_STATUS_EX.NONE;
                        }
                        else if (Obj.DataType == DATA_TYPE.CHANNEL)
                        {
                            ((BaseChannel)Obj).StatusEx = ENTITY_STATUS_EX.NONE;
                        }
                    }

                    // A DISCONNECT request is answered with NOERR whatever the SDK returned, and
                    // the same object is then queued again as XNS_REQ_LOGOUT. Any other command
                    // carries the mapped SDK code, and no logout is queued.
                    if(ResObj.m_nCommand == REQ_TYPE.DISCONNECT) //by 사용자 요청
                    {
                        ResObj.m_nResCode = RES_CODE.NOERR;
                        m_IDevMan.OnResponse(ResObj);

                        PushXnsReqData(XnsCmd.XNS_REQ_LOGOUT, ResObj);
                    }
                    else
                    {
                        ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                        m_IDevMan.OnResponse(ResObj);
                    }

                    return RET.ERR_OK;
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_DeviceDisConnect Type error: command({0})", ResObj.m_nCommand));
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_DeviceDisConnect() ResObj == nullptr || ResObj->m_lstData->Count == 0");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Pops the pending MEDIA_CLOSE by sequence ID, sets its result from the SDK code, logs the
        /// profile and media IDs, and forwards it. A missing entry, a different command, or first
        /// data that is not a MediaReq returns E_XNS_FAIL and sends no response. The popped entry
        /// has already left the pending list on those failure paths too.
        /// </summary>
        public unsafe int Res_MediaClose(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.MEDIA_CLOSE)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(MediaReq))
                {
                    MediaReq MediaReqData = (MediaReq)ResObj.m_lstData[0];

                    ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                    object[] args2 = new object[] { MediaReqData.m_nProfile, MediaReqData.m_nMediaID, MediaReqData.m_nAgentMID, ResObj.m_nResCode };
                    object[] args = new object[] { ResObj.m_nCommand, ResObj.m_nSubCommand, ResObj.m_nSeqID, ResObj.PeekLastManType(), pReq->m_nCnxID };
                    LogManager.OutputDebugString(LOG_LEVEL.INFO,
                        this,
                        string.Format("-7--- [RES] [CMD({0}/{1}),SEQ({2}),ReqMan({3}),CnxID({4})]", args) +
                        string.Format(" : VideoUID({0}),MID({1}/{2}),XNS_RES({3})", args2));

                    return m_IDevMan.OnResponse(ResObj);
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_MediaClose Type error: command({0})", ResObj.m_nCommand));
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MediaClose() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::MEDIA_CLOSE ");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Copies the media-control ID the SDK assigned into the MediaCtrl of the pending request
        /// before forwarding. pReq-&gt;m_pData is read as an xns_media_control_tag, so it must
        /// point at one whenever the command matches.
        /// </summary>
        public unsafe int Res_MediaControl(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);
            xns_media_control_tag* pMCtrlReq = (xns_media_control_tag*)pReq->m_pData;

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.MEDIA_CONTROL)
            {
                MediaCtrl MediaCtrlData = (MediaCtrl)ResObj.m_lstData[0];

                MediaCtrlData.m_nMediaControlID = pMCtrlReq->m_nMediaControlID;

                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                return m_IDevMan.OnResponse(ResObj);
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MediaControl() - ResObj == nullptr || ResObj->m_nCommand != REQ_TYPE::MEDIA_CONTROL");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Forwards the mapped result. A failed talk-on is also logged, but the response is sent
        /// the same way either way.
        /// </summary>
        public unsafe int Res_MediaTalkControl(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);
            xns_talk_tag* pTlkReq = (xns_talk_tag*)pReq->m_pData;

            // The action field is read only when the command matches; the response goes out in
            // both the success and failure cases.
            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.MEDIA_TALK_CONTROL)
            {
                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                if (pReq->m_nErrCode != XnsErr.E_XNS_OK && pTlkReq->m_nAction == XnsErr.XNSE_TALK_ON)
                {
                    LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MediaTalkControl() - pReq->m_nResCode != NOERR && pTlkReq->m_nAction == XNSE_TALK_ON");
                }

                return m_IDevMan.OnResponse(ResObj);
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MediaTalkControl() - ResObj == nullptr || ResObj->m_nCommand != REQ_TYPE::MEDIA_TALK_CONTROL");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Handles replies to search-authority requests, matched by sequence ID. The device session
        /// comes from the SearchAuthority's UUID, and the token comes from the client session ID.
        /// With no token, the reply is forwarded unchanged. On SEARCH_AUTH, ALREADY_LOGIN from the
        /// SDK is reported as ALREADY_CONNECT, and any result other than NOERR deletes the token.
        /// On a release, the token is always deleted.
        /// </summary>
        public unsafe int Res_SearchAuthority(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_SearchAuthority() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            // The first data item must be a SearchAuthority. Any other type is logged and returns
            // E_XNS_FAIL with no response.
            if(ResObj.m_lstData[0].GetType() == typeof(SearchAuthority))
            {
                SearchAuthority searchAuth = (SearchAuthority)ResObj.m_lstData[0];
                DeviceSession devSess = GetDeviceSession(searchAuth.Uuid);
                SearchToken searchToken = devSess.GetSearchTokenBySessID(ResObj.m_nSessID);
                
                if(searchToken == null)
                {
                    return m_IDevMan.OnResponseEx(ResObj);
                }

                if(ResObj.m_nSubCommand == SUB_REQ_TYPE.SEARCH_AUTH)
                {
                    // Set before the result is known. On failure the token is deleted just below,
                    // so only a token that succeeded keeps the flag.
                    searchToken.m_bAuthority = true;
                    uint errRes = (uint)pReq->m_nErrCode;
                    ResObj.m_nResCode = (errRes == XnsErr.XNSE_ALREADY_LOGIN) ? RES_CODE.ALREADY_CONNECT : XnsErr2ResCode(errRes);

                    m_IDevMan.OnResponseEx(ResObj);

                    if(ResObj.m_nResCode != RES_CODE.NOERR)
                    {
                        devSess.DeleteSearchToken(searchToken.m_nCnxID);

                        // Only a token with its own connection has that connection closed through
                        // Req_DeviceDisConnect2. A token that shares the session's main connection
                        // is only removed from the list.
                        if (searchToken.m_nCnxID != devSess.m_nCnxID)
                        {
                            return Req_DeviceDisConnect2(ResObj);
                        }
                    }
                    
                }
                else
                {
                    devSess.DeleteSearchToken(searchToken.m_nCnxID);
                    m_IDevMan.OnResponseEx(ResObj);

                    if (searchToken.m_nCnxID != devSess.m_nCnxID)
                    {
                        return Req_DeviceDisConnect2(ResObj);
                    }
                }
            }
            else
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_SearchAuthority Type error: command({0})", ResObj.m_nCommand));
                return XnsErr.E_XNS_FAIL;
            }

            return RET.ERR_OK;
        }

        /// <summary>
        /// Turns the SDK's day bitmask into the SearchTime's 31-entry calendar, where entry i is
        /// bit i of m_nDay. Example: m_nDay = 5 sets entries 0 and 2 to 1 and the rest to 0, and
        /// the log shows "101" followed by zeros. The response is sent first. If the SDK reported
        /// CAM_NO_INFO, the device named by the SearchTime UUID and all its sub-channels are then
        /// disabled, a DISABLE disconnect is issued, and an UPDATE_OBJECT event carries the changed
        /// units.
        /// </summary>
        public unsafe int Res_SearchCalendar(xns_request_tag* pReq)
        {
            int i;
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);
            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_SearchCalendar() - ReqObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            xns_search_query_tag* pCalendar = (xns_search_query_tag*)pReq->m_pData;

            // The first data item must be a SearchTime. Any other type is logged and returns
            // E_XNS_FAIL after the entry has been popped.
            if (ResObj.m_lstData[0].GetType() == typeof(SearchTime))
            {
				SearchTime pTime = (SearchTime)ResObj.m_lstData[0];

				string strCalendar = null;
				for (i = 0; i < 31; i++) 
                {
					// The & 0x0001 mask keeps one bit, so every entry is 0 or 1.
					pTime.m_aCalendar[i] = (byte)((pCalendar->m_Query.m_nDay >> i) & 0x0001);
                    byte cal = pTime.m_aCalendar[i];
                    strCalendar += cal.ToString();
				}
                LogManager.OutputDebugString(string.Format("[RES] DeviceCenter::Res_SearchCalendar UID({0}), Calendar({1})", pTime.Uuid, strCalendar));

                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                m_IDevMan.OnResponse(ResObj);

                if ((uint)pReq->m_nErrCode == XnsErr.E_XNS_CAM_NO_INFO)
                {
                    BaseUnit device;

                    device = m_DataCenter.GetChannel(pTime.Uuid);
                    device.Disable = true;

                    RequestObj ReqObj = new RequestObj(REQ_TYPE.DISABLE);
                    ReqObj.m_lstData.Add(device);

                    Req_DeviceDisConnect(ReqObj);

                    EventObj pEvtObj = new EventObj(EVENT_TYPE.UPDATE_OBJECT);
                    List<BaseUnit> baseUnitList = m_DataCenter.GetChannelWithSubChannels(device.Uuid);

                    foreach (BaseUnit Data in baseUnitList)
                    {
                        Data.Disable = true;
                        pEvtObj.m_lstData.Add(Data);
                    }

                    m_IDevMan.OnEventEx(pEvtObj);
                }

                return RET.ERR_OK;
            }
            else
            {
				LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_SearchCalendar Type error: command({0})", ResObj.m_nCommand));
                return XnsErr.E_XNS_FAIL;
            }
        }

        /// <summary>
        /// Copies the motion grid from the SDK reply into the pending SearchMotionGrid. The native
        /// grid is read as MAX_MOTION_GRID_ROW rows of MAX_MOTION_GRID_COLUMN bytes laid out back
        /// to back. The full maximum size is copied whatever m_nGridColumn and m_nGridRow report.
        /// </summary>
        public unsafe int Res_SearchMotionGrid(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);
            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.SEARCH_MOTION_GRID)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(SearchMotionGrid))
                {
                    SearchMotionGrid MotionGridData = (SearchMotionGrid)ResObj.m_lstData[0];

                    xns_motion_grid_tag* pMotionGrid = (xns_motion_grid_tag*)pReq->m_pData;

                    ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                    MotionGridData.m_nGridColumn = pMotionGrid->m_nGridColumn;
                    MotionGridData.m_nGridRow = pMotionGrid->m_nGridRow;


                    xns_motion_grid_data_tag* pGridData = pMotionGrid->m_GridData;
                    for (int r = 0; r < XnsDefine.MAX_MOTION_GRID_ROW; r++)
                    {
                        for (int j = 0; j < XnsDefine.MAX_MOTION_GRID_COLUMN; j++)
                        {
                            MotionGridData.m_ucGrid[r, j] = *((byte*)pGridData + j);
                        }
                        // The pointer advances by one row of bytes, not by
                        // sizeof(xns_motion_grid_data_tag). Row r therefore starts r ×
                        // MAX_MOTION_GRID_COLUMN bytes after the first; with 16 columns, row 2
                        // would start at byte 32.
                        pGridData = ((xns_motion_grid_data_tag*)(((byte*)pGridData) + XnsDefine.MAX_MOTION_GRID_COLUMN));
                    }

                    return m_IDevMan.OnResponse(ResObj);
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_SearchMotionGrid Type error: command({0})", ResObj.m_nCommand));
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_SearchMotionGrid() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::SEARCH_MOTION_GRID");
            }

            return XnsErr.E_XNS_FAIL;
        }


        /// <summary>
        /// Converts the SDK's per-camera timelines into SearchMotion records. For each camera
        /// result the camera is looked up by OID, and each timeline entry's start and end times are
        /// converted with the time zone of the camera's parent. Entries whose OID does not resolve
        /// to a camera are skipped. The response carries whatever records were gathered, together
        /// with the mapped SDK code.
        /// </summary>
        public unsafe int Res_SearchMotionRecord(xns_request_tag* pReq)
        {
            int i, j;
            RequestObj ResObj;
            BaseUnit pChannel = null;
            xns_result_camera_tag* pResult;
            SearchMotion.Record pRecData;

            xns_result_day_tag* pResultDay = (xns_result_day_tag*)pReq->m_pData;
            ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_SearchMotionRecord() - ReqObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            if (ResObj.m_lstData[0].GetType() == typeof(SearchMotion))
            {
                SearchMotion SearchMotionData = (SearchMotion)ResObj.m_lstData[0];

                for (i = 0; i < (int)pResultDay->m_nCount; i++)
                {
                    pResult = &((xns_result_camera_tag*)pResultDay->m_pResultCamera)[i];

                    // btOID holds the OID last used for a lookup within this camera result.
                    // GetChannel is called again only when the result's OID differs from it.
                    byte[] btOID = new byte[10];
                    pChannel = null;

                    for (j = 0; j < pResult->m_nCount; j++)
                    {
                        xns_timeline_tag* pTl = &((xns_timeline_tag*)pResult->m_pTimeLine)[j];
                        pRecData = new SearchMotion.Record();

                        if (CompareOID(btOID, pResult->m_btOID) != XnsErr.E_XNS_OK)
                        {
                            Marshal.Copy((System.IntPtr)pResult->m_btOID, btOID, 0, 10);
                            pChannel = m_DataCenter.GetChannel(btOID);
                        }

                        if (pChannel != null && pChannel.ChannelType == CHANNEL_TYPE.CAMERA)
                        {
                            // The camera's parent UUID is used as the recorder, and that
                            // recorder's m_TimeZone converts both timeline times.
                            Guid uuidDevice = pChannel.ParentUuid;
                            DeviceSession DevSess = GetDeviceSession(uuidDevice);
                            Guid uuidRecorder = pChannel.ParentUuid;
                            BaseUnit recorder = m_DataCenter.GetChannel(uuidRecorder);
                            SYSTEM_TIME tSys = ((BaseComponent)recorder).m_TimeZone.ConvertTimeTToSystemTime((uint)pTl->m_nStartTime);
                            pRecData.m_tStart = tSys;
                            SYSTEM_TIME tSys1 = ((BaseComponent)recorder).m_TimeZone.ConvertTimeTToSystemTime((uint)pTl->m_nEndTime); 
                            pRecData.m_tEnd = tSys1;

                            SearchMotionData.m_lstRecData.Add(pRecData);                            
                        }
                    }
                }

                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                return m_IDevMan.OnResponse(ResObj);
            }
            else
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_SearchMotionRecord Type error: command({0})", ResObj.m_nCommand));
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Maps the SDK code onto the popped request and forwards it. Nothing is read from m_pData.
        /// </summary>
        public unsafe int Res_PosSearch(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);
            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_PosSearch() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Same as Res_PosSearch, for the cancel request.
        /// </summary>
        public unsafe int Res_PosCancel(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);
            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_PosCancel() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Appends one ListItem per native control unit, holding its index, type and status, to the
        /// pending ExtAuxCtrl. The m_nCount units are read from m_pData as a contiguous array. The
        /// result code is set before the type check.
        /// </summary>
        public unsafe int Res_ExtAuxGetInfo(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.EXTERNAL_AUX_GET_INFO)
            {
                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                if (ResObj.m_lstData[0].GetType() == typeof(ExtAuxCtrl))
                {
                    ExtAuxCtrl ExtAuxCtrlData = (ExtAuxCtrl)ResObj.m_lstData[0];
                    ExtAuxCtrl.ListItem lstItem;
                    xns_external_control_unit* pCtrlUnit;

                    xns_external_control_list* pCtrlList = (xns_external_control_list*)(pReq->m_pData);

                    for (int i = 0; i < pCtrlList->m_nCount; i++)
                    {
                        pCtrlUnit = &((xns_external_control_unit*)pCtrlList->m_pData)[i];

                        lstItem = new ExtAuxCtrl.ListItem();
                        lstItem.m_nIndex = pCtrlUnit->m_nIndex;
                        lstItem.m_nType = pCtrlUnit->m_nType;
                        lstItem.m_nStatus = pCtrlUnit->m_nStatus;

                        ExtAuxCtrlData.m_lstItem.Add(lstItem);
                    }

                    return m_IDevMan.OnResponse(ResObj);
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_ExtAuxGetInfo Type error: command({0})", ResObj.m_nCommand));
                    return XnsErr.E_XNS_FAIL;
                }
            }

            LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ExtAuxGetInfo() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::EXTERNAL_AUX_GET_INFO");

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Writes the unit's new status into the first ListItem of the pending ExtAuxCtrl. The
        /// request must already hold at least one item.
        /// </summary>
        public unsafe int Res_ExtAuxControl(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.EXTERNAL_AUX_CONTROL)
            {
                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                if (ResObj.m_lstData[0].GetType() == typeof(ExtAuxCtrl))
                {
                    ExtAuxCtrl ExtAuxCtrlData = (ExtAuxCtrl)ResObj.m_lstData[0];
                    xns_external_control_unit* pCtrlUnit = (xns_external_control_unit*)(pReq->m_pData);

                    ExtAuxCtrlData.m_lstItem[0].m_nStatus = pCtrlUnit->m_nStatus;

                    return m_IDevMan.OnResponse(ResObj);
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_ExtAuxControl Type error: command({0})", ResObj.m_nCommand));
                    return XnsErr.E_XNS_FAIL;
                }
            }

            LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ExtAuxControl() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::EXTERNAL_AUX_CONTROL");

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Config-import replies come as a series. E_XNS_PROGRESS replies peek the pending request
        /// so that it stays registered, and the final reply pops it. Each reply copies the progress
        /// value into the CfgImport data and sets the mapped result code. A progress reply is
        /// forwarded as a Copy of the pending object, while the final reply forwards the object
        /// itself.
        /// </summary>
        public unsafe int Res_ConfigImport(xns_request_tag* pReq)
        {
            RequestObj ResObj;
            if (pReq->m_nErrCode == XnsErr.E_XNS_PROGRESS)
            {
                //다중 이벤트
                ResObj = PeekXnsResData(pReq->m_nSeqID);
            }
            else
            {
                //단일 이벤트
                ResObj = PopXnsResData(pReq->m_nSeqID);
            }

            RequestObj pRes;
            xns_cfg_import* pImport = (xns_cfg_import*)pReq->m_pData;

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.CONFIG_IMPORT)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(CfgImport))
                {
                    CommonLib.Control.CfgImport CfgImportData = (CommonLib.Control.CfgImport)ResObj.m_lstData[0];
                    ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                    CfgImportData.m_nProgress = (uint)pImport->m_nProgress;
                    //progress 이벤트일땐 popxns 하지 않는다.
                    if (pReq->m_nErrCode == XnsErr.E_XNS_PROGRESS)
                    {
                        // The copy is what leaves this class. The original stays in
                        // m_lstXnsResData for the next reply.
                        pRes = ResObj.Copy();
                        return m_IDevMan.OnResponse(pRes);
                    }
                    else
                    {
                        return m_IDevMan.OnResponse(ResObj);
                    }
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_ConfigImport Type error: command({0})", ResObj.m_nCommand));
                    return XnsErr.E_XNS_FAIL;
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ConfigImport() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::CONFIG_IMPORT");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Same progress scheme as Res_ConfigImport, applied to CfgExport.
        /// </summary>
        public unsafe int Res_ConfigExport(xns_request_tag* pReq)
        {
            RequestObj ResObj;
            if (pReq->m_nErrCode == XnsErr.E_XNS_PROGRESS)
            {
                //다중 이벤트
                ResObj = PeekXnsResData(pReq->m_nSeqID);
            }
            else
            {
                //단일 이벤트
                ResObj = PopXnsResData(pReq->m_nSeqID);
            }
            RequestObj pRes;
            xns_cfg_export* pExport = (xns_cfg_export*)pReq->m_pData;

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.CONFIG_EXPORT)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(CfgExport))
                {
                    CommonLib.Control.CfgExport CfgExportData = (CommonLib.Control.CfgExport)ResObj.m_lstData[0];
                    ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                    CfgExportData.m_nProgress = (uint)pExport->m_nProgress;
                    if (pReq->m_nErrCode == XnsErr.E_XNS_PROGRESS)
                    {
                        pRes = ResObj.Copy();
                        return m_IDevMan.OnResponse(pRes);
                    }
                    else
                    {
                        return m_IDevMan.OnResponse(ResObj);
                    }
                }
                else
                {
                    LogManager.OutputDebugString(LOG_LEVEL.DEBUG,
                    this,
                    string.Format("[ERROR] DeviceCenter::Res_ConfigExport Type error: command({0})", ResObj.m_nCommand));
                    return XnsErr.E_XNS_FAIL;
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ConfigExport() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::CONFIG_EXPORT");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Always peeks first, and pops only once the reply is not a progress reply. A reply whose
        /// pending entry is missing or has another type therefore leaves the list untouched.
        /// Progress replies are forwarded as copies carrying ERPROGRES instead of the mapped SDK
        /// code. The final reply is popped and carries the mapped code.
        /// </summary>
        public unsafe int Res_SwUpload(xns_request_tag* pReq)
        {
            RequestObj ResObj;
            ResObj = PeekXnsResData(pReq->m_nSeqID);

            RequestObj pRes;
            xns_sw_upload* pSwUpload = (xns_sw_upload*)pReq->m_pData;

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.SW_UPLOAD)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(CommonLib.Control.SwUpgrade))
                {
                    CommonLib.Control.SwUpgrade SwUpgradeData = (CommonLib.Control.SwUpgrade)ResObj.m_lstData[0];
                    // The progress value is written into the stored data before the copy is made.
                    SwUpgradeData.m_nProgress = (uint)pSwUpload->m_nProgress;

                    if (pReq->m_nErrCode == XnsErr.E_XNS_PROGRESS)
                    {
                        pRes = ResObj.Copy();
                        pRes.m_nResCode = RES_CODE.ERPROGRES ;
                        return m_IDevMan.OnResponse(pRes);
                    }
                    else
                    {
                        ResObj = PopXnsResData(pReq->m_nSeqID);
                        ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                        return m_IDevMan.OnResponse(ResObj);
                    }
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_SwUpload Type error: command({0})", ResObj.m_nCommand));
                    return XnsErr.E_XNS_FAIL;
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_SwUpload() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::SW_UPLOAD");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Mirrors the requested alarm-out state on the channel before forwarding. Status 1 sets
        /// the ACTIVATION bit, any other status clears it, and the other StatusEx bits are kept.
        /// Example: StatusEx = SESSION_ON with m_nStatus 1 becomes SESSION_ON | ACTIVATION. The bit
        /// is changed before the SDK result is looked at.
        /// </summary>
        public unsafe int Res_AlarmOut(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);
            // Only an ALARM_OUT_CONTROL entry is handled. Anything else is logged and returns
            // E_XNS_FAIL.
            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.ALARM_OUT_CONTROL)
            {
                AlarmOutCtrl AlarmOutData = (AlarmOutCtrl)ResObj.m_lstData[0];

                BaseUnit channel = m_DataCenter.GetChannel(AlarmOutData.Uuid);
                if (channel != null && channel.ChannelType == CHANNEL_TYPE.ALARM_OUT)
                {
                    if (AlarmOutData.m_nStatus == 1)
                    {
                        channel.StatusEx |= ENTITY_STATUS_EX.ACTIVATION;
                    }
                    else
                    {
                        channel.StatusEx &= ~ENTITY_STATUS_EX.ACTIVATION;
                    }
                }

                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                return m_IDevMan.OnResponse(ResObj);
            }

            LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_AlarmOut() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::ALARM_OUT_CONTROL");

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// On success, parses the media server's ObjectList XML into channel objects for the device
        /// found through the connection's session OID, and replaces the response data with them. A
        /// failed result is forwarded unchanged through OnResponseEx.
        /// </summary>
        public unsafe int Res_RegisterCamera(xns_request_tag* pReq, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            BaseComponent device;

            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_RegisterCamera() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            ObjectList objectList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);
            DeviceSession DevSess = GetDeviceSessionByCnxID(pReq->m_nCnxID);
            device = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_btOID);

            List<string> oidList = new List<string>();
            List<BaseObj> lstData = new List<BaseObj>();
            ParseObjectList(device.Uuid, device.NetInfo, objectList, ref lstData, oidList, ResObj.m_nSubCommand);

            ResObj.m_lstData.Clear();

            foreach (BaseObj Data in lstData)
            {
                ResObj.m_lstData.Add(Data);
            }

            return m_IDevMan.OnResponseEx(ResObj);
        }

        /// <summary>
        /// Applies an object list from a media server. For a CONNECT/REGISTER_DEVICE reply, the
        /// session is found from the first MsDevice, and the response data is rebuilt from the
        /// list. For other replies, the session comes from the connection ID and the data is
        /// rebuilt. An ADD_OBJECT event then lists the device, each unit whose OID type byte is 4,
        /// and the alarm inputs and outputs that share that unit's byte 8. A failed result is
        /// forwarded unchanged.
        /// </summary>
        public unsafe int Res_MediaServerObjectList(xns_request_tag* pReq, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            DeviceSession DevSess;

            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MediaServerObjectList() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            ObjectList objectList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);
            string strActivation = "";
            if (objectList != null && objectList.MsCamera != null)
            {
                for (int i = 0; i < objectList.MsCamera.Length; i++)
                {
                    strActivation += string.Format("[OID({0}), Status(0x{1:X})]\n", objectList.MsCamera[i].OID, objectList.MsCamera[i].MsUnit.Status);
                }
            }
            LogManager.OutputDebugString(4, this, "Res_MediaServerObjectList() activation :\n" + strActivation);

            if (ResObj.m_nCommand == REQ_TYPE.CONNECT && ResObj.m_nSubCommand == SUB_REQ_TYPE.REGISTER_DEVICE)
            {
                // Only the first MsDevice in the list is used to locate the session.
                MsDevice msDevice = objectList.MsDevice[0];

                if (msDevice.AddressType == 4) // DDNS
                    DevSess = GetDeviceSession(msDevice.DdnsID);
                else
                    DevSess = GetDeviceSession(msDevice.Address, (int)msDevice.DevicePort);

                List<string> oidList = new List<string>();
                UpdateMsObjectList(DevSess, ResObj.m_lstData, objectList, oidList, ResObj.m_nSubCommand);
            }
            else
            {
                DevSess = GetDeviceSessionByCnxID(pReq->m_nCnxID);

                EventObj pEvtObj = new EventObj(EVENT_TYPE.DELETE_OBJECT, SUB_EVENT_TYPE.UPDATE_OBJECT_LIST);
                pEvtObj.m_Uuid = mediaServerConfig.Uuid;

                if (ResObj.PeekLastManType() != MAN_TYPE.EVENT_SERVER)
                {
                    pEvtObj.m_nParam2 = 3;
                }

                if (pEvtObj.m_lstData.Count > 0)
                    m_IDevMan.OnEvent(pEvtObj);

                List<string> al = new List<string>();
                UpdateMsObjectList(DevSess, ResObj.m_lstData, objectList, al, ResObj.m_nSubCommand);

                pEvtObj = new EventObj(EVENT_TYPE.ADD_OBJECT, SUB_EVENT_TYPE.UPDATE_OBJECT_LIST);
                pEvtObj.m_Uuid = mediaServerConfig.Uuid;

                BaseUnit device = m_DataCenter.GetChannel(DevSess.m_Uuid);
                pEvtObj.m_lstData.Add(device);

                byte[] oid = null;
                byte[] oid2 = null;
                BaseUnit unit;

                // al holds the OID strings collected while the list was rebuilt. Each one is
                // converted back to bytes so that its type byte and byte 8 can be read.
                foreach (string od in al)
                {
                    oid = new byte[10];
                    CommonLib.CommUtil.ConvertstrOIDTbyteOID(ref oid, od);

                    if (oid[0] == 4)
                    {
                        unit = m_DataCenter.GetChannel(od);

                        if (unit.ChannelType == CHANNEL_TYPE.CAMERA)
                        {
                            // For a camera, the live profile's install type is copied onto the
                            // camera when that profile info exists.
                            VideoProfileInfo VpInfo = ((DataCenterLib.CameraEx)unit).GetVideoProfileInfo((uint)((Camera)unit).GetVideoProfile(PROFILE_TYPE.LIVE));

                            if (VpInfo != null)
                            {
                                ((Camera)unit).m_nInstType = VpInfo.m_nInstType;
                            }
                        }

                        pEvtObj.m_lstData.Add(unit);

                        foreach (string od2 in al)
                        {
                            oid2 = new byte[10];
                            CommonLib.CommUtil.ConvertstrOIDTbyteOID(ref oid2, od2);

                            byte subtype = oid2[0];
                            //Alarm in , relay check
                            if (subtype == (byte)SUB_TYPE.ALARM_INPUT ||
                                subtype == (byte)SUB_TYPE.ALARM_OUTPUT)
                            {
                                //same camera index
                                if (oid[8] == oid2[8])
                                {
                                    BaseUnit unit2 = m_DataCenter.GetChannel(od2);
                                    pEvtObj.m_lstData.Add(unit2);
                                }
                            }
                        }
                    }
                }

                if (ResObj.PeekLastManType() != MAN_TYPE.EVENT_SERVER)
                {
                    pEvtObj.m_nParam2 = 3;
                }

                // The device is always the first item, so Count > 1 means at least one unit
                // followed it. Only then is the event raised.
                if (pEvtObj.m_lstData.Count > 1)
                    m_IDevMan.OnEvent(pEvtObj);

                // Event-server requests also get an UPDATE_CHANNEL event for the device, carrying
                // the rebuilt response data.
                if (ResObj.PeekLastManType() == MAN_TYPE.EVENT_SERVER && device != null)
                {
                    EventObj pEvtObj2 = new EventObj(EVENT_TYPE.UPDATE_CHANNEL, SUB_EVENT_TYPE.UPDATE_OBJECT_DEVICE);
                    pEvtObj2.m_Uuid = device.Uuid;
                    pEvtObj2.m_lstData.AddRange(ResObj.m_lstData);

                    m_IDevMan.OnEventEx(pEvtObj2);
                }
            }

            return m_IDevMan.OnResponseEx(ResObj);
        }

        /// <summary>
        /// Before forwarding, encrypts a non-empty recording key with StrongPW and stores it as
        /// BitConverter hex, so bytes 0x0A and 0xFF become "0A-FF". It then stamps the parent GUID
        /// of the device found by the session OID and reserializes the XML into the same
        /// MediaServerConfig.
        /// </summary>
        public int Res_NvrRecord(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_NvrRecord() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            // Deserialized from the reply's XML; the encrypted form replaces the plain key before
            // the XML is written back.
            RecordInfo recordInfo = XMLSerializeManager.DeserializeObject<RecordInfo>(mediaServerConfig.m_strXmlData);
            if (recordInfo != null && string.IsNullOrEmpty(recordInfo.RecEncryptKey) != true)
            {
                StrongPW spw = new StrongPW();
                byte[] encryptedPW = spw.EncryptPW(recordInfo.RecEncryptKey);
                recordInfo.RecEncryptKey = BitConverter.ToString(encryptedPW);
            }

            // The parent is resolved by the session's OID, not by the config's UUID as in
            // Res_NvrDiskAlloc.
            BaseUnit device = m_DataCenter.GetChannel(DevSess.m_btOID);
            recordInfo.DbParentGuid = device.Uuid.ToString();

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<RecordInfo>(recordInfo);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Stamps the media server's UUID as the parent of the allocated disk and rewrites the XML
        /// before forwarding.
        /// </summary>
        public int Res_NvrDiskAlloc(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_NvrDiskAlloc() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            DiskInfo diskInfo = XMLSerializeManager.DeserializeObject<DiskInfo>(mediaServerConfig.m_strXmlData);
            diskInfo.DbParentGuid = mediaServerConfig.Uuid.ToString();

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<DiskInfo>(diskInfo);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Stamps the device UUID on the list and on each DiskInfo, then rewrites the XML and logs
        /// it at DEBUG.
        /// </summary>
        public int Res_NvrDiskAllocList(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_NvrDiskAllocList() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            DiskInfoList diskInfoList = XMLSerializeManager.DeserializeObject<DiskInfoList>(mediaServerConfig.m_strXmlData);

            BaseUnit device = m_DataCenter.GetChannel(DevSess.m_btOID);
            diskInfoList.DbParentGuid = device.Uuid.ToString();

            if (diskInfoList.DiskInfo != null)
            {
                for (int i = 0; i < diskInfoList.DiskInfo.Length; i++)
                {
                    diskInfoList.DiskInfo[i].DbParentGuid = device.Uuid.ToString();
                }
            }

            string res = XMLSerializeManager.SerializeString<DiskInfoList>(diskInfoList);
            mediaServerConfig.m_strXmlData = res;

            LogManager.OutputDebugString(LOG_LEVEL.DEBUG, this, "Res_NvrDiskAllocList res : " + res);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Resolves the upgrading channel from the reply's OID string into DbGuid, and drops the
        /// binary payload before forwarding. An unparseable reply is forwarded through OnResponseEx
        /// as it is. A channel that cannot be resolved leaves DbGuid as it was.
        /// </summary>
        public int Res_MsSwUpgrade(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            MsSwUpgrade msSwUpgrade = XMLSerializeManager.DeserializeObject<MsSwUpgrade>(mediaServerConfig.m_strXmlData);
            byte[] oid = null;
            if (msSwUpgrade == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MsSwUpgrade() msSwUpgrade == nullptr");

                return m_IDevMan.OnResponseEx(ResObj);
            }

            oid = new byte[10];
            CommonLib.CommUtil.ConvertstrOIDTbyteOID(ref oid, msSwUpgrade.OID);

            BaseUnit channel = m_DataCenter.GetChannel(msSwUpgrade.OID);
            if (channel != null)
            {
                msSwUpgrade.DbGuid = channel.Uuid.ToString();
            }

            LogManager.OutputDebugString(string.Format("[INFO] DeviceCenter::Res_MsSwUpgrade() Uuid({0}), Progress({1}) ", msSwUpgrade.DbGuid, msSwUpgrade.Progress));

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<MsSwUpgrade>(msSwUpgrade);
            mediaServerConfig.m_btMsBinaryData = null;

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Copies the media server's binary payload into the pending Thumbnail as its image. The
        /// XML is used only to check that the reply deserializes.
        /// </summary>
        public int Res_Thumbnail(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            CommonLib.Control.Thumbnail thumbnail = (CommonLib.Control.Thumbnail)ResObj.m_lstData[0];
            MsThumbnail thumbnailList = XMLSerializeManager.DeserializeObject<MsThumbnail>(mediaServerConfig.m_strXmlData);

            if (thumbnailList == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_Bookmark() msBookmarkList == nullptr");

                return m_IDevMan.OnResponseEx(ResObj);
            }

            thumbnail.m_btImage = mediaServerConfig.m_btMsBinaryData;

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Stamps the media server UUID onto the returned object list and rewrites the XML.
        /// </summary>
        public int Res_SslConfig(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_SslConfig() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            ObjectList objList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);
            objList.DbGuid = mediaServerConfig.Uuid.ToString();

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<ObjectList>(objList);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Stamps parent and camera GUIDs into the archiving schedules. Every schedule gets the
        /// media server UUID. Each camera entry's hex OID is decoded two characters per byte and
        /// then looked up, so "0A1B" gives {0x0A, 0x1B}. An odd final character is ignored, because
        /// the length is halved with integer division. Cameras that cannot be resolved keep their
        /// DbCamGuid.
        /// </summary>
        public int Res_ArchivingSchedule(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            if (ResObj.m_nResCode != RES_CODE.NOERR)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ArchivingSchedule() ResObj->m_nResCode != RES_CODE::NOERR");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            ObjectList objList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);
            objList.DbGuid = mediaServerConfig.Uuid.ToString();

            if (objList.MsArchivingSchedule != null && objList.MsArchivingSchedule.Length > 0)
            {
                for (int i = 0; i < objList.MsArchivingSchedule.Length; i++)
                {
                    objList.MsArchivingSchedule[i].DbParentGuid = mediaServerConfig.Uuid.ToString();

                    if (objList.MsArchivingSchedule[i].MsArchivingCameraUid != null && objList.MsArchivingSchedule[i].MsArchivingCameraUid.Length > 0)
                    {
                        for (int j = 0; j < objList.MsArchivingSchedule[i].MsArchivingCameraUid.Length; j++)
                        {
                            MsArchivingCameraUid msArcSchCamUid = objList.MsArchivingSchedule[i].MsArchivingCameraUid[j];
                            int nOidLen = msArcSchCamUid.OID.Length / 2;
                            byte[] byOID = new byte[nOidLen];

                            for (int nOidIndex = 0; nOidIndex < nOidLen; nOidIndex++)
                            {
                                byOID[nOidIndex] = Convert.ToByte(msArcSchCamUid.OID.Substring(nOidIndex * 2, 2), 16);
                            }
                            BaseUnit channel = m_DataCenter.GetChannel(byOID);
                            if (channel != null)
                            {
                                msArcSchCamUid.DbCamGuid = channel.Uuid.ToString();
                            }
                        }
                    }
                }
            }

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<ObjectList>(objList);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Builds a MonitoringInfo from the MONITORING_SERVER_INFO XML, fills in the device's UUID,
        /// parent, channel type and status, and queues it for Thread_EventMonitoringInfo. No
        /// response is sent here. A camera entry is kept only when its OID resolves and the channel
        /// lacks CONNECTION_BREAK. Nothing is queued when the XML is null, and E_XNS_OK is returned
        /// either way.
        /// </summary>
        public int Res_GetMonitoringInfo(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig)
        {
            MonitoringInfo MonitoringInfoData = null;
            BaseUnit unit;

            if (mediaServerConfig.m_strXmlData != null)
            {
                MONITORING_SERVER_INFO monitoringInfo = XMLSerializeManager.DeserializeObject<MONITORING_SERVER_INFO>(mediaServerConfig.m_strXmlData);

                MonitoringInfoData = ConvertLib.MediaServerConverter.ConvertMonitoringInfo(monitoringInfo);

                unit = m_DataCenter.GetChannel(DevSess.m_Uuid);
                MonitoringInfoData.Uuid = unit.Uuid;
                MonitoringInfoData.ParentUuid = unit.ParentUuid;
                MonitoringInfoData.m_nChannelType = (uint)unit.ChannelType;
                MonitoringInfoData.m_nStatus = unit.StatusEx;

                byte[] oid = null;
                string strOid = null;
                int nCameraIndex = 0;
                List<MonitoringCameraInfo> monitoringCameraInfo = new List<MonitoringCameraInfo>();

                // Camera i of the converted list is paired with MONITORING_CAMERA_INFO[i] from the
                // XML. The converter therefore has to keep both lists in the same order and at the
                // same length.
                foreach (MonitoringCameraInfo cameraInfo in MonitoringInfoData.m_lstMonitoringCameraInfo)
                {
                    int nOidLen = monitoringInfo.MONITORING_CAMERA_INFO[nCameraIndex].oid.Length / 2;
                    oid = new byte[nOidLen];
                                  
                    for (int nOidIndex = 0; nOidIndex < nOidLen; nOidIndex++)
                    {
                        oid[nOidIndex] = Convert.ToByte(monitoringInfo.MONITORING_CAMERA_INFO[nCameraIndex].oid.Substring(nOidIndex * 2, 2), 16);
                    }
                    CommUtil.ConvertbyteOIDTostrOID(ref strOid, oid);
                    unit = m_DataCenter.GetChannel(strOid);

                    if (unit != null && (unit.CapabilityEx & ENTITY_CAPABILITY_EX.CONNECTION_BREAK) != ENTITY_CAPABILITY_EX.CONNECTION_BREAK)
                    {
                        cameraInfo.Uuid = unit.Uuid;
                        cameraInfo.ParentUuid = unit.ParentUuid;
                        cameraInfo.m_nStatus = unit.StatusEx;
                        cameraInfo.m_nChannelType = (uint)unit.ChannelType;

                        monitoringCameraInfo.Add(cameraInfo);
                    }

                    nCameraIndex++;
                }

                MonitoringInfoData.m_lstMonitoringCameraInfo = monitoringCameraInfo;

                Monitor.Enter(m_lstMonitoringInfo);
                m_lstMonitoringInfo.Add(MonitoringInfoData);
                Monitor.Exit(m_lstMonitoringInfo);
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Resolves the target camera for DbGuid. When the request's XML names a different OID than
        /// the reply, the request's OID is used for the lookup and written into the reply, so the
        /// forwarded XML names the camera that was asked for. The binary data is cleared before
        /// forwarding.
        /// </summary>
        public int Res_CameraConfigImport(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig, string strReqMsCfgXml)
        {
            MsCamCfgImport msCamCfgImport = XMLSerializeManager.DeserializeObject<MsCamCfgImport>(mediaServerConfig.m_strXmlData);
            MsCamCfgImport msReqCamCfgImport = null;
            if (string.IsNullOrEmpty(strReqMsCfgXml) != true)
            {
                msReqCamCfgImport = XMLSerializeManager.DeserializeObject<MsCamCfgImport>(strReqMsCfgXml);            
            }

            if (msCamCfgImport == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_CameraConfigImport() msCamCfgImport == nullptr");
                return m_IDevMan.OnResponseEx(ResObj);
            }

            BaseUnit channel;

            if (msReqCamCfgImport != null && msReqCamCfgImport.OID != msCamCfgImport.OID)
            {
                channel = m_DataCenter.GetChannel(msReqCamCfgImport.OID);
                msCamCfgImport.OID = msReqCamCfgImport.OID;                
            }
            else
            {
                channel = m_DataCenter.GetChannel(msCamCfgImport.OID);
            }
            
            if (channel != null)
            {
                msCamCfgImport.DbGuid = channel.Uuid.ToString();
            }

            LogManager.OutputDebugString(string.Format("[INFO] DeviceCenter::Res_CameraConfigImport() Uuid({0}), Progress({1}) ", msCamCfgImport.DbGuid, msCamCfgImport.Progress));

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<MsCamCfgImport>(msCamCfgImport);
            mediaServerConfig.m_btMsBinaryData = null;

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Same OID choice as Res_CameraConfigImport, applied to export. Here the binary payload is
        /// left in place.
        /// </summary>
        public int Res_CameraConfigExport(DeviceSession DevSess, RequestObj ResObj, MediaServerConfig mediaServerConfig, string strReqMsCfgXml)
        {
            MsCamCfgExport msCamCfgExport = XMLSerializeManager.DeserializeObject<MsCamCfgExport>(mediaServerConfig.m_strXmlData);
            MsCamCfgExport msReqCamCfgExport = null;
            if (string.IsNullOrEmpty(strReqMsCfgXml) != true)
            {
                msReqCamCfgExport = XMLSerializeManager.DeserializeObject<MsCamCfgExport>(strReqMsCfgXml);
            }
            if (msCamCfgExport == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_CameraConfigExport() msCamCfgExport == nullptr");

                return m_IDevMan.OnResponseEx(ResObj);
            }
            
            BaseUnit channel;
            if (msReqCamCfgExport != null && msReqCamCfgExport.OID != msCamCfgExport.OID)
            {
                channel = m_DataCenter.GetChannel(msReqCamCfgExport.OID);
                msCamCfgExport.OID = msReqCamCfgExport.OID;
            }
            else
            {
                channel = m_DataCenter.GetChannel(msCamCfgExport.OID);
            }
            
            if (channel != null)
            {
                msCamCfgExport.DbGuid = channel.Uuid.ToString();
            }

            LogManager.OutputDebugString(string.Format("[INFO] DeviceCenter::Res_CameraConfigExport() Uuid({0})) ", msCamCfgExport.DbGuid));

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<MsCamCfgExport>(msCamCfgExport);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Completes an NVR channel-info request. The camera named by the MediaReq gets its
        /// address, login ID and password from the SDK reply, and the password is stored encrypted
        /// as hex. The first profile slot carrying XNS_CNXFLAG_LIVE becomes the live profile,
        /// numbered from 1, so a LIVE flag at index 2 sets m_nProfile to 3. Without such a slot the
        /// result is RESOURCE_UNAVAILABLE. The camera is appended to the data and the command is
        /// set to NVR_CHANNEL_INFO before the response is sent.
        /// </summary>
        public unsafe int Res_NvrChannelInfo(xns_request_tag* pReq)
        {
            RequestObj ResObj;

            ResObj = PopXnsResData(pReq->m_nSeqID);

            xns_channel_info* pChInfo = (xns_channel_info*)pReq->m_pData;

            if (ResObj != null && ResObj.m_lstData.Count > 0)
            {
                CommonLib.Control.MediaReq MediaReqData = (CommonLib.Control.MediaReq)ResObj.m_lstData[0];
                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);
                ResObj.m_nCommand = REQ_TYPE.NVR_CHANNEL_INFO;

                Camera pChina = (Camera)m_DataCenter.GetChannel(MediaReqData.Uuid);

                string szAddr = "";
                ConvertCharToString(pChInfo->m_szAddresses, ref szAddr);
                pChina.NetInfo.SetAddress(ADDRESS_TYPE.IP_STR, szAddr);

                ConvertCharToString(pChInfo->m_szID, ref pChina.NetInfo.m_strID);

                string pw = null;
                ConvertCharToString(pChInfo->m_szPassword, ref pw);
                StrongPW spw = new StrongPW();
                byte[] encryptedPW = spw.EncryptPW(pw);
                pChina.NetInfo.m_strPassword = BitConverter.ToString(encryptedPW);

                int profile_index = 0;
                for (profile_index = 0; profile_index < XnsDefine.XNS_MAX_MEDIA_CHANNEL; profile_index++)
                {
                    // Each flag slot is read as a raw uint before the LIVE bit is tested.
                    uint nFlag = *((uint*)(&(pChInfo->m_anFlags[profile_index])));
                    {
                        if ((nFlag & XnsDefine.XNS_CNXFLAG_LIVE) != 0)
                        {
                            MediaReqData.m_nProfile = (uint)(profile_index + 1);
                            break;
                        }
                    }
                }

                // profile_index equals the maximum only when the loop ended without hitting break.
                if (profile_index == XnsDefine.XNS_MAX_MEDIA_CHANNEL)
                {
                    LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_NvrChannelInfo() - No Live Profile");
                    ResObj.m_nResCode = RES_CODE.RESOURCE_UNAVAILABLE;
                }

                ResObj.m_lstData.Add(pChina);

                m_IDevMan.OnResponse(ResObj);

                return XnsErr.E_XNS_OK;
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_NvrChannelInfo() ResObj == nullptr || ResObj->m_lstData->Count == 0");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Nothing is queued once the parent device's session is gone. On an SDK error, a single
        /// NO_DEVICE_RESPONSE entry for the parent device is queued. Otherwise one entry per
        /// reported OID that exists in the data center is queued. Sizes are scaled the same way as
        /// in Req_GetSnmp.
        /// </summary>
        public unsafe int Res_GetSnmp(xns_request_tag* pReq)
        {
            SnmpData Data = null;
            BaseUnit BaseUnit = null;
            xns_snmp_data_tag* pInfo = null;
            BaseComponent device = null;
            int i;
            DeviceSession DevSess = null;

            // The pending GET_SNMP is popped here, so a second reply with the same sequence ID
            // finds nothing.
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            xns_snmp_info_tag* pSnmp = (xns_snmp_info_tag*)pReq->m_pData;

            byte[] oidTemp = new byte[10];

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.Res_GetSnmp)
            {
                SnmpInfo oinfo = (SnmpInfo)ResObj.m_lstData[0];

                if (oinfo != null)
                    DevSess = GetDeviceSession(oinfo.m_ParentUuid);

                if (DevSess == null)
                {
                    LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_GetSnmp() - DevSess == nullptr");
                    return XnsErr.E_XNS_FAIL;
                }

                // The single entry takes its name and IP address from the device of the parent's
                // session.
                if (XnsErr2ResCode((uint)pReq->m_nErrCode) != RES_CODE.NOERR)
                {
                    device = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_Uuid);

                    Data = new SnmpData();

                    string strIp = null;
                    ushort port;

                    device.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out strIp, out port);

                    Data.m_Uuid = device.Uuid;
                    Data.m_ParentUuid = device.ParentUuid;
                    Data.m_nResCode = (uint)RES_CODE.NO_DEVICE_RESPONSE;
                    Data.m_sName = device.Name;
                    Data.m_sNameExt = device.Name2;
                    Data.m_strAddress = strIp;

                    Monitor.Enter(m_lstSnmpInfo);
                    m_lstSnmpInfo.Add(Data);
                    Monitor.Exit(m_lstSnmpInfo);

                    return XnsErr.E_XNS_OK;
                }

                for (i = 0; i < pSnmp->m_nCount; i++)
                {
                    // m_nCount entries are read as a contiguous native array, and each OID is
                    // copied out before its lookup.
                    pInfo = &((xns_snmp_data_tag*)pSnmp->m_pData)[i];
                    Marshal.Copy((IntPtr)pInfo->m_btOID, oidTemp, 0, 10);
                    BaseUnit = m_DataCenter.GetChannel(oidTemp);

                    if (BaseUnit != null)
                    {
                        Data = new SnmpData();

                        Data.m_Uuid = BaseUnit.Uuid;
                        Data.m_ParentUuid = BaseUnit.ParentUuid;
                        Data.m_nMemory = pInfo->m_nMemory;
                        Data.m_nBPS = pInfo->m_nBPS;
                        Data.m_nCPU = pInfo->m_nCPU;
                        Data.m_nHDD = pInfo->m_nHDD;
                        Data.m_nDiskFreeSize = pInfo->m_nFreeSize;
                        Data.m_nDiskTotalSize = pInfo->m_nTotalSize;

                        // Scaled the same way as in Req_GetSnmp, so a size of 2048 becomes 2.
                        Data.m_nDiskFreeSize = Data.m_nDiskFreeSize / 1024;
                        Data.m_nDiskTotalSize = Data.m_nDiskTotalSize / 1024;
                        if (Data.m_nDiskTotalSize != 0)
                            Data.m_nHDD = 0;

                        // Each entry keeps the SDK's own per-object result instead of the mapped
                        // request code.
                        Data.m_nResCode = pInfo->m_nResult;

                        Data.m_sName = BaseUnit.Name;

                        // Device entries take the session's address and extra name, cameras take
                        // only their extra name, and other channel types get neither.
                        if (BaseUnit.DataType == DATA_TYPE.DEVICE)
                        {
                            Data.m_strAddress = DevSess.m_strAddress;
                            Data.m_sNameExt = BaseUnit.Name2;
                        }
                        else if (BaseUnit.ChannelType == CHANNEL_TYPE.CAMERA)
                        {
                            Data.m_sNameExt = BaseUnit.Name2;
                        }

                        Monitor.Enter(m_lstSnmpInfo);
                        m_lstSnmpInfo.Add(Data);
                        Monitor.Exit(m_lstSnmpInfo);
                    }

                }
                return XnsErr.E_XNS_OK;
            }

            LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_GetSnmp() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::Res_GetSnmp");

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Queues one SNMP entry for the device of the parent's session, built from local state
        /// only. The code is NOERR while SESSION_ON is set and NO_DEVICE_RESPONSE otherwise.
        /// Without a session, it returns E_XNS_FAIL and queues nothing.
        /// </summary>
        public int Res_GetSnmpNoResponse(RequestObj ReqObj)
        {
            SnmpData Data = null;
            BaseComponent device = null;
            DeviceSession DevSess = null;
            string strIp = null;
            ushort port;


            if (ReqObj != null && ReqObj.m_nCommand == REQ_TYPE.Res_GetSnmp)
            {
                SnmpInfo oinfo = (SnmpInfo)ReqObj.m_lstData[0];

                if (oinfo != null)
                    DevSess = GetDeviceSession(oinfo.m_ParentUuid);

                if (DevSess == null)
                {
                    LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_GetSnmpNoResponse() - DevSess == nullptr");
                    return XnsErr.E_XNS_FAIL;
                }

                device = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_Uuid);

                Data = new SnmpData();

                Data.m_Uuid = device.Uuid;
                if((device.StatusEx & ENTITY_STATUS_EX.SESSION_ON) == ENTITY_STATUS_EX.SESSION_ON)
                    Data.m_nResCode = (uint)RES_CODE.NOERR;
                else
                    Data.m_nResCode = (uint)RES_CODE.NO_DEVICE_RESPONSE;
                    
                
                Data.m_sName = device.Name;
                Data.m_sNameExt = device.Name2;
                device.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out strIp, out port);
                Data.m_strAddress = strIp;

                Monitor.Enter(m_lstSnmpInfo);
                m_lstSnmpInfo.Add(Data);
                Monitor.Exit(m_lstSnmpInfo);

                return XnsErr.E_XNS_OK;

            }

            LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_GetSnmpNoResponse() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::Res_GetSnmp");

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Maps and forwards the result. It expects a pending request to exist for this sequence
        /// ID.
        /// </summary>
        public unsafe int Res_AlarmReset(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Copies only the grid's width and height into the pending HeatmapGrid before forwarding.
        /// </summary>
        public unsafe int Res_HeatmapGrid(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.HEATMAP_GRID)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(HeatmapGrid))
                {
                    HeatmapGrid MotionGridData = (HeatmapGrid)ResObj.m_lstData[0];
                    xns_heatmap_grid_tag* pMotionGrid = (xns_heatmap_grid_tag*)pReq->m_pData;

                    MotionGridData.m_nGridWidth = pMotionGrid->m_nGridWidth;
                    MotionGridData.m_nGridHeight = pMotionGrid->m_nGridHeight;

                    ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                    return m_IDevMan.OnResponse(ResObj);
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_HeatmapGrid Type error: command({0})", ResObj.m_nCommand));
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_HeatmapGrid() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::HEATMAP_GRID");
            }

            return XnsErr.E_XNS_FAIL;
        }

        /// <summary>
        /// Logs the enhancement parameters of the pending request, then forwards the mapped result.
        /// The first data item must be an ImageEnhancement.
        /// </summary>
        public unsafe int Res_ImageEnhancementSet(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ImageEnhancementSet() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }
            else
            {
                ImageEnhancement ImageEnhancementData = (ImageEnhancement)ResObj.m_lstData[0];

                LogManager.OutputDebugString(string.Format("[TEST] DeviceCenter::Res_ImageEnhancementSet() : xnsSeq({0}) param({1}) disable({2})", pReq->m_nSeqID, ImageEnhancementData.m_nParameter, ImageEnhancementData.m_bDISEnable));

                ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                return m_IDevMan.OnResponse(ResObj);
            }
        }

        /// <summary>
        /// Only maps the SDK code onto the popped request and forwards it.
        /// </summary>
        public unsafe int Res_ImageCameraSet(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ImageCameraSet() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Only maps the SDK code onto the popped request and forwards it.
        /// </summary>
        public unsafe int Res_AutotrackingControl(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_AutotrackingControl() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Only maps the SDK code onto the popped request and forwards it.
        /// </summary>
        public unsafe int Res_AutotrackingSet(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_AutotrackingSet() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Only maps the SDK code onto the popped request and forwards it.
        /// </summary>
        public unsafe int Res_ImageFocusControl(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_ImageFocusControl() - ResObj == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

            return m_IDevMan.OnResponse(ResObj);
        }

        /// <summary>
        /// Mirror of Res_MediaClose for METADATA_CLOSE, with the same type check and logging.
        /// </summary>
        public unsafe int Res_MetadataClose(xns_request_tag* pReq)
        {
            RequestObj ResObj = PopXnsResData(pReq->m_nSeqID);

            if (ResObj != null && ResObj.m_nCommand == REQ_TYPE.METADATA_CLOSE)
            {
                if (ResObj.m_lstData[0].GetType() == typeof(MediaReq))
                {
                    MediaReq MediaReqData = (MediaReq)ResObj.m_lstData[0];

                    ResObj.m_nResCode = XnsErr2ResCode((uint)pReq->m_nErrCode);

                    object[] args2 = new object[] { MediaReqData.m_nProfile, MediaReqData.m_nMediaID, MediaReqData.m_nAgentMID, ResObj.m_nResCode };
                    object[] args = new object[] { ResObj.m_nCommand, ResObj.m_nSubCommand, ResObj.m_nSeqID, ResObj.PeekLastManType(), pReq->m_nCnxID };
                    LogManager.OutputDebugString(LOG_LEVEL.INFO,
                        this,
                        string.Format("-7--- [RES] [CMD({0}/{1}),SEQ({2}),ReqMan({3}),CnxID({4})]", args) +
                        string.Format(" : VideoUID({0}),MID({1}/{2}),XNS_RES({3})", args2));

                    return m_IDevMan.OnResponse(ResObj);
                }
                else
                {
                    LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::Res_MetadataClose Type error: command({0})", ResObj.m_nCommand));
                }
            }
            else
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Res_MetadataClose() - ReqObj == nullptr || ReqObj->m_nCommand != REQ_TYPE::METADATA_CLOSE ");
            }

            return XnsErr.E_XNS_FAIL;
        }

        #endregion

        #region "Event"

        /// <summary>
        /// On a device-connect event, sets SESSION_ON on the device and queues the request that
        /// fetches its objects. NVR/DVR recorders get an XNS_REQ_MS_SET camera-info master-set,
        /// whose XML is built from the device alone, with data [config, device] in that order.
        /// Other devices get a plain XNS_REQ_OBJECT_LIST. Both requests go through m_queReqData
        /// with a new sequence ID.
        /// </summary>
        public unsafe int Evt_DeviceConnect(xns_event_tag* pEvent)
        {
            RequestObj ReqObj;
            BaseUnit device;
            DeviceSession DevSess;

            DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);

            if (DevSess == null)
            {
                LogManager.OutputDebugString(String.Format("[ERROR] DeviceCenter::Evt_DeviceConnect() DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID)) == nullptr cnxID({0})", pEvent->m_nCnxID));
                return RET.ERR_RESOURCE;
            }

            ReqObj = new RequestObj(REQ_TYPE.OBJECT_LIST, SUB_REQ_TYPE.NEW_DEVICE);

            ReqObj.m_nSeqID = GetNextSeqID();

            device = m_DataCenter.GetChannel(DevSess.m_btOID);
            if (device == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_DeviceConnect() - m_DataCenter->GetChannel(DevSess->m_btOID) == nullptr");
                return RET.ERR_RESOURCE;
            }
            device.StatusEx |= ENTITY_STATUS_EX.SESSION_ON;

            ReqObj.m_lstData.Add(device);

            if (device != null && device.ChannelType == CHANNEL_TYPE.RECORDER &&
                ((Recorder)device).RecorderType == RECORDER_TYPE.NVR_DVR)
            {
                MediaServerConfig MediaReq = new MediaServerConfig();
                MediaReq.m_nMsCommand = MsCmd.AsyncMasterSetCmd.XNSE_MS_CAMERA_INFO;
                MediaReq.m_nMsSubCommand =  MsCmd.SubCmd.MASTER_SET;

                ObjectList objList = ConvertLib.MediaServerConverter.ConvertObjectListMS(ReqObj.m_lstData);
                MediaReq.m_strXmlData = XMLSerializeManager.SerializeString<ObjectList>(objList);
                MediaReq.Uuid = device.Uuid;

                ReqObj.m_lstData.Clear();
                ReqObj.m_lstData.Add(MediaReq);
                // The device is kept second in the list. UpdateMsObjectList falls back to
                // lstData[1] when the session OID does not resolve.
                ReqObj.m_lstData.Add(device);
                PushXnsReqData(XnsCmd.XNS_REQ_MS_SET, ReqObj);
            }
            else
            {
                PushXnsReqData(XnsCmd.XNS_REQ_OBJECT_LIST, ReqObj);
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Handles a lost connection. If it is the session's main connection, all search tokens are
        /// taken out under their own lock, and each token on a separate connection is released. The
        /// device and its sub-channels are then reset, and an UPDATE_STATUS event lists them with
        /// the mapped SDK code. If it is a search-token connection, only that token is deleted and
        /// its connection released.
        /// </summary>
        public unsafe int Evt_DeviceDisConnect(xns_event_tag* pEvent)
        {
            DeviceSession DevSess;
            BaseUnit device;

            EventObj EvtObj;

            EvtObj = new EventObj(EVENT_TYPE.UPDATE_STATUS, SUB_EVENT_TYPE.UPDATE_OBJECT_DEVICE);

            DevSess = GetDeviceSessionByCnxID2(pEvent->m_nCnxID);
            if (DevSess == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_DeviceDisConnect() - GetDeviceSessionByCnxID2(pEvent->m_nCnxID) DevSess == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            device = m_DataCenter.GetChannel(DevSess.m_Uuid);
            if (device == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_DeviceDisConnect() - m_DataCenter->GetChannel(DevSess->m_Uuid) == nullptr");
                return XnsErr.E_XNS_FAIL;
            }
        
            if (DevSess.m_nCnxID == pEvent->m_nCnxID)
            {
                Monitor.Enter(DevSess.m_lstSearchToken);

                SearchToken[] searchTokens = new SearchToken[DevSess.m_lstSearchToken.Count];
                DevSess.m_lstSearchToken.CopyTo(searchTokens);
                DevSess.m_lstSearchToken.Clear();

                Monitor.Exit(DevSess.m_lstSearchToken);

                for (int i = 0; i < searchTokens.Length; i++)
                {
                    SearchToken searchToken = searchTokens[i];
                    if (searchToken.m_nCnxID != DevSess.m_nCnxID)
                    {
                        RequestObj searchAuthReqObj = new RequestObj(REQ_TYPE.SEARCH,
                                                                SUB_REQ_TYPE.SEARCH_AUTH_RELEASE);
                        SearchAuthority searchAuth = new SearchAuthority();
                        searchAuth.Uuid = device.Uuid;
                        searchAuth.m_nCnxID2 = searchToken.m_nCnxID;
                        searchAuthReqObj.m_lstData.Add(searchAuth);

                        this.Req_DeviceDisConnect2(searchAuthReqObj);
                    }
                }

                device.StatusEx = ENTITY_STATUS_EX.NONE;
                DevSess.m_bEventOn = false;
                EvtObj.m_Uuid = device.Uuid;

                // An empty UUID among the sub-channels stops the method with ERR_INTERNAL_FAILURE.
                // Channels already reset stay reset, and no event is raised.
                foreach (BaseUnit Data in m_DataCenter.GetChannelWithSubChannels(device.Uuid))
                {
                    if (Data.Uuid == Guid.Empty)
                    {
                        LogManager.OutputDebugString(string.Format("DeviceCenter::Evt_DeviceDisconnect Uuid error - Empty : uuid({0})", Data.Uuid));
                        return RET.ERR_INTERNAL_FAILURE;
                    }

                    Data.Status = ENTITY_STATUS.NONE;
                    EvtObj.m_lstData.Add(Data);
                }

                EvtObj.m_nResCode = XnsErr2ResCode((uint)pEvent->m_nErrCode);
                return m_IDevMan.OnEventEx(EvtObj);
            }
            else
            {
                RequestObj searchAuthReqObj = new RequestObj(REQ_TYPE.SEARCH,
                                                                SUB_REQ_TYPE.SEARCH_AUTH_RELEASE);
                SearchAuthority searchAuth = new SearchAuthority();
                searchAuth.Uuid = device.Uuid;
                searchAuth.m_nCnxID2 = pEvent->m_nCnxID;
                searchAuthReqObj.m_lstData.Add(searchAuth);

                DevSess.DeleteSearchToken(pEvent->m_nCnxID);
                return this.Req_DeviceDisConnect2(searchAuthReqObj);
            }
        }

        /// <summary>
        /// Turns an SDK object-list event into one UPDATE_OBJECT event. The first object's target
        /// OID decides the subcommand and the event UUID. Device-like types use the device with
        /// m_nParam 2. A camera, alarm input, profile or alarm output uses that unit with m_nParam
        /// 1. Any other type returns E_XNS_FAIL. Camera connection changes are queued for SNMP, and
        /// then every object is parsed.
        /// </summary>
        public unsafe int Evt_ObjectList(xns_event_tag* pEvent)
        {
            DeviceSession DevSess;
            BaseComponent device;
            
            EventObj EvtObj;
            int result;

            byte[] oid;
            int autoCreateUnit = 0;

            xns_objects_tag* pXnsObjs = (xns_objects_tag*)pEvent->m_pData;

            // An empty object list is rejected before any lookup, because the first object's OID
            // is needed below.
            if (pXnsObjs->m_nCount == 0)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - pXnsObjs->m_nCount == 0");
                return XnsErr.E_XNS_FAIL;
            }


            DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);
            if (DevSess == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - (DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID)) == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            device = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_Uuid);
            if (device == null) 
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - (component = m_DataCenter->GetChannel(DevSess->m_Uuid)) == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            EvtObj = new EventObj(EVENT_TYPE.UPDATE_OBJECT);
            oid = new byte[10];

            xns_object_tag* pObj = (xns_object_tag*)pXnsObjs->m_pData;

            Marshal.Copy((IntPtr)(pObj->m_TargetOID), oid, 0, 10);

            string strTargetOID = null;
            CommUtil.ConvertbyteOIDTostrOID(ref strTargetOID, oid);
            

            // Only the first object's type byte is examined, even when the event carries several
            // objects.
            switch ((SUB_TYPE)oid[0])
            {
                case SUB_TYPE.DEVICE:
                case SUB_TYPE.BLACKBOX:
                case SUB_TYPE.SVR_STREAMER:
                case SUB_TYPE.MEDIA_SERVER:
                case SUB_TYPE.NVR_DVR:
                case SUB_TYPE.VIDEO_WALL_UNIT:
                case SUB_TYPE.CROWD_DETECTION_REC:
                case SUB_TYPE.INTELLIGENT_ENCODER:
                    EvtObj.m_nSubCommand = SUB_EVENT_TYPE.UPDATE_OBJECT_DEVICE;
                    EvtObj.m_Uuid = device.Uuid;
                    EvtObj.m_nParam = 2;
                    break;

                case SUB_TYPE.CAMERA:
                    BaseUnit camera;

                    camera = (BaseUnit)m_DataCenter.GetChannel(oid);
                    if (camera == null)
                    {
                        LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - OTYPE_CAMERA, (unit = m_DataCenter->GetChannel(btOID)) == nullptr");
                        return XnsErr.E_XNS_FAIL;
                    }

                    EvtObj.m_nSubCommand = SUB_EVENT_TYPE.UPDATE_OBJECT_CAMERA;
                    EvtObj.m_Uuid = camera.Uuid;
                    EvtObj.m_nParam = 1;
                    break;

                case SUB_TYPE.ALARM_INPUT:
                    BaseUnit sensor;

                    sensor = (BaseUnit)m_DataCenter.GetChannel(oid);
                    if (sensor == null)
                    {
                        LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - OTYPE_ALARM_IN, (unit = m_DataCenter->GetChannel(btOID)) == nullptr");
                        return XnsErr.E_XNS_FAIL;
                    }

                    EvtObj.m_nSubCommand = SUB_EVENT_TYPE.UPDATE_OBJECT_ALARM_IN;
                    EvtObj.m_Uuid = sensor.Uuid;
                    EvtObj.m_nParam = 1;
                    break;

                case SUB_TYPE.PROFILE:
                    BaseUnit channel;

                    // A profile OID is mapped to its camera channel through
                    // GetCameraChannelFromProfileOID, using the type byte of the device's own OID.
                    channel = (BaseUnit)GetCameraChannelFromProfileOID(DevSess.m_btOID[0], oid);
                    if (channel == null)
                    {
                        LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - OTYPE_CHANNEL, (unit = GetCameraChannelFromProfileOID(btOID)) == nullptr");
                        return XnsErr.E_XNS_FAIL;
                    }

                    EvtObj.m_nSubCommand = SUB_EVENT_TYPE.UPDATE_OBJECT_CHANNEL;
                    EvtObj.m_Uuid = channel.Uuid;
                    EvtObj.m_nParam = 1;
                    break;

                case SUB_TYPE.ALARM_OUTPUT:
                case SUB_TYPE.ALARM_BEEP:
                    BaseUnit alarmOut;

                    alarmOut = (BaseUnit)m_DataCenter.GetChannel(oid);
                    if (alarmOut == null) 
                    {
                        LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() - OTYPE_ALARM_OUT/OTYPE_ALARM_BEEP, (unit = m_DataCenter->GetChannel(btOID)) == nullptr");
                        return XnsErr.E_XNS_FAIL;
                    }

                    EvtObj.m_nSubCommand = SUB_EVENT_TYPE.UPDATE_OBJECT_BUILDING;
                    EvtObj.m_Uuid = alarmOut.Uuid;
                    EvtObj.m_nParam = 1;
                    break;

                default:
	                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_ObjectList() no case, default");
                    return XnsErr.E_XNS_FAIL;
            }

            //device monitoring
            UpdateObjectsSnmp(pXnsObjs, DevSess, false);
            
            
            //update to list
            autoCreateUnit = 0;

            List<BaseObj> list = new List<BaseObj>();

            result = ParseObjectList(device.Uuid, device.NetInfo, pXnsObjs, ref list, 0, ref autoCreateUnit);

            EvtObj.m_nResCode = (RES_CODE)result;

            // The parse result becomes the event's result code. On success, all parsed objects
            // that have a UUID are attached; on failure the event is still raised with no objects.
            if (result == RET.ERR_OK)
            {
                foreach (BaseObj Obj in list)
                {
                    if (Obj.Uuid == Guid.Empty)
                        continue;

                    EvtObj.m_lstData.Add(Obj);
                }
            }

            // autoCreateUnit comes back from ParseObjectList, and a value of 1 is passed on as
            // m_nParam2 = 1.
            if (autoCreateUnit == 1)
            {
                EvtObj.m_nParam2 = 1;
            }

            return this.m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// Reports an IP-install result as a CONFIG_CHANGE event with an empty UUID. The MAC is
        /// written as six lowercase two-digit hex pairs joined by colons, so a byte of 10 prints as
        /// "0a". Strings are decoded with the default code page.
        /// </summary>
        public unsafe int Evt_DeviceIPInstall(xns_event_tag* pEvent)
        {
            xns_device_ipinstall_tag* pInfo;
            DeviceIpInstall DeviceIpInstallData;
            EventObj EvtObj = new EventObj();

            pInfo = (xns_device_ipinstall_tag*)pEvent->m_pData;
            DeviceIpInstallData = new DeviceIpInstall();

            // The data pointer is checked before any field is read. A null pointer returns
            // INVALID_PARAMETER and raises no event.
            if (pInfo == null) 
            {
                return XnsErr.E_XNS_INVALID_PARAMETER;
            }

            object[] args = new object[] { pInfo->m_abtMACAddress[0], pInfo->m_abtMACAddress[1], pInfo->m_abtMACAddress[2], pInfo->m_abtMACAddress[3], pInfo->m_abtMACAddress[4], pInfo->m_abtMACAddress[5] };
            DeviceIpInstallData.m_strMACAddress = String.Format("{0:x02}:{1:x02}:{2:x02}:{3:x02}:{4:x02}:{5:x02}", args);
            ConvertCharToString(pInfo->m_szVendor, ref DeviceIpInstallData.m_strVendorName);
            ConvertCharToString(pInfo->m_szModel, ref DeviceIpInstallData.m_strModelName);
            ConvertCharToString(pInfo->m_szName, ref DeviceIpInstallData.m_strDeviceName);
            ConvertCharToString(pInfo->m_szIPAddress, ref DeviceIpInstallData.m_strIPAddress);
            ConvertCharToString(pInfo->m_szSubnetMask, ref DeviceIpInstallData.m_strSubnetMask);
            ConvertCharToString(pInfo->m_szGateway, ref DeviceIpInstallData.m_strGateway);
            DeviceIpInstallData.m_nPort = (ushort)pInfo->m_nPort;
            DeviceIpInstallData.m_nHttpPort = (ushort)pInfo->m_nHttpPort;
            DeviceIpInstallData.m_nResCode = XnsErr2ResCode((uint)pEvent->m_nErrCode);

            EvtObj.m_Uuid = Guid.Empty;
            EvtObj.m_nCommand = EVENT_TYPE.CONFIG_CHANGE;
            EvtObj.m_lstData.Add(DeviceIpInstallData);

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// Raises a DEV_EVENT for an alarm input. The OID must resolve to an ALARM_IN channel whose
        /// parent is a device; otherwise the method returns ERR_RESOURCE. A session that has not
        /// yet had Req_DeviceEventOn drops the event with E_XNS_FAIL, while with no session at all
        /// the event still goes out.
        /// </summary>
        public unsafe int Evt_Sensor(xns_event_tag* pEvent)
        {
            BaseUnit device;
            
            EventObj EvtObj = new EventObj();
            BaseUnit channel;
            xns_device_event_tag* pInfo = (xns_device_event_tag*)pEvent->m_pData;

            DeviceSession DevSess = GetDeviceSessionByCnxID(pEvent->m_nCnxID);

            byte[] oid = new byte[10];
            Marshal.Copy(((IntPtr)pInfo->m_btOID), oid, 0, 10);
            channel = m_DataCenter.GetChannel(oid);

		    if (channel != null && channel.Uuid != Guid.Empty && channel.ChannelType == CHANNEL_TYPE.ALARM_IN)
		    {
			    Guid uuidDev = channel.ParentUuid;

                device = m_DataCenter.GetChannel(uuidDev);

		        if (device != null && device.DataType == DATA_TYPE.DEVICE)
		        {
			        if (DevSess != null && DevSess.m_bEventOn == false)
			        {
				        LogManager.OutputDebugString(string.Format("[INFO] DeviceCenter::Evt_DeviceEvent() UUID({0}), EventID({1}) Not yet Event On ", device.Uuid, pInfo->m_nEventID));
				        return XnsErr.E_XNS_FAIL;
			        }

                    EvtObj.m_Uuid = channel.Uuid;
			        EvtObj.m_ParentUuid = channel.ParentUuid;
                    EvtObj.m_nCommand = EVENT_TYPE.DEV_EVENT;


			        // The local time is filled only when the device has a time zone. The raw
			        // device time on the next line is always kept.
			        if(((BaseComponent)device).m_TimeZone != null)
			        {                            
			            EvtObj.m_tLocalEvent = ((BaseComponent)device).m_TimeZone.ConvertTimeTToDateTime((uint)pInfo->m_nTime);
			        }

                    EvtObj.m_tDeviceEvent = pInfo->m_nTime;

			        return m_IDevMan.OnEventEx(EvtObj);
		        }
		        else
		        {
			        return RET.ERR_RESOURCE;
		        }
		    }
		    else
		    {
			    return RET.ERR_RESOURCE;
		    }
        }

        /// <summary>
        /// Delivers one batch of POS search results. The pending SEARCH_POS request is peeked, so
        /// it stays registered for later batches, and a copy carrying only this batch's
        /// PosSearchResult is sent with ERPROGRES. Each POS record collects its associated cameras,
        /// skipping those with CONNECTION_BREAK, along with the POS unit's UUID, its text and its
        /// times.
        /// </summary>
        public unsafe int Evt_PosResult(xns_event_tag* pEvent)
        {
            CommonLib.Control.PosSearchResult.PosInfo posInfo;
            xns_pos_info_tag* pPos;

            xns_search_result_pos_tag* pResultPos = (xns_search_result_pos_tag*)pEvent->m_pData;

            DeviceSession session = GetDeviceSessionByCnxID(pEvent->m_nCnxID);
            if (session == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_PosResult() - GetDeviceSessionByCnxID(pEvent->m_nCnxID) == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            // The pending request supplies the PosSearchQuery, whose UUID is copied into the
            // result and used when a POS unit cannot be resolved.
            RequestObj requestObj = PeekXnsResData(XnsCmd.XNS_CMD_SEARCH_POS, pEvent->m_nCnxID);
            if (requestObj == null)
            {
                LogManager.OutputDebugString("[ERROR] DeviceCenter::Evt_PosResult() -  PeekXnsResData(XNS_CMD_SEARCH_POS, pEvent->m_nCnxID) == nullptr");
                return XnsErr.E_XNS_FAIL;
            }

            BaseUnit eposUnit;
            BaseUnit deviceUnit;

            byte[] temp;
            
            PosSearchQuery posQuery = (PosSearchQuery)requestObj.m_lstData[0];
            CommonLib.Control.PosSearchResult searchResult = new CommonLib.Control.PosSearchResult();
            searchResult.Uuid = posQuery.Uuid; 
            searchResult.m_nTotalCount = (uint)pResultPos->m_nTotalCount;
            
            for(int i=0; i<pResultPos->m_nCount; i++)
            {
                pPos = &((xns_pos_info_tag*)pResultPos->m_pPosInfo)[i];
                
                posInfo = new CommonLib.Control.PosSearchResult.PosInfo();
                for(int j=0; j<pPos->m_nAssociateCount; j++)
                {
                    temp = new byte[10];
                    // Associated OIDs are packed 10 bytes apart, so with m_nAssociateCount 2 the
                    // OIDs sit at bytes 0–9 and 10–19.
                    Marshal.Copy(((IntPtr)(pPos->m_pAssociateOTID + (j * 10))), temp, 0, 10);
                
                    BaseUnit unit = m_DataCenter.GetChannel(temp);
                    if(unit != null && (unit.CapabilityEx & ENTITY_CAPABILITY_EX.CONNECTION_BREAK) != ENTITY_CAPABILITY_EX.CONNECTION_BREAK)
                    {
                        posInfo.m_lstCamUuid.Add(unit.Uuid);
                    }
                }
                
                temp = new byte[10];
                Marshal.Copy(((IntPtr)pPos->m_btOID), temp, 0, 10);
                eposUnit = m_DataCenter.GetChannel(temp);
                if(eposUnit != null)
                {
                    posInfo.m_nEposUuid = eposUnit.Uuid;
                    // The time-zone source is the POS unit's parent device when the unit is known,
                    // and otherwise the device named in the query.
                    deviceUnit = m_DataCenter.GetChannel(eposUnit.ParentUuid);
                }
                else
                {
                    deviceUnit = m_DataCenter.GetChannel(posQuery.Uuid);
                }   
                    
                ConvertCharToString(pPos->m_szText, ref posInfo.m_strText);
                // Characters 0x05 in the POS text are shown as '|'.
                posInfo.m_strText = posInfo.m_strText.Replace('\x05','|');
                    
                SYSTEM_TIME eventTime = ((BaseComponent)deviceUnit).m_TimeZone.ConvertTimeTToSystemTime((uint)pPos->m_tEventTime);
                posInfo.m_tEventTime = eventTime;
                
                SYSTEM_TIME playTime = ((BaseComponent)deviceUnit).m_TimeZone.ConvertTimeTToSystemTime((uint)pPos->m_tPlayTime);
                posInfo.m_tPlayTime = playTime;
                
                searchResult.m_lstPosInfo.Add(posInfo);
            }
                
            // The copy gets a fresh data list holding only this batch, so the peeked request's own
            // data list is not the one sent.
            RequestObj peekedReqObj = requestObj.Copy();
            List<BaseObj> lst = new List<BaseObj>();
            peekedReqObj.m_lstData = lst;
            lst.Add(searchResult);

            peekedReqObj.m_nResCode = RES_CODE.ERPROGRES;

            return m_IDevMan.OnResponse(peekedReqObj);

        }

        #endregion

        #region "MPC OBJ Handling"

        /// <summary>
        /// Fills EvtObj as an UPDATE_OBJECT for the session's device with m_nParam 2, logs each
        /// camera's status bits, and rebuilds EvtObj's data from the media server's object list.
        /// </summary>
        public int Evt_MsUpdateObject(DeviceSession DevSess, EventObj EvtObj, MediaServerConfig mediaServerConfig)
        {
            EvtObj.m_nCommand = EVENT_TYPE.UPDATE_OBJECT;
            EvtObj.m_Uuid = DevSess.m_Uuid;
            EvtObj.m_nParam = 2;

            ObjectList objList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);

            string strActivation = "";
            if (objList != null && objList.MsCamera != null)
            {
                for (int i = 0; i < objList.MsCamera.Length; i++)
                {
                    strActivation += string.Format("[OID({0}), Status(0x{1:X})]\n", objList.MsCamera[i].OID, objList.MsCamera[i].MsUnit.Status);
                }
            }
            LogManager.OutputDebugString(4, this, "Evt_MsUpdateObject() activation : \n" + strActivation);

            List<string> catalogL = new List<string>();
            UpdateMsObjectList(DevSess, EvtObj.m_lstData, objList, catalogL, 0);

            return m_IDevMan.OnEvent(EvtObj);
        }

        /// <summary>
        /// Stamps the DB GUID and parent GUID on each camera in the XML whose OID resolves,
        /// rewrites the XML and raises the event.
        /// </summary>
        public int Evt_CameraInfo(DeviceSession DevSess, EventObj EvtObj, MediaServerConfig mediaServerConfig)
        {
            byte[] oid = null;

            ObjectList objList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);

            if (objList.MsCamera != null)
            {
                for (int i = 0; i < objList.MsCamera.Length; i++)
                {
                    oid = new byte[10];
                    MsCamera objCamera = objList.MsCamera[i];
                    CommonLib.CommUtil.ConvertstrOIDTbyteOID(ref oid, objCamera.OID);

                    BaseUnit camera = m_DataCenter.GetChannel(objCamera.OID);

                    if (camera != null)
                    {
                        objCamera.DbGuid = camera.Uuid.ToString();
                        objCamera.DbParentGuid = camera.ParentUuid.ToString();
                    }
                 }
            }

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<ObjectList>(objList);

            return m_IDevMan.OnEventEx(EvtObj);

        }

        /// <summary>
        /// Stamps the media server UUID on every disk in the list, rewrites the XML and raises the
        /// event.
        /// </summary>
        public int Evt_DiskInfoList(DeviceSession DevSess, EventObj EvtObj, MediaServerConfig mediaServerConfig)
        {
            ObjectList objList = XMLSerializeManager.DeserializeObject<ObjectList>(mediaServerConfig.m_strXmlData);

            if (objList.DiskInfo != null)
            {
                for (int i = 0; i < objList.DiskInfo.Length; i++)
                {
                    DiskInfo objDiskInfo = objList.DiskInfo[i];
                    objDiskInfo.DbParentGuid = mediaServerConfig.Uuid.ToString();
                }
            }

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<ObjectList>(objList);

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// Stamps the parent GUID of the device found by the session OID, then rewrites the XML and
        /// raises the event.
        /// </summary>
        public int Evt_NvrRecord(DeviceSession DevSess, EventObj EvtObj, MediaServerConfig mediaServerConfig)
        {
            RecordInfo recordInfo = XMLSerializeManager.DeserializeObject<RecordInfo>(mediaServerConfig.m_strXmlData);

            BaseUnit device = m_DataCenter.GetChannel(DevSess.m_btOID);
            recordInfo.DbParentGuid = device.Uuid.ToString();

            mediaServerConfig.m_strXmlData = XMLSerializeManager.SerializeString<RecordInfo>(recordInfo);

            return m_IDevMan.OnEventEx(EvtObj);
        }

        /// <summary>
        /// Raises DELETE_OBJECT/UPDATE_OBJECT_CLEAR for the session's device and its sub-units,
        /// with the device first. Other device-typed units are not added, but when bResetDevName is
        /// true they are renamed to the device's model name and given an empty description.
        /// Non-device units are added unless they have CONNECTION_BREAK. The event is raised only
        /// when at least one unit follows the device; otherwise the method returns E_XNS_OK.
        /// </summary>
        public int Evt_ClearRecordingServer(DeviceSession DevSess, MediaServerConfig mediaServerConfig, [MarshalAs(UnmanagedType.U1)] bool bResetDevName = true)
        {
            EventObj EvtObj = new EventObj(EVENT_TYPE.DELETE_OBJECT, SUB_EVENT_TYPE.UPDATE_OBJECT_CLEAR);

            BaseComponent device = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_Uuid);

            EvtObj.m_Uuid = mediaServerConfig.Uuid;
            EvtObj.m_lstData.Add(device);
            EvtObj.m_nParam2 = 3;

            foreach (BaseUnit Data in m_DataCenter.GetChannelWithSubChannels(device.Uuid))
            {
                if (Data.DataType == DATA_TYPE.DEVICE)
                {
                    if (bResetDevName == true)
                    {
                        Data.Name = device.NetInfo.m_strModelName;
                        Data.Description = "";
                    }
                }
                else
                {
                    if ((Data.CapabilityEx & ENTITY_CAPABILITY_EX.CONNECTION_BREAK) != ENTITY_CAPABILITY_EX.CONNECTION_BREAK)
                    {
                        EvtObj.m_lstData.Add(Data);
                    }
                }
            }

            if (EvtObj.m_lstData.Count > 1)
            {
                return m_IDevMan.OnEvent(EvtObj);
            }

            return XnsErr.E_XNS_OK;
        }

        #endregion


        #region "Private Methods"

        /// <summary>
        /// For an NVR/DVR device, queues a placeholder SnmpData with RES_CODE.NONE and empty names
        /// for camera objects, so that Thread_EventSnmpInfo reports them. With bUpdateAll true,
        /// every resolved camera is queued. With false, only cameras whose subtype carries the
        /// CONNECTION bit and that lack CONNECTION_BREAK are queued. Non-camera objects and unknown
        /// OIDs are skipped. Always returns E_XNS_OK.
        /// </summary>
        public unsafe int UpdateObjectsSnmp(xns_objects_tag* pXnsObjs, DeviceSession DevSess, [MarshalAs(UnmanagedType.U1)]bool bUpdateAll = true)
        {
            SnmpData Data;
            BaseComponent pDevice = null;
            xns_object_tag* pObj;
            byte[] oid;

            pDevice = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_Uuid);

            if (pDevice != null && pDevice.DataType == DATA_TYPE.DEVICE && IsNvrOrDvr(pDevice) == true)
            {
                for (int i = 0; i < pXnsObjs->m_nCount; i++)
                {
                    pObj = &((xns_object_tag*)pXnsObjs->m_pData)[i];

                    oid = new byte[10];
                    Marshal.Copy((IntPtr)(pObj->m_TargetOID), oid, 0, 10);
                    BaseUnit pCh = m_DataCenter.GetChannel(oid);
                    if (pCh == null || pCh.Uuid == Guid.Empty || pCh.ChannelType != CHANNEL_TYPE.CAMERA)
                        continue;

                    bool bConnectInfo = false;
                    // The CONNECTION bit is read from the native object's subtype, and the
                    // CONNECTION_BREAK capability from the camera held in the data center.
                    if ((pObj->m_nSubType & SUB_TYPE_PLUS.CONNECTION) == SUB_TYPE_PLUS.CONNECTION && ((((Camera)pCh).CapabilityEx) & ENTITY_CAPABILITY_EX.CONNECTION_BREAK) != ENTITY_CAPABILITY_EX.CONNECTION_BREAK)
                    {
                        bConnectInfo = true;
                    }

                    if (bUpdateAll == true || bConnectInfo == true)
                    {
                        Data = new SnmpData();
                        Data.m_nResCode = (uint)RES_CODE.NONE;
                        Data.m_strAddress = "";
                        Data.m_Uuid = pCh.Uuid;
                        Data.m_ParentUuid = pCh.ParentUuid;
                        Data.m_sName = "" ;
                        Data.m_sNameExt = "";

                        Monitor.Enter(m_lstSnmpInfo);
                        m_lstSnmpInfo.Add(Data);
                        Monitor.Exit(m_lstSnmpInfo);
                    }
                }
            }
            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Replaces lstData with the objects parsed from objectList for the session's device. The
        /// device comes from the session OID, or otherwise from lstData[1], the position
        /// Evt_DeviceConnect uses. With neither, lstData is left unchanged and E_XNS_OK is still
        /// returned. oidList is handed to ParseObjectList, and Res_MediaServerObjectList reads it
        /// afterwards.
        /// </summary>
        public int UpdateMsObjectList(DeviceSession DevSess, List<BaseObj> lstData, ObjectList objectList, List<string> oidList, SUB_REQ_TYPE subReq)
        {
            NetworkInfo deviceNetInfo = null;
            BaseComponent device = null;

            List<BaseObj> lstObject = new List<BaseObj>();

            device = (BaseComponent)m_DataCenter.GetChannel(DevSess.m_btOID);

            if (device != null)
            {
                deviceNetInfo = device.NetInfo;
            }
            else
            {
                if (lstData.Count > 1)
                {
                    device = (BaseComponent)lstData[1];
                    deviceNetInfo = device.NetInfo;
                }
            }

            if (deviceNetInfo == null)
            {
                LogManager.OutputDebugString(string.Format("[ERROR] DeviceCenter::UpdateMsObjectList() : NetworkInfo is null, Uuid({0})", DevSess.m_Uuid));

                return XnsErr.E_XNS_OK;
            }

            // Cleared only after the fallback above has read lstData[1].
            lstData.Clear();

            ParseObjectList(device.Uuid, deviceNetInfo, objectList, ref lstObject, oidList, subReq);
            foreach (BaseObj Obj in lstObject)
            {
                lstData.Add(Obj);
            }

            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// Builds m_btMGOID from a MAC string. The MacAddress setting is used when present.
        /// Otherwise the first adapter MAC, or six random bytes if there is none, is used and
        /// stored back, so later runs get the same OID. Colons are removed and byte k+1 is parsed
        /// from hex digits 2k and 2k+1. The string therefore needs at least 12 hex digits, or
        /// Substring or Byte.Parse throws.
        /// </summary>
        public int SetMediaGatewayOID()
        {
            string macAdress = null;

            macAdress = SystemConfig.GetValue("MacAddress","");

            if (macAdress.Length == 0)
            {
                List<string> macAddressList = CommUtil.GetMacAddressList();

                if (macAddressList.Count > 0)
                {
                    SystemConfig.SetValue("MacAddress", macAddressList[0]);
                    macAdress = macAddressList[0];
                }
                else
                {
                    Random rand = new Random();
                    // Random.Next(0, 255) excludes 255, so each random byte is between 0 and 254.
                    object[] args = new object[] { rand.Next(0, 255), rand.Next(0, 255), rand.Next(0, 255), rand.Next(0, 255), rand.Next(0, 255), rand.Next(0, 255) };
                    macAdress = String.Format("{0:x02}:{1:x02}:{2:x02}:{3:x02}:{4:x02}:{5:x02}", args);
                    SystemConfig.SetValue("MacAddress", macAdress);
                }
            }

            // The fixed bytes are 0 at index 0, 1 at index 7, and 0 at indexes 8 and 9.
            // CompareOIDWithoutMAC ignores the MAC bytes 1 to 6 written in between.
            m_btMGOID[0] = 0x00;

            macAdress = macAdress.Replace(":","");

            m_btMGOID[1] = Byte.Parse(macAdress.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            m_btMGOID[2] = Byte.Parse(macAdress.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            m_btMGOID[3] = Byte.Parse(macAdress.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            m_btMGOID[4] = Byte.Parse(macAdress.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            m_btMGOID[5] = Byte.Parse(macAdress.Substring(8, 2), System.Globalization.NumberStyles.HexNumber);
            m_btMGOID[6] = Byte.Parse(macAdress.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);

            m_btMGOID[7] = 0x01;
            m_btMGOID[8] = 0x00;
            m_btMGOID[9] = 0x00;


            return XnsErr.E_XNS_OK;
        }

        /// <summary>
        /// For device units only, logs the calling method from sf and the device's UUID, connection
        /// type, address, port and stored OID, with "null" when there is no OID. It then dumps all
        /// sessions.
        /// </summary>
        public void ErrorLogDevSess(BaseUnit unit, StackFrame sf)
        {
            if (unit.DataType == DATA_TYPE.DEVICE)
            {
                BaseComponent tempComponent = (BaseComponent)unit;

                string tempOid = "";
                if (tempComponent.m_lstTempParam.ContainsKey(TEMP_PARAM_KEY.OID))
                {
                    tempOid = tempComponent.m_lstTempParam[TEMP_PARAM_KEY.OID];
                }
                else
                {
                    tempOid = "null";
                }

                string tempAddr = null;
                ushort tempPort = 0;
                tempComponent.NetInfo.GetAddress(ADDRESS_TYPE.IP_STR, out tempAddr, out tempPort);
                LogManager.OutputDebugString("[ERROR] " + sf.GetMethod() + " DevSess == nullptr");

                object[] args = new object[] { tempComponent.Uuid, tempComponent.NetInfo.m_nConnectType, tempAddr, tempPort, tempOid };
                LogManager.OutputDebugString(string.Format("[ERROR] Device Info : uid({0}), addrType({1}) tcp addr:port({2}:{3}), oid({4})", args));

                PrintDeviceSesssion();
            }
        }

        /// <summary>
        /// Derives a camera OID from a profile OID by copying it and setting byte 0 to
        /// OTYPE_CAMERA. Under a device, streamer or video-wall unit, byte 9 is cleared. Under any
        /// other device type, byte 8 is set to 1. The result is looked up by its string form and
        /// may be null. profileOID must hold at least 10 bytes.
        /// </summary>
        public BaseUnit GetCameraChannelFromProfileOID(byte devOIDType, byte[] profileOID)
        {
            byte[] byCameraOID = new byte[10];
            System.Buffer.BlockCopy(profileOID, 0, byCameraOID, 0, 10);
            byCameraOID[0] = XnsDefine.OTYPE_CAMERA;

            string strCameraOID = null;
            string strDefaultCameraOID = null;

            // The three listed types return from inside the switch; every other type falls through
            // to the byte-8 form below.
            switch (devOIDType)
            {
                case XnsDefine.OTYPE_DEVICE:
                case XnsDefine.OTYPE_SVR_STREAMER:
                case XnsDefine.OTYPE_VIDEO_WALL_UNIT:
                    byCameraOID[9] = (byte)0;
                    CommUtil.ConvertbyteOIDTostrOID(ref strCameraOID, byCameraOID);
                    return m_DataCenter.GetChannel(strCameraOID);
            }

            byCameraOID[8] = (byte)1;
            CommUtil.ConvertbyteOIDTostrOID(ref strDefaultCameraOID, byCameraOID);
            return m_DataCenter.GetChannel(strDefaultCameraOID);
        }

        /// <summary>
        /// Returns 7 for the media server, NVR/DVR, blackbox, intelligent-encoder and
        /// crowd-detection types, and 8 for every other type.
        /// </summary>
        public int GetCameraIndexFromDeviceType(byte devOIDType)
        {
            switch (devOIDType)
            {
                case XnsDefine.OTYPE_MEDIA_SERVER:
                case XnsDefine.OTYPE_NVR_DVR:
                case XnsDefine.OTYPE_BLACKBOX:
                case XnsDefine.OTYPE_INTELLIGENT_ENCODER:
                case XnsDefine.OTYPE_CROWD_DETECTION_REC:
                    return 7;

            }
            return 8;
        }

        /// <summary>
        /// Release runs only for an explicit Dispose. With bDisposing false, nothing is done.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if (bDisposing)
            {
                Release();
            }
        }

        /// <summary>
        /// Runs Release through Dispose(true), then tells the runtime not to finalize this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
