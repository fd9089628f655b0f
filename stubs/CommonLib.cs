// Stand-in for the outside library CommonLib (namespaces CommonLib, CommonLib.Channels,
// CommonLib.Channels.Entities, CommonLib.Control, CommonLib.IManager), written from its callers;
// only the members the project uses. Data classes are plain; the helpers (OID strings, settings file,
// password encryption, time zone conversion, MAC list, RequestObj.Copy/PeekLastManType) do real work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

using CommonLib.Channels;
using CommonLib.Control;

namespace CommonLib
{
    #region Enums and constants

    public enum REQ_TYPE
    {
        NONE = 0,
        CONNECT,
        DISCONNECT,
        DISABLE,
        EVENT_ON,
        LOGOUT,
        OBJECT_LIST,
        GET_SNMP,
        Res_GetSnmp,
        MS_CONFIG,
        SEARCH,
        SEARCH_CALENDAR,
        SEARCH_MOTION,
        SEARCH_MOTION_GRID,
        POS_SEARCH,
        POS_CANCEL,
        MEDIA_OPEN,
        MEDIA_CLOSE,
        MEDIA_DELETE,
        METADATA_CLOSE,
        MEDIA_CONTROL,
        MEDIA_TALK_CONTROL,
        EXTERNAL_AUX_GET_INFO,
        EXTERNAL_AUX_CONTROL,
        CONFIG_IMPORT,
        CONFIG_EXPORT,
        SW_UPLOAD,
        ALARM_OUT_CONTROL,
        ALARM_RESET,
        NVR_CHANNEL_INFO,
        HEATMAP_GRID,
        IMAGE_ENHANCEMENT,
        IMAGE_CAMERA_SET,
        AUTOTRACKING_CONTROL,
        AUTOTRACKING_SET,
        IMAGE_FOCUS_CONTROL,
    }

    public enum SUB_REQ_TYPE
    {
        NONE = 0,
        NEW_DEVICE,
        REGISTER_DEVICE,
        SEARCH_AUTH,
        SEARCH_AUTH_RELEASE,
    }

    public enum EVENT_TYPE
    {
        NONE = 0,
        ADD_OBJECT,
        DELETE_OBJECT,
        UPDATE_OBJECT,
        UPDATE_CHANNEL,
        UPDATE_STATUS,
        CONFIG_CHANGE,
        DEV_EVENT,
        MONITORING_INFO,
        SNMP_INFO,
        SNMP_NVR_INFO,
        SNMP_DVR_INFO,
        MEDIA_EVENT,
    }

    public enum SUB_EVENT_TYPE
    {
        NONE = 0,
        UPDATE_OBJECT_LIST,
        UPDATE_OBJECT_CLEAR,
        UPDATE_OBJECT_DEVICE,
        UPDATE_OBJECT_CAMERA,
        UPDATE_OBJECT_CHANNEL,
        UPDATE_OBJECT_ALARM_IN,
        UPDATE_OBJECT_BUILDING,
    }

