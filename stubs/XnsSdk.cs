// Plain stand-in for the native device SDK (the xns_* API), written from its callers in src/.
// It holds no simulated device logic: requests go to a settable device function and answers,
// events and frames reach the sinks on one worker thread. Whoever plays the device (the example,
// tests) sets XnsSdk.Device and raises events/frames through XnsSdk.Raise*.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DllDeviceMan
{
    public static class XnsErr
    {
        public const int E_XNS_OK = 0;
        public const int E_XNS_FAIL = 1;
        public const int E_XNS_ALREADY_CHANGED = 2;
        public const int E_XNS_ALREADY_CONNECT = 3;
        public const int E_XNS_ALREADY_OPENCHANNEL = 4;
        public const int E_XNS_ALREADY_REMOVED = 5;
        public const int E_XNS_ALREADY_RESERVED = 6;
        public const int E_XNS_ALREADY_STARTED = 7;
        public const int E_XNS_AUTHORITY_NOT_ENOUGH = 8;
        public const int E_XNS_AUTOMODE = 9;
        public const int E_XNS_BUSY = 10;
        public const int E_XNS_CAM_ALREADY_RECORD = 11;
        public const int E_XNS_CAM_AUDIO_EOF = 12;
        public const int E_XNS_CAM_FAIL_VIDEO_ENCODE = 13;
        public const int E_XNS_CAM_FIND_FAIL = 14;
        public const int E_XNS_CAM_LAYER = 15;
        public const int E_XNS_CAM_NONE_PROVIDER_STREAM = 16;
        public const int E_XNS_CAM_NOT_OPEN_VIDEO = 17;
        public const int E_XNS_CAM_NOT_RECORD = 18;
        public const int E_XNS_CAM_NO_AUDIO = 19;
        public const int E_XNS_CAM_NO_DSP = 20;
        public const int E_XNS_CAM_NO_INFO = 21;
        public const int E_XNS_CAM_NO_VIDEO = 22;
        public const int E_XNS_CAM_OPEN_FILE_FAIL = 23;
        public const int E_XNS_CAM_PLAYER_FAST = 24;
        public const int E_XNS_CAM_PLAYER_PAUSE = 25;
        public const int E_XNS_CAM_PLAYER_PLAY = 26;
        public const int E_XNS_CAM_UNSUPPORTED_FORMAT = 27;
        public const int E_XNS_CAM_VIDEO_EOF = 28;
        public const int E_XNS_CAP_VERSION_FORMAT = 29;
        public const int E_XNS_CODE_OTHER_ERROR = 30;
        public const int E_XNS_CODE_PASSWORD_FAIL = 31;
        public const int E_XNS_CODE_SERVER_NOT_FOUND = 32;
        public const int E_XNS_CONNECT_TIME_OUT = 33;
        public const int E_XNS_CORE_OVERLOAD = 34;
        public const int E_XNS_DISKFAIL_ALLOC_COMMON = 35;
        public const int E_XNS_DISKFAIL_ALLOC_STANDBY = 36;
        public const int E_XNS_DISKFAIL_ALREADY_COMMON = 37;
        public const int E_XNS_DISKFAIL_ALREADY_REGISTED = 38;
        public const int E_XNS_DISKFAIL_NOT_SPECIFIED = 39;
        public const int E_XNS_DISKFAIL_NO_MORE_ALLOCATED = 40;
        public const int E_XNS_DISKFAIL_NO_MORE_RESERVED = 41;
        public const int E_XNS_DISKFAIL_RSV_ALLOCATED = 42;
        public const int E_XNS_DISKFAIL_RSV_IS_EMPTY = 43;
        public const int E_XNS_DISKFAIL_RSV_RECORDING = 44;
        public const int E_XNS_ERROR_STOP = 45;
        public const int E_XNS_FAIL_CONNECT = 46;
        public const int E_XNS_FW_LIST_ERROR = 47;
        public const int E_XNS_FW_NOT_FOUND = 48;
        public const int E_XNS_FW_OPEN_ERROR = 49;
        public const int E_XNS_FW_SIZE_MISMATCH = 50;
        public const int E_XNS_FW_TEMP_FLASH_ERROR = 51;
        public const int E_XNS_FW_WRITE_ERROR = 52;
        public const int E_XNS_INTERNAL_ERR = 53;
        public const int E_XNS_INVALID_DATETIME = 54;
        public const int E_XNS_INVALID_HANDLE = 55;
        public const int E_XNS_INVALID_ID = 56;
        public const int E_XNS_INVALID_PARAMETER = 57;
        public const int E_XNS_INVALID_PASSWD = 58;
        public const int E_XNS_LICENSE_EXPIRE = 59;
        public const int E_XNS_LICENSE_INVALID_KEY = 60;
        public const int E_XNS_NAS_NOT_CONNECTED = 61;
        public const int E_XNS_NONE_BEEPER = 62;
        public const int E_XNS_NONE_LDD = 63;
        public const int E_XNS_NOTBSL_FILTER = 64;
        public const int E_XNS_NOT_DETECT_METADATA = 65;
        public const int E_XNS_NOT_ENOUGH_RSC = 66;
        public const int E_XNS_NOT_LOGIN = 67;
        public const int E_XNS_NOT_SUPPORT = 68;
        public const int E_XNS_NOT_SUPPORT_VERSION = 69;
        public const int E_XNS_NOT_USE_FUNCTION = 70;
        public const int E_XNS_NO_DEVICE_RESPONSE = 71;
        public const int E_XNS_NO_RESPONSE = 72;
        public const int E_XNS_NO_SENSOR_FILM = 73;
        public const int E_XNS_OPEN_FAIL = 74;
        public const int E_XNS_OPERATOR_DENIED = 75;
        public const int E_XNS_OSDMENU = 76;
        public const int E_XNS_PROGRESS = 77;
        public const int E_XNS_PTZMODE = 78;
        public const int E_XNS_PTZ_CONTROLLED = 79;
        public const int E_XNS_PWMODE = 80;
        public const int E_XNS_SCHEDULE_OVERLAP = 81;
        public const int E_XNS_SD_NOT_READY = 82;
        public const int E_XNS_SERVER_MODE = 83;
        public const int E_XNS_STATUS_NOT_READY = 84;
        public const int E_XNS_TIME_OUT = 85;
        public const int E_XNS_UNMATCH_FDATA_SIZE = 86;
        public const int E_XNS_UPNP_NOT_INIT = 87;
        public const int XNSE_ALREADY_LOGIN = 88;
        public const int XNSE_TALK_ON = 89;
    }

    public static class XnsCmd
    {
        // Requests (xns_request_tag.m_nCommand)
        public const int XNS_REQ_LOGIN = 0x100;
        public const int XNS_REQ_LOGOUT = 0x101;
        public const int XNS_REQ_DISCONNECT = 0x102;
        public const int XNS_REQ_OBJECT_LIST = 0x103;
        public const int XNS_REQ_MS_SET = 0x104;
        public const int XNS_REQ_MEDIA_OPEN = 0x105;
        public const int XNS_REQ_MEDIA_CLOSE = 0x106;
        public const int XNS_REQ_METADATA_CLOSE = 0x107;
        public const int XNS_REQ_MEDIA_CONTROL = 0x108;
        public const int XNS_REQ_MEDIA_TALK_CONTROL = 0x109;
        public const int XNS_REQ_SEARCH_AUTHORITY = 0x10A;
        public const int XNS_REQ_SEARCH_CALENDAR = 0x10B;
        public const int XNS_REQ_SEARCH_MOTION_GRID = 0x10C;
        public const int XNS_REQ_SEARCH_MOTION = 0x10D;
        public const int XNS_CMD_SEARCH_POS = 0x10E;
        public const int XNS_REQ_POS_CANCEL = 0x10F;
        public const int XNS_REQ_EXTERNAL_AUX_GET_INFO = 0x110;
        public const int XNS_REQ_EXTERNAL_AUX_CONTROL = 0x111;
        public const int XNS_REQ_CONFIG_IMPORT = 0x112;
        public const int XNS_REQ_CONFIG_EXPORT = 0x113;
        public const int XNS_REQ_SW_UPLOAD = 0x114;
        public const int XNS_REQ_ALARM_OUT_CONTROL = 0x115;
        public const int XNS_REQ_ALARM_RESET = 0x116;
        public const int XNS_REQ_NVR_CHANNEL_INFO = 0x117;
        public const int XNS_REQ_HEATMAP_GRID = 0x118;
        public const int XNS_REQ_IMAGE_ENHANCEMENT = 0x119;
        public const int XNS_REQ_IMAGE_CAMERA_SET = 0x11A;
        public const int XNS_REQ_AUTOTRACKING_CONTROL = 0x11B;
        public const int XNS_REQ_AUTOTRACKING_SET = 0x11C;
        public const int XNS_REQ_IMAGE_FOCUS_CONTROL = 0x11D;
        public const int XNS_REQ_GET_SNMP = 0x11E;

        // Events (xns_event_tag.m_nEventID)
        public const int XNS_EVT_DEV_CONNECT = 0x200;
        public const int XNS_EVT_DEV_DISCONNECT = 0x201;
        public const int XNS_EVT_DEV_OBJECTS = 0x202;
        public const int XNS_EVT_DEVICE_EVENT = 0x203;
        public const int XNS_EVT_MEDIA_EVENT = 0x204;
        public const int XNS_EVT_ALARM_OUT = 0x205;
        public const int XNS_EVT_DEV_AUTO_SCAN = 0x206;
        public const int XNS_EVT_DEV_IP_INSTALL = 0x207;
        public const int XNS_EVT_SENSOR = 0x208;
        public const int XNS_EVT_VIDEO_INFO = 0x209;
        public const int XNS_EVT_IV_RULE_INPUT = 0x20A;
        public const int XNS_EVT_POS_RESULT = 0x20B;
        public const int XNS_EVT_CONNECTION_FAIL = 0x20C;
        public const int XNS_EVT_MS_CONFIG = 0x20D;
        public const int XNS_EVT_CALLBACK = 0x20E;
        public const int XNS_CALLBACK_EVT_MS_RAID_STATUS = 0x300;
    }

    public static class XnsDefine
    {
        // Object types: byte 0 of an OID (CommonLib's SUB_TYPE uses the same numbers).
        public const byte OTYPE_DEVICE = 1;
        public const byte OTYPE_NVR_DVR = 2;
        public const byte OTYPE_MEDIA_SERVER = 3;
        public const byte OTYPE_CAMERA = 4;
        public const byte OTYPE_ALARM_IN = 5;
        public const byte OTYPE_ALARM_OUT = 6;
        public const byte OTYPE_ALARM_BEEP = 7;
        public const byte OTYPE_BLACKBOX = 9;
        public const byte OTYPE_SVR_STREAMER = 10;
        public const byte OTYPE_VIDEO_WALL_UNIT = 11;
        public const byte OTYPE_CROWD_DETECTION_REC = 12;
        public const byte OTYPE_INTELLIGENT_ENCODER = 13;

        public const int MAX_MOTION_GRID_ROW = 12;
        public const int MAX_MOTION_GRID_COLUMN = 16;
        public const int XNS_MAX_MEDIA_CHANNEL = 4;
        public const uint XNS_CNXFLAG_LIVE = 0x1;

        // xns_media_event_tag.m_nEventType: the stream stopped.
        public const uint XNSE_MEDIA_STOP = 2;
    }

    // ---- Core tags ----

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_request_tag
    {
        public int m_nCommand;
        public uint m_nSeqID;
        public uint m_nCnxID;
        public int m_nErrCode;
        public void* m_pData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_event_tag
    {
        public int m_nEventID;
        public uint m_nCnxID;
        public int m_nErrCode;
        public void* m_pData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_frame_tag
    {
        public uint m_nMediaID;
        public ushort m_nFrameType;
        public ushort m_nGOPSize;
        public ushort m_nPGroupCount;
        public uint m_nSequence;
        public int m_tTime;            // time_t, UTC seconds
        public uint m_nSize;
        public byte* m_pData;
    }

    // ---- Request data (m_pData of a request) ----

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_login_tag
    {
        public fixed sbyte m_szAddress[64];
        public uint m_nPort;
        public fixed sbyte m_szDdnsID[64];
        public fixed sbyte m_szID[64];
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_media_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nMediaID;
        public uint m_nProfile;
        public uint m_nStreamType;
    }

    // Commands whose answer carries nothing.
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_target_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nValue;
    }

    // Media-server set request/answer; XNS_EVT_MS_CONFIG / XNS_CALLBACK_EVT_MS_RAID_STATUS data.
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_ms_config_tag
    {
        public uint m_nMsCommand;
        public uint m_nMsSubCommand;
        public sbyte* m_pXml;
        public byte* m_pBinary;
        public uint m_nBinarySize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_image_enhancement_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nParameter;
        public uint m_bDISEnable;      // 1: DIS on
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_media_control_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nMediaID;
        public uint m_nMediaControlID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_talk_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nMediaID;
        public uint m_nAction;         // XnsErr.XNSE_TALK_ON, ...
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct xns_search_date_tag
    {
        public uint m_nDay;            // answer: bit i set = day i+1 has data
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_search_query_tag
    {
        public fixed byte m_btOID[10];
        public xns_search_date_tag m_Query;
    }

    // One grid row: MAX_MOTION_GRID_COLUMN bytes.
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_motion_grid_data_tag
    {
        public fixed byte m_btData[XnsDefine.MAX_MOTION_GRID_COLUMN];
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_motion_grid_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nGridColumn;
        public uint m_nGridRow;
        public xns_motion_grid_data_tag* m_GridData;   // MAX_MOTION_GRID_ROW rows
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_timeline_tag
    {
        public int m_nStartTime;       // time_t
        public int m_nEndTime;         // time_t
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_result_camera_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nCount;
        public void* m_pTimeLine;      // xns_timeline_tag[m_nCount]
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_result_day_tag
    {
        public uint m_nCount;
        public void* m_pResultCamera;  // xns_result_camera_tag[m_nCount]
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_external_control_unit
    {
        public fixed byte m_btOID[10];
        public uint m_nIndex;
        public uint m_nType;
        public uint m_nStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_external_control_list
    {
        public fixed byte m_btOID[10];
        public int m_nCount;
        public void* m_pData;          // xns_external_control_unit[m_nCount]
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_cfg_import
    {
        public fixed byte m_btOID[10];
        public uint m_nProgress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_cfg_export
    {
        public fixed byte m_btOID[10];
        public uint m_nProgress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_sw_upload
    {
        public fixed byte m_btOID[10];
        public uint m_nProgress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_channel_info
    {
        public fixed byte m_btOID[10];
        public fixed sbyte m_szAddresses[256];
        public fixed sbyte m_szID[64];
        public fixed sbyte m_szPassword[64];
        public fixed uint m_anFlags[XnsDefine.XNS_MAX_MEDIA_CHANNEL];  // XNS_CNXFLAG_* per profile
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_snmp_data_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nMemory;
        public uint m_nBPS;
        public uint m_nCPU;
        public uint m_nHDD;
        public uint m_nFreeSize;
        public uint m_nTotalSize;
        public uint m_nResult;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_snmp_info_tag
    {
        public fixed byte m_btOID[10];
        public int m_nCount;
        public void* m_pData;          // xns_snmp_data_tag[m_nCount]
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_heatmap_grid_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nGridWidth;
        public uint m_nGridHeight;
    }

    // ---- Event data (m_pData of an event) ----

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_object_tag
    {
        public fixed byte m_TargetOID[10];
        public uint m_nSubType;
        public uint m_nStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_objects_tag
    {
        public int m_nCount;
        public void* m_pData;          // xns_object_tag[m_nCount]
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_device_event_tag
    {
        public fixed byte m_btOID[10];
        public uint m_nEventID;
        public int m_nTime;            // time_t
        public uint m_nStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_device_ipinstall_tag
    {
        public fixed byte m_abtMACAddress[6];
        public fixed sbyte m_szVendor[64];
        public fixed sbyte m_szModel[64];
        public fixed sbyte m_szName[64];
        public fixed sbyte m_szIPAddress[64];
        public fixed sbyte m_szSubnetMask[64];
        public fixed sbyte m_szGateway[64];
        public uint m_nPort;
        public uint m_nHttpPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_pos_info_tag
    {
        public fixed byte m_btOID[10];
        public int m_nAssociateCount;
        public byte* m_pAssociateOTID;  // m_nAssociateCount OIDs, 10 bytes each
        public fixed sbyte m_szText[512];
        public int m_tEventTime;        // time_t
        public int m_tPlayTime;         // time_t
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct xns_search_result_pos_tag
    {
        public int m_nTotalCount;
        public int m_nCount;
        public void* m_pPosInfo;        // xns_pos_info_tag[m_nCount]
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct xns_media_event_tag
    {
        public uint m_nMediaID;
        public uint m_nEventType;       // XnsDefine.XNSE_MEDIA_STOP, ...
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct xns_video_info_tag
    {
        public uint m_nMediaID;
        public uint m_nWidth;
        public uint m_nHeight;
    }

    // ---- Callbacks ----

    public unsafe delegate int Dele_OnResponse(xns_request_tag* pReq);
    public unsafe delegate int Dele_OnEvent(xns_event_tag* pEvent);
    public unsafe delegate int Dele_OnVideo(xns_frame_tag* pFrame);
    public unsafe delegate int Dele_OnAudio(xns_frame_tag* pFrame);
    public unsafe delegate int Dele_OnMetadata(xns_frame_tag* pFrame);
    public unsafe delegate int Dele_OnLog(uint nLevel, sbyte* szModule, sbyte* szMessage);
    // The device: gets each request, may point m_pData at result data, returns the error code,
    // or XnsSdk.ANSWER_LATER when it answers later itself through XnsSdk.RaiseResponse.
    public unsafe delegate int Dele_Device(xns_request_tag* pReq);

    // ---- The SDK: one per process ----

    public static unsafe class XnsSdk
    {
        public static Dele_Device Device;
        public const int ANSWER_LATER = -1;

        static readonly object s_lock = new object();
        static Worker s_worker;
        static Dele_OnResponse s_onResponse;
        static Dele_OnEvent s_onEvent;
        static Dele_OnVideo s_onVideo;
        static Dele_OnAudio s_onAudio;
        static Dele_OnMetadata s_onMetadata;
        static Dele_OnLog s_onLog;
        static int s_logLevel;

        // One worker thread running queued items in FIFO order.
        sealed class Worker
        {
            readonly Queue<Action> m_queue = new Queue<Action>();
            bool m_bStop;
            public readonly Thread Thread;

            public Worker()
            {
                Thread = new Thread(Run) { IsBackground = true, Name = "XnsSdk" };
                Thread.Start();
            }

            public void Post(Action a)
            {
                lock (m_queue)
                {
                    m_queue.Enqueue(a);
                    Monitor.Pulse(m_queue);
                }
            }

            // Queued items not yet started are dropped.
            public void Stop()
            {
                lock (m_queue)
                {
                    m_bStop = true;
                    m_queue.Clear();
                    Monitor.Pulse(m_queue);
                }
            }

            void Run()
            {
                while (true)
                {
                    Action a;
                    lock (m_queue)
                    {
                        while (!m_bStop && m_queue.Count == 0)
                            Monitor.Wait(m_queue);
                        if (m_bStop)
                            return;
                        a = m_queue.Dequeue();
                    }
                    try { a(); }
                    catch (Exception e) { Console.Error.WriteLine("[XnsSdk] worker: " + e); }
                }
            }
        }

        public static int xns_Init(Dele_OnResponse onResponse, Dele_OnEvent onEvent, Dele_OnVideo onVideo,
            Dele_OnAudio onAudio, Dele_OnMetadata onMetadata, Dele_OnLog onLog)
        {
            Worker old;
            lock (s_lock)
            {
                old = s_worker;
                s_onResponse = onResponse;
                s_onEvent = onEvent;
                s_onVideo = onVideo;
                s_onAudio = onAudio;
                s_onMetadata = onMetadata;
                s_onLog = onLog;
                s_worker = new Worker();
            }
            if (old != null)
                old.Stop();
            return XnsErr.E_XNS_OK;
        }

        public static int xns_SetLogLevel(int nLevel)
        {
            s_logLevel = nLevel;
            return XnsErr.E_XNS_OK;
        }

        public static int xns_Request(xns_request_tag* pReq)
        {
            if (pReq == null)
                return XnsErr.E_XNS_INVALID_PARAMETER;

            Worker w;
            Dele_OnLog onLog;
            lock (s_lock)
            {
                w = s_worker;
                onLog = s_onLog;
            }
            if (w == null)
                return XnsErr.E_XNS_FAIL;

            xns_request_tag req = *pReq;

            int level = s_logLevel;
            if (onLog != null && level > 0)
                Log(onLog, (uint)level, string.Format("request cmd({0}) seq({1}) cnx({2})", req.m_nCommand, req.m_nSeqID, req.m_nCnxID));

            w.Post(() =>
            {
                xns_request_tag r = req;
                Dele_Device dev = Device;
                if (dev == null)
                {
                    r.m_nErrCode = XnsErr.E_XNS_OK;
                }
                else
                {
                    try { r.m_nErrCode = dev(&r); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[XnsSdk] device: " + e);
                        r.m_nErrCode = XnsErr.E_XNS_FAIL;
                    }
                }
                Dele_OnResponse sink = s_onResponse;
                if (sink != null && r.m_nErrCode != ANSWER_LATER)
                    sink(&r);
            });
            return XnsErr.E_XNS_OK;
        }

        // A further answer to an earlier request (e.g. E_XNS_PROGRESS).
        public static int RaiseResponse(xns_request_tag req)
        {
            return Post(() => { xns_request_tag r = req; Dele_OnResponse s = s_onResponse; if (s != null) s(&r); });
        }

        public static int RaiseEvent(xns_event_tag evt)
        {
            return Post(() => { xns_event_tag e = evt; Dele_OnEvent s = s_onEvent; if (s != null) s(&e); });
        }

        public static int RaiseVideo(xns_frame_tag f)
        {
            return Post(() => { xns_frame_tag c = f; Dele_OnVideo s = s_onVideo; if (s != null) s(&c); });
        }

        public static int RaiseAudio(xns_frame_tag f)
        {
            return Post(() => { xns_frame_tag c = f; Dele_OnAudio s = s_onAudio; if (s != null) s(&c); });
        }

        public static int RaiseMetadata(xns_frame_tag f)
        {
            return Post(() => { xns_frame_tag c = f; Dele_OnMetadata s = s_onMetadata; if (s != null) s(&c); });
        }

        // Stops the worker and clears the sinks; Device stays set.
        public static int xns_Release()
        {
            Worker w;
            lock (s_lock)
            {
                w = s_worker;
                s_worker = null;
                s_onResponse = null;
                s_onEvent = null;
                s_onVideo = null;
                s_onAudio = null;
                s_onMetadata = null;
                s_onLog = null;
            }
            if (w == null)
                return XnsErr.E_XNS_FAIL;

            w.Stop();
            if (Thread.CurrentThread != w.Thread)
                w.Thread.Join(10000);
            return XnsErr.E_XNS_OK;
        }

        static int Post(Action a)
        {
            Worker w;
            lock (s_lock) { w = s_worker; }
            if (w == null)
                return XnsErr.E_XNS_FAIL;
            w.Post(a);
            return XnsErr.E_XNS_OK;
        }

        static void Log(Dele_OnLog onLog, uint level, string message)
        {
            IntPtr module = Marshal.StringToHGlobalAnsi("XNS");
            IntPtr text = Marshal.StringToHGlobalAnsi(message);
            try { onLog(level, (sbyte*)module, (sbyte*)text); }
            catch (Exception e) { Console.Error.WriteLine("[XnsSdk] log: " + e); }
            finally
            {
                Marshal.FreeHGlobal(module);
                Marshal.FreeHGlobal(text);
            }
        }
    }
}
