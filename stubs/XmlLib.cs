// Stand-in for the outside library XmlLib (XML serialization helper and the media server's XML
// data classes). It holds only the members the project uses. XMLSerializeManager works over
// System.Xml.Serialization.XmlSerializer; the data classes use default XmlSerializer naming (public
// fields; element name = field name). Repeated elements are arrays written as a flat sequence of
// elements (e.g. <ObjectList><MsCamera>..</MsCamera><MsCamera>..</MsCamera></ObjectList>).
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace XmlLib
{
    public static class XMLSerializeManager
    {
        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return new UTF8Encoding(false); } }
        }

        /// <summary>The XML text of obj; null when obj is null.</summary>
        public static string SerializeString<T>(T obj)
        {
            if (obj == null)
                return null;

            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);

            using (Utf8StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    serializer.Serialize(writer, obj, ns);
                }
                return sw.ToString();
            }
        }

        /// <summary>The object read from xml; null for null, empty or unreadable XML.</summary>
        public static T DeserializeObject<T>(string xml) where T : class
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;

                using (StringReader sr = new StringReader(xml))
                using (XmlReader reader = XmlReader.Create(sr, settings))
                {
                    if (!serializer.CanDeserialize(reader))
                        return null;
                    return serializer.Deserialize(reader) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Status part of a media server unit.</summary>
    public class MsUnit
    {
        public uint Status;
    }

    /// <summary>A device in a media server object list.</summary>
    public class MsDevice
    {
        public string OID;
        public string Name;
        public string Address;
        public uint DevicePort;
        public string DdnsID;
        /// <summary>4 = the device is addressed through DDNS (DdnsID); 0 = by Address/DevicePort.</summary>
        public int AddressType;
        public MsUnit MsUnit = new MsUnit();
    }

    /// <summary>A camera in a media server object list.</summary>
    public class MsCamera
    {
        public string OID;
        public string Name;
        public string DbGuid;
        public string DbParentGuid;
        public MsUnit MsUnit = new MsUnit();
    }

    public class DiskInfo
    {
        public string DbParentGuid;
    }

    public class DiskInfoList
    {
        public string DbParentGuid;
        [XmlElement("DiskInfo")]
        public DiskInfo[] DiskInfo;
    }

    public class MsArchivingCameraUid
    {
        /// <summary>Camera OID, two hex digits per byte.</summary>
        public string OID;
        public string DbCamGuid;
    }

    public class MsArchivingSchedule
    {
        public string DbParentGuid;
        [XmlElement("MsArchivingCameraUid")]
        public MsArchivingCameraUid[] MsArchivingCameraUid;
    }

    public class ObjectList
    {
        public string DbGuid;
        [XmlElement("MsDevice")]
        public MsDevice[] MsDevice;
        [XmlElement("MsCamera")]
        public MsCamera[] MsCamera;
        [XmlElement("DiskInfo")]
        public DiskInfo[] DiskInfo;
        [XmlElement("MsArchivingSchedule")]
        public MsArchivingSchedule[] MsArchivingSchedule;
    }

    public class RecordInfo
    {
        public string DbParentGuid;
        public string RecEncryptKey;
    }

    public class MsSwUpgrade
    {
        public string OID;
        public string DbGuid;
        public int Progress;
    }

    public class MsThumbnail
    {
    }

    public class MsCamCfgImport
    {
        public string OID;
        public string DbGuid;
        public int Progress;
    }

    public class MsCamCfgExport
    {
        public string OID;
        public string DbGuid;
    }

    /// <summary>Monitoring figures of one camera of a recording server.</summary>
    public class MONITORING_CAMERA_INFO
    {
        /// <summary>Camera OID, two hex digits per byte.</summary>
        public string oid;
    }

    /// <summary>Monitoring figures of a recording server.</summary>
    public class MONITORING_SERVER_INFO
    {
        [XmlElement("MONITORING_CAMERA_INFO")]
        public MONITORING_CAMERA_INFO[] MONITORING_CAMERA_INFO;
    }
}