    public enum RES_CODE
    {
        NOERR = 0,
        NONE,
        ERPROGRES,
        OTHER_ERROR,
        INVALID_REQUEST,
        DEV_NOT_READY,
        NOT_SUPPORTED,
        INVALID_ID,
        INVALID_PW,
        AUTHORIZATION_DENIED,
        ALREADY_CONNECT,
        DEVICE_BUSY,
        CORE_BUSY,
        NOT_LOGIN_YET,
        ALREADY_READ_ONLY,
        ALREADY_RESERVED,
        NO_DEVICE_RESPONSE,
        CONNECT_FAIL,
        TIME_OUT,
        INTERNAL_ERROR,
        INVALID_PARAMETER,
        RESOURCE_UNAVAILABLE,
        INVALID_DATETIME,
        NAS_NOT_CONNECTED,
        SCHEDULE_OVERLAP,
        ALREADY_CHANGED,
        ALREADY_REMOVED,
        SIZE_UNMATCHED,
        ALREADY_STARTED,
        OPERATOR_DENIED,
        PTZ_CONTROLLED,
        NO_MEDIA_INFO,
        NO_MEDIA_VIDEO,
        NO_MEDIA_AUDIO,
        LAYER,
        UNSUPPORTED_FILE_TYPE,
        OPEN_FILE_FAIL,
        NO_PLAYER,
        FAIL_VIDEO_ENCODE,
        NONE_PROVIDER_STREAM,
        NONE_OPEN_VIDEO,
        VIDEO_EOF,
        AUDIO_EOF,
        ALREADY_RECORD,
        NOT_RECORD,
        PLAYER_PLAY,
        PLAYER_PAUSE,
        FIND_FAIL,
        PLAYER_FAST,
        AUTOMODE,
        PTZMODE,
        OSDMENU,
        PWMODE,
        NONE_BEEPER,
        NONE_LDD,
        NO_SENSOR_FILM,
        NOTBSL_FILTER,
        SD_NOT_READY,
        INVALID_KEY,
        EXPIRED,
        CAP_VERSION_FORMAT,
        WRONG_MODE,
        NOT_USE_FUNCTION,
        ERROR_SET_NOT_END,
        NOT_DETECT_METADATA,
        CODE_SERVER_NOT_FOUND,
        CODE_PASSWORD_FAIL,
        CODE_OTHER_ERROR,
        FW_NOT_FOUND,
        FW_LIST_ERROR,
        FW_SIZE_MISMATCH,
        FW_TEMP_FLASH_ERROR,
        FW_WRITE_ERROR,
        FW_OPEN_ERROR,
        DISK_FAIL_NOT_SPECIFIED,
        DISK_FAIL_ALREADY_COMMON,
        DISK_FAIL_RSV_IS_EMPTY,
        DISK_FAIL_ALREADY_REGISTED,
        DISK_FAIL_RSV_ALLOCATED,
        DISK_FAIL_RSV_RECORDING,
        DISK_FAIL_ALLOC_STANDBY,
        DISK_FAIL_ALLOC_COMMON,
        DISK_FAIL_NO_MORE_RESERVED,
        DISK_FAIL_NO_MORE_ALLOCATED,
    }

    public enum DATA_TYPE
    {
        NONE = 0,
        DEVICE,
        CHANNEL,
        ENTITY,
    }

    public enum CHANNEL_TYPE
    {
        NONE = 0,
        CAMERA,
        ALARM_IN,
        ALARM_OUT,
        RECORDER,
    }

    public enum RECORDER_TYPE
    {
        NONE = 0,
        NVR_DVR,
        RECORDING_SVR,
    }

    public enum ENTITY_STATUS
    {
        NONE = 0,
    }

    [Flags]
    public enum ENTITY_STATUS_EX : uint
    {
        NONE = 0,
        SESSION_ON = 0x1,
        ACTIVATION = 0x2,
    }

    [Flags]
    public enum ENTITY_CAPABILITY_EX : uint
    {
        NONE = 0,
        CONNECTION_BREAK = 0x1,
    }

    public enum ADDRESS_TYPE
    {
        IP_STR = 0,
        URL,
    }

    public enum TEMP_PARAM_KEY
    {
        OID = 0,
    }

    /// <summary>Object type: byte 0 of an OID. The values equal the SDK's OTYPE_* bytes.</summary>
    public enum SUB_TYPE : byte
    {
        DEVICE = 1,
        NVR_DVR = 2,
        MEDIA_SERVER = 3,
        CAMERA = 4,
        ALARM_INPUT = 5,
        ALARM_OUTPUT = 6,
        ALARM_BEEP = 7,
        PROFILE = 8,
        BLACKBOX = 9,
        SVR_STREAMER = 10,
        VIDEO_WALL_UNIT = 11,
        CROWD_DETECTION_REC = 12,
        INTELLIGENT_ENCODER = 13,
    }

    /// <summary>Flags carried beside the object type in an object's sub type.</summary>
    public static class SUB_TYPE_PLUS
    {
        public const uint CONNECTION = 0x100;
    }

    public enum MAN_TYPE
    {
        NONE = 0,
        EVENT_SERVER,
    }

    public enum PROFILE_TYPE
    {
        LIVE = 0,
    }

    public enum STREAM_TYPE
    {
        NONE = 0,
        LIVE,
    }

    public enum VIDEO_FRM
    {
        FRAME_TYPE_IDR = 1,
        FRAME_TYPE_P = 2,
        FRAME_TYPE_IDR_PART = 3,
    }

    /// <summary>Lower is more important; LogLib drops lines above the configured level.</summary>
    public enum DEBUG_LOG_LEVEL
    {
        EXCEPTION = 0,
        ERROR = 1,
        SYSTEM = 2,
        INFO = 3,
        DEBUG = 4,
        TRACE = 5,
    }

    public static class RET
    {
        public const int ERR_OK = 0;
        public const int ERR_RESOURCE = 1;
        public const int ERR_INTERNAL_FAILURE = 2;
        public const int ERR_PARAM_INVALID = 3;
    }

    #endregion

    #region Request and event objects

    public class BaseObj
    {
        public Guid Uuid;
        public Guid ParentUuid;
        public DATA_TYPE DataType;
    }

    public class RequestObj
    {
        public REQ_TYPE m_nCommand;
        public SUB_REQ_TYPE m_nSubCommand;
        public uint m_nSeqID;
        public uint m_nSessID;
        public RES_CODE m_nResCode;
        public List<BaseObj> m_lstData;
        /// <summary>The managers the request passed on its way, in order.</summary>
        public List<MAN_TYPE> m_lstManType;

        public RequestObj()
        {
            m_lstData = new List<BaseObj>();
            m_lstManType = new List<MAN_TYPE>();
        }

        public RequestObj(REQ_TYPE nCommand) : this()
        {
            m_nCommand = nCommand;
        }

        public RequestObj(REQ_TYPE nCommand, SUB_REQ_TYPE nSubCommand) : this()
        {
            m_nCommand = nCommand;
            m_nSubCommand = nSubCommand;
        }

        /// <summary>
        /// A new request with the same fields; its lists are new but hold the same data items.
        /// </summary>
        public RequestObj Copy()
        {
            RequestObj copy = new RequestObj(m_nCommand, m_nSubCommand);
            copy.m_nSeqID = m_nSeqID;
            copy.m_nSessID = m_nSessID;
            copy.m_nResCode = m_nResCode;
            if (m_lstData != null)
                copy.m_lstData.AddRange(m_lstData);
            if (m_lstManType != null)
                copy.m_lstManType.AddRange(m_lstManType);
            return copy;
        }

        /// <summary>The last manager the request passed; MAN_TYPE.NONE when none.</summary>
        public MAN_TYPE PeekLastManType()
        {
            if (m_lstManType == null || m_lstManType.Count == 0)
                return default(MAN_TYPE);
            return m_lstManType[m_lstManType.Count - 1];
        }
    }

    public class EventObj
    {
        public EVENT_TYPE m_nCommand;
        public SUB_EVENT_TYPE m_nSubCommand;
        public Guid m_Uuid;
        public Guid m_ParentUuid;
        public RES_CODE m_nResCode;
        public int m_nParam;
        public int m_nParam2;
        public List<BaseObj> m_lstData;
        public DateTime m_tLocalEvent;
        public long m_tDeviceEvent;

        public EventObj()
        {
            m_lstData = new List<BaseObj>();
        }

        public EventObj(EVENT_TYPE nCommand) : this()
        {
            m_nCommand = nCommand;
        }

        public EventObj(EVENT_TYPE nCommand, SUB_EVENT_TYPE nSubCommand) : this()
        {
            m_nCommand = nCommand;
            m_nSubCommand = nSubCommand;
        }
    }

    #endregion

    #region Helpers

    public static class CommUtil
    {
        private const int OID_LENGTH = 10;

        /// <summary>
        /// The OID's string form: 20 upper-case hex digits. False (strOID untouched) for null or a
        /// length other than 10.
        /// </summary>
        public static bool ConvertbyteOIDTostrOID(ref string strOID, byte[] btOID)
        {
            if (btOID == null || btOID.Length != OID_LENGTH)
                return false;

            StringBuilder sb = new StringBuilder(OID_LENGTH * 2);
            for (int i = 0; i < OID_LENGTH; i++)
                sb.Append(btOID[i].ToString("X2"));
            strOID = sb.ToString();
            return true;
        }

        /// <summary>
        /// Parses 20 hex digits (either case) into the 10-byte array, allocating it when it is null
        /// or not 10 bytes. False (btOID untouched) on any other input.
        /// </summary>
        public static bool ConvertstrOIDTbyteOID(ref byte[] btOID, string strOID)
        {
            if (strOID == null || strOID.Length != OID_LENGTH * 2)
                return false;

            byte[] parsed = new byte[OID_LENGTH];
            for (int i = 0; i < OID_LENGTH; i++)
            {
                int hi = HexValue(strOID[i * 2]);
                int lo = HexValue(strOID[i * 2 + 1]);
                if (hi < 0 || lo < 0)
                    return false;
                parsed[i] = (byte)((hi << 4) | lo);
            }

            if (btOID == null || btOID.Length != OID_LENGTH)
                btOID = new byte[OID_LENGTH];
            Buffer.BlockCopy(parsed, 0, btOID, 0, OID_LENGTH);
            return true;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// The MAC address of each network adapter that is up and not a loopback, as
        /// "xx:xx:xx:xx:xx:xx" in lower case; adapters without one (empty or all zero) are skipped.
        /// </summary>
        public static List<string> GetMacAddressList()
        {
            List<string> list = new List<string>();
            NetworkInterface[] adapters;
            try
            {
                adapters = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                return list;
            }

            foreach (NetworkInterface adapter in adapters)
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                PhysicalAddress physical = adapter.GetPhysicalAddress();
                byte[] bytes = physical == null ? null : physical.GetAddressBytes();
                if (bytes == null || bytes.Length == 0 || Array.TrueForAll(bytes, b => b == 0))
                    continue;

                string[] parts = new string[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                    parts[i] = bytes[i].ToString("x2");
                list.Add(string.Join(":", parts));
            }
            return list;
        }
    }

    /// <summary>
    /// Settings kept as "key=value" lines in the file DllDeviceMan.config beside this assembly. The
    /// file is read afresh on every call; keys match exactly.
    /// </summary>
    public static class SystemConfig
    {
        private const string FILE_NAME = "DllDeviceMan.config";

        private static readonly object s_lock = new object();

        private static string FilePath
        {
            get
            {
                string dir = null;
                string location = typeof(SystemConfig).Assembly.Location;
                if (!string.IsNullOrEmpty(location))
                    dir = Path.GetDirectoryName(location);
                if (string.IsNullOrEmpty(dir))
                    dir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(dir, FILE_NAME);
            }
        }

        public static int GetValue(string key, int def)
        {
            string value = GetValue(key, (string)null);
            int result;
            if (value != null && int.TryParse(value.Trim(), out result))
                return result;
            return def;
        }

        public static string GetValue(string key, string def)
        {
            lock (s_lock)
            {
                string value;
                if (key != null && ReadAll().TryGetValue(key, out value))
                    return value;
                return def;
            }
        }

        /// <summary>
        /// Sets the key and rewrites the file. A file that cannot be written leaves the setting
        /// unsaved; it is not an error for the caller.
        /// </summary>
        public static void SetValue(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return;

            lock (s_lock)
            {
                List<string> lines = new List<string>();
                string path = FilePath;
                bool found = false;
                try
                {
                    if (File.Exists(path))
                        lines.AddRange(File.ReadAllLines(path));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                string line = key + "=" + (value ?? "");
                for (int i = 0; i < lines.Count; i++)
                {
                    string k;
                    string v;
                    if (SplitLine(lines[i], out k, out v) && k == key)
                    {
                        lines[i] = line;
                        found = true;
                    }
                }
                if (!found)
                    lines.Add(line);

                try
                {
                    File.WriteAllLines(path, lines.ToArray());
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static Dictionary<string, string> ReadAll()
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] lines;
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                    return values;
                lines = File.ReadAllLines(path);
            }
            catch (IOException) { return values; }
            catch (UnauthorizedAccessException) { return values; }

            foreach (string line in lines)
            {
                string k;
                string v;
                if (SplitLine(line, out k, out v))
                    values[k] = v;      // a later line wins
            }
            return values;
        }

        // Blank lines, lines without '=' and lines starting with '#' carry no setting.
        private static bool SplitLine(string line, out string key, out string value)
        {
            key = null;
            value = null;
            if (line == null)
                return false;
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#')
                return false;
            int eq = trimmed.IndexOf('=');
            if (eq <= 0)
                return false;
            key = trimmed.Substring(0, eq).Trim();
            value = trimmed.Substring(eq + 1).Trim();
            return key.Length > 0;
        }
    }

    public static class Win32API
    {
        /// <summary>Milliseconds since the system started (wraps like the Win32 call).</summary>
        public static uint GetTickCount()
        {
            return (uint)Environment.TickCount;
        }
    }

    /// <summary>Encrypts passwords with AES (CBC, PKCS7) under a key and IV fixed in this class.</summary>
    public class StrongPW
    {
        private static readonly byte[] s_key = Derive("CommonLib.StrongPW key", 32);
        private static readonly byte[] s_iv = Derive("CommonLib.StrongPW iv", 16);

        /// <summary>The AES cipher text of the UTF-8 password; null counts as empty.</summary>
        public byte[] EncryptPW(string pw)
        {
            byte[] plain = Encoding.UTF8.GetBytes(pw ?? "");
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = s_key;
                aes.IV = s_iv;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
            }
        }

        private static byte[] Derive(string phrase, int length)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(phrase));
                byte[] result = new byte[length];
                Buffer.BlockCopy(hash, 0, result, 0, length);
                return result;
            }
        }
    }

    /// <summary>The fields of a Win32 SYSTEMTIME.</summary>
    public struct SYSTEM_TIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;   // 0 = Sunday
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;

        internal static SYSTEM_TIME FromDateTime(DateTime t)
        {
            SYSTEM_TIME st = new SYSTEM_TIME();
            st.wYear = (ushort)t.Year;
            st.wMonth = (ushort)t.Month;
            st.wDayOfWeek = (ushort)t.DayOfWeek;
            st.wDay = (ushort)t.Day;
            st.wHour = (ushort)t.Hour;
            st.wMinute = (ushort)t.Minute;
            st.wSecond = (ushort)t.Second;
            st.wMilliseconds = (ushort)t.Millisecond;
            return st;
        }
    }

    /// <summary>A device's time zone, as its offset from UTC.</summary>
    public class TimeZoneInfo2
    {
        private static readonly DateTime s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Offset from UTC in minutes, east positive (UTC+9 = 540).</summary>
        public int m_nBias;

        public TimeZoneInfo2 Copy()
        {
            TimeZoneInfo2 copy = new TimeZoneInfo2();
            copy.m_nBias = m_nBias;
            return copy;
        }

        /// <summary>The local time of a time_t (UTC seconds since 1970): UTC plus the bias.</summary>
        public DateTime ConvertTimeTToDateTime(uint timeT)
        {
            DateTime local = s_epoch.AddSeconds(timeT).AddMinutes(m_nBias);
            return DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        }

        public SYSTEM_TIME ConvertTimeTToSystemTime(uint timeT)
        {
            return SYSTEM_TIME.FromDateTime(ConvertTimeTToDateTime(timeT));
        }
    }

    public static class GlobalValue
    {
        /// <summary>The media gateway's own unit; devices directly under it have it as parent.</summary>
        public static Guid MediaGatewayUuid = Guid.Empty;
    }

    #endregion
}

namespace CommonLib.Channels
{
    public class BaseUnit : BaseObj
    {
        public string Name;
        public string Name2;
        public string Description;
        public bool Disable;
        public ENTITY_STATUS Status;
        public ENTITY_STATUS_EX StatusEx;
        public ENTITY_CAPABILITY_EX CapabilityEx;
        public CHANNEL_TYPE ChannelType;
        public uint CreateTime;
        /// <summary>The unit's OID as 20 hex digits (see CommUtil).</summary>
        public string OID;
    }

    /// <summary>A device.</summary>
    public class BaseComponent : BaseUnit
    {
        public NetworkInfo NetInfo;
        public TimeZoneInfo2 m_TimeZone;
        public Dictionary<TEMP_PARAM_KEY, string> m_lstTempParam;

        public BaseComponent()
        {
            DataType = DATA_TYPE.DEVICE;
            NetInfo = new NetworkInfo();
            m_TimeZone = new TimeZoneInfo2();
            m_lstTempParam = new Dictionary<TEMP_PARAM_KEY, string>();
        }
    }

    public class Recorder : BaseComponent
    {
        public RECORDER_TYPE RecorderType;

        public Recorder()
        {
            ChannelType = CHANNEL_TYPE.RECORDER;
        }
    }

    public class BaseChannel : BaseUnit
    {
        public BaseChannel()
        {
            DataType = DATA_TYPE.CHANNEL;
        }
    }

    public class Camera : BaseChannel
    {
        /// <summary>The camera's own address and login (an NVR channel has its own).</summary>
        public NetworkInfo NetInfo;
        public uint m_nInstType;
        /// <summary>The profile number used for each profile type.</summary>
        public Dictionary<PROFILE_TYPE, int> m_dicVideoProfile;

        public Camera()
        {
            ChannelType = CHANNEL_TYPE.CAMERA;
            NetInfo = new NetworkInfo();
            m_dicVideoProfile = new Dictionary<PROFILE_TYPE, int>();
        }

        /// <summary>The profile number for the type; 0 when none is set.</summary>
        public int GetVideoProfile(PROFILE_TYPE type)
        {
            int profile;
            if (m_dicVideoProfile != null && m_dicVideoProfile.TryGetValue(type, out profile))
                return profile;
            return 0;
        }
    }

    /// <summary>One address and port per address type, plus login data; unset gives "" and 0.</summary>
    public class NetworkInfo
    {
        public string m_strID = "";
        public string m_strPassword = "";
        public string m_strDdnsID = "";
        public int m_nConnectType;
        public string m_strModelName = "";

        private readonly Dictionary<ADDRESS_TYPE, string> m_dicAddress = new Dictionary<ADDRESS_TYPE, string>();
        private readonly Dictionary<ADDRESS_TYPE, ushort> m_dicPort = new Dictionary<ADDRESS_TYPE, ushort>();

        /// <summary>An address type that was never set gives no address (null) and port 0.</summary>
        public void GetAddress(ADDRESS_TYPE type, out string addr, out ushort port)
        {
            lock (m_dicAddress)
            {
                m_dicAddress.TryGetValue(type, out addr);
                if (!m_dicPort.TryGetValue(type, out port))
                    port = 0;
            }
        }

        /// <summary>Sets the address and keeps the port already set for the type.</summary>
        public void SetAddress(ADDRESS_TYPE type, string addr)
        {
            lock (m_dicAddress)
            {
                m_dicAddress[type] = addr ?? "";
            }
        }

        public void SetAddress(ADDRESS_TYPE type, string addr, ushort port)
        {
            lock (m_dicAddress)
            {
                m_dicAddress[type] = addr ?? "";
                m_dicPort[type] = port;
            }
        }
    }

    /// <summary>The store of the host's units (DataCenterLib.MGDataCenter implements it).</summary>
    public abstract class DataCenter
    {
        public abstract BaseUnit GetChannel(Guid uuid);
    }
}

namespace CommonLib.Channels.Entities
{
    public class BaseEntity : BaseUnit
    {
        public BaseEntity()
        {
            DataType = DATA_TYPE.ENTITY;
        }
    }
}

namespace CommonLib.IManager
{
    /// <summary>The host's side: what the device manager answers and raises.</summary>
    public interface IBaseMan
    {
        int OnResponse(RequestObj ReqObj);
        int OnResponseEx(RequestObj ReqObj);
        int OnEvent(EventObj EvtObj);
        int OnEventEx(EventObj EvtObj);
        /// <summary>A received video, audio or metadata frame (Uuid = the camera).</summary>
        int OnMedia(MediaFrame frame);
    }
}

namespace CommonLib.Control
{
    #region Media

    public class MediaReq : BaseObj
    {
        public uint m_nMediaID;
        public uint m_nAgentMID;
        public uint m_nProfile;
        public STREAM_TYPE m_nStreamType;
    }

    public class MediaCtrl : BaseObj
    {
        public uint m_nMediaID;
        public uint m_nMediaControlID;
        public uint m_nCommand;
    }

    public enum MEDIA_TYPE
    {
        VIDEO = 0,
        AUDIO,
        METADATA,
    }

    /// <summary>A frame handed to the host through IBaseMan.OnMedia; Uuid is the camera.</summary>
    public class MediaFrame : BaseObj
    {
        public MEDIA_TYPE m_nMediaType;
        public uint m_nMediaID;
        public ushort m_nSequence;
        public ushort m_nFrameType;
        public DateTime m_tFrameTime;
        public byte[] m_btData;
    }

    public class VideoProfileInfo : BaseObj
    {
        /// <summary>The profile number (1-based) this entry describes.</summary>
        public uint m_nProfile;
        public uint m_nInstType;
    }

    #endregion

    #region Media server configuration

    public class MediaServerConfig : BaseObj
    {
        public uint m_nMsCommand;
        public uint m_nMsSubCommand;
        public string m_strXmlData;
        public byte[] m_btMsBinaryData;
    }

    /// <summary>Media server commands; every value is distinct across the classes.</summary>
    public static class MsCmd
    {
        public static class SyncMasterSetCmd
        {
            public const uint MONITORING_INFO = 0x0101;
            public const uint NVR_ATTENTION_INFO = 0x0102;
            public const uint OBJECT_LIST = 0x0103;
            public const uint REGISTER_CAMERA = 0x0104;
            public const uint NVR_RECORD = 0x0105;
            public const uint NVR_DISK_ALLOC = 0x0106;
            public const uint NVR_DISK_ALLOC_LIST = 0x0107;
            public const uint SW_UPGRADE = 0x0108;
            public const uint THUMBNAIL = 0x0109;
            public const uint SSL_CONFIG = 0x010A;
            public const uint ARCHIVING_SCHEDULE = 0x010B;
            public const uint CAMERA_CONFIG_IMPORT = 0x010C;
            public const uint CAMERA_CONFIG_EXPORT = 0x010D;
        }

        public static class AsyncMasterSetCmd
        {
            public const uint XNSE_MS_CAMERA_INFO = 0x0201;
            public const uint XNSE_MS_UPDATE_OBJECT = 0x0202;
            public const uint XNSE_MS_DISK_INFO_LIST = 0x0203;
            public const uint XNSE_MS_NVR_RECORD = 0x0204;
            public const uint XNSE_MS_CLEAR_RECORDING_SERVER = 0x0205;
        }

        public static class SubCmd
        {
            public const uint MASTER_SET = 0x0301;
        }
    }

    #endregion

    #region Search

    public class SearchAuthority : BaseObj
    {
        /// <summary>The connection the search authority uses.</summary>
        public uint m_nCnxID2;
    }

    public class SearchTime : BaseObj
    {
        /// <summary>Day 1..31 of the month: 1 when it has data.</summary>
        public byte[] m_aCalendar;

        public SearchTime()
        {
            m_aCalendar = new byte[31];
        }
    }

    public class SearchMotion : BaseObj
    {
        public class Record
        {
            public SYSTEM_TIME m_tStart;
            public SYSTEM_TIME m_tEnd;
        }

        public List<Record> m_lstRecData;

        public SearchMotion()
        {
            m_lstRecData = new List<Record>();
        }
    }

    public class SearchMotionGrid : BaseObj
    {
        // Room for any device grid (the SDK's MAX_MOTION_GRID_ROW x MAX_MOTION_GRID_COLUMN fits).
        private const int MAX_GRID_ROW = 64;
        private const int MAX_GRID_COLUMN = 64;

        public uint m_nGridColumn;
        public uint m_nGridRow;
        public byte[,] m_ucGrid;

        public SearchMotionGrid()
        {
            m_ucGrid = new byte[MAX_GRID_ROW, MAX_GRID_COLUMN];
        }
    }

    public class PosSearchQuery : BaseObj
    {
    }

    public class PosSearchResult : BaseObj
    {
        public class PosInfo
        {
            public List<Guid> m_lstCamUuid;
            public Guid m_nEposUuid;
            public string m_strText;
            public SYSTEM_TIME m_tEventTime;
            public SYSTEM_TIME m_tPlayTime;

            public PosInfo()
            {
                m_lstCamUuid = new List<Guid>();
            }
        }

        public uint m_nTotalCount;
        public List<PosInfo> m_lstPosInfo;

        public PosSearchResult()
        {
            m_lstPosInfo = new List<PosInfo>();
        }
    }

    #endregion

    #region Device control

    public class ExtAuxCtrl : BaseObj
    {
        public class ListItem
        {
            public uint m_nIndex;
            public uint m_nType;
            public uint m_nStatus;
        }

        public List<ListItem> m_lstItem;

        public ExtAuxCtrl()
        {
            m_lstItem = new List<ListItem>();
        }
    }

    public class CfgImport : BaseObj
    {
        public uint m_nProgress;
    }

    public class CfgExport : BaseObj
    {
        public uint m_nProgress;
    }

    public class SwUpgrade : BaseObj
    {
        public uint m_nProgress;
    }

    public class AlarmOutCtrl : BaseObj
    {
        /// <summary>1 = on.</summary>
        public uint m_nStatus;
    }

    public class HeatmapGrid : BaseObj
    {
        public uint m_nGridWidth;
        public uint m_nGridHeight;
    }

    public class ImageEnhancement : BaseObj
    {
        public uint m_nParameter;
        public bool m_bDISEnable;
    }

    /// <summary>data[0] of an MS_CONFIG THUMBNAIL request; the answer's binary is the image.</summary>
    public class Thumbnail : MediaServerConfig
    {
        public byte[] m_btImage;
    }

    public class DeviceIpInstall : BaseObj
    {
        public string m_strMACAddress;
        public string m_strVendorName;
        public string m_strModelName;
        public string m_strDeviceName;
        public string m_strIPAddress;
        public string m_strSubnetMask;
        public string m_strGateway;
        public ushort m_nPort;
        public ushort m_nHttpPort;
        public RES_CODE m_nResCode;
    }

    #endregion

    #region SNMP and monitoring

    public class SnmpData : BaseObj
    {
        public Guid m_Uuid;
        public Guid m_ParentUuid;
        /// <summary>A RES_CODE value.</summary>
        public uint m_nResCode;
        public uint m_nMemory;
        public uint m_nBPS;
        public uint m_nCPU;
        public uint m_nHDD;
        public uint m_nDiskFreeSize;
        public uint m_nDiskTotalSize;
        public uint m_nCreateTime;
        public string m_sName;
        public string m_sNameExt;
        public string m_strAddress;
    }

    public class SnmpInfo : BaseObj
    {
        public Guid m_ParentUuid;
        public List<SnmpData> m_lstSnmpData;

        public SnmpInfo()
        {
            m_lstSnmpData = new List<SnmpData>();
        }
    }

    public class NVRSnmpData : BaseObj
    {
        public Guid m_Uuid;
    }

    public class NVRSnmpInfo : BaseObj
    {
        public List<NVRSnmpData> m_lstNvrSnmpData;

        public NVRSnmpInfo()
        {
            m_lstNvrSnmpData = new List<NVRSnmpData>();
        }
    }

    public class DVRSnmpData : BaseObj
    {
        public Guid m_Uuid;
    }

    public class DVRSnmpInfo : BaseObj
    {
        public List<DVRSnmpData> m_lstDvrSnmpData;

        public DVRSnmpInfo()
        {
            m_lstDvrSnmpData = new List<DVRSnmpData>();
        }
    }

    public class MonitoringCameraInfo : BaseObj
    {
        public ENTITY_STATUS_EX m_nStatus;
        /// <summary>A CHANNEL_TYPE value.</summary>
        public uint m_nChannelType;
    }

    public class MonitoringInfo : BaseObj
    {
        public ENTITY_STATUS_EX m_nStatus;
        /// <summary>A CHANNEL_TYPE value.</summary>
        public uint m_nChannelType;
        public List<MonitoringCameraInfo> m_lstMonitoringCameraInfo;

        public MonitoringInfo()
        {
            m_lstMonitoringCameraInfo = new List<MonitoringCameraInfo>();
        }
    }

    public class MonitoringInfoList : BaseObj
    {
        public List<MonitoringInfo> m_lstMonitoringInfo;

        public MonitoringInfoList()
        {
            m_lstMonitoringInfo = new List<MonitoringInfo>();
        }
    }

    #endregion
}
