// Stand-in for the outside library DataCenterLib (the host's store of devices and channels).
// It holds only the members the project uses: MGDataCenter keeps the host's units (thread-safe,
// one lock) with lookups by Uuid, by OID bytes and by OID string, the full list, and a unit with
// all its sub-units; CameraEx is a camera with its video profile list.
using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;

namespace DataCenterLib
{
    public class MGDataCenter : DataCenter
    {
        private readonly object m_lock = new object();
        /// <summary>The units in the order they were added.</summary>
        private readonly List<BaseUnit> m_lstChannel = new List<BaseUnit>();
        private readonly Dictionary<Guid, BaseUnit> m_dicChannel = new Dictionary<Guid, BaseUnit>();

        /// <summary>Adds a unit; a unit with the same Uuid already stored is replaced in place. Null is ignored.</summary>
        public void AddChannel(BaseUnit unit)
        {
            if (unit == null)
                return;

            lock (m_lock)
            {
                BaseUnit old;
                if (m_dicChannel.TryGetValue(unit.Uuid, out old))
                {
                    int index = m_lstChannel.IndexOf(old);
                    if (index >= 0)
                        m_lstChannel[index] = unit;
                    else
                        m_lstChannel.Add(unit);
                }
                else
                {
                    m_lstChannel.Add(unit);
                }
                m_dicChannel[unit.Uuid] = unit;
            }
        }

        /// <summary>The unit with that Uuid; null when unknown.</summary>
        public override BaseUnit GetChannel(Guid uuid)
        {
            lock (m_lock)
            {
                BaseUnit unit;
                return m_dicChannel.TryGetValue(uuid, out unit) ? unit : null;
            }
        }

        /// <summary>The unit with that 10-byte OID; null when unknown or the OID is invalid.</summary>
        public BaseUnit GetChannel(byte[] oid)
        {
            string strOID = null;
            if (!CommUtil.ConvertbyteOIDTostrOID(ref strOID, oid))
                return null;
            return GetChannel(strOID);
        }

        /// <summary>The unit whose OID string matches (case-insensitive); null for null/empty or unknown.</summary>
        public BaseUnit GetChannel(string strOID)
        {
            if (string.IsNullOrEmpty(strOID))
                return null;

            lock (m_lock)
            {
                foreach (BaseUnit unit in m_lstChannel)
                {
                    if (string.Equals(unit.OID, strOID, StringComparison.OrdinalIgnoreCase))
                        return unit;
                }
            }
            return null;
        }

        /// <summary>A new list of every stored unit, in the order added.</summary>
        public List<BaseUnit> GetAllChannelList()
        {
            lock (m_lock)
            {
                return new List<BaseUnit>(m_lstChannel);
            }
        }

        /// <summary>
        /// That unit first (when stored), then every unit whose ParentUuid chain leads to it
        /// (breadth first, in the order added). Never null.
        /// </summary>
        public List<BaseUnit> GetChannelWithSubChannels(Guid uuid)
        {
            List<BaseUnit> result = new List<BaseUnit>();

            lock (m_lock)
            {
                BaseUnit root;
                if (m_dicChannel.TryGetValue(uuid, out root))
                    result.Add(root);

                HashSet<Guid> visited = new HashSet<Guid>();
                visited.Add(uuid);
                Queue<Guid> parents = new Queue<Guid>();
                parents.Enqueue(uuid);

                while (parents.Count > 0)
                {
                    Guid parent = parents.Dequeue();
                    foreach (BaseUnit unit in m_lstChannel)
                    {
                        if (unit.ParentUuid == parent && !visited.Contains(unit.Uuid))
                        {
                            visited.Add(unit.Uuid);
                            result.Add(unit);
                            parents.Enqueue(unit.Uuid);
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>A camera with its video profiles.</summary>
    public class CameraEx : Camera
    {
        public List<VideoProfileInfo> m_lstVideoProfile;

        public CameraEx()
        {
            m_lstVideoProfile = new List<VideoProfileInfo>();
        }

        /// <summary>The profile entry with that profile number; null when none.</summary>
        public VideoProfileInfo GetVideoProfileInfo(uint profile)
        {
            List<VideoProfileInfo> list = m_lstVideoProfile;
            if (list == null)
                return null;

            lock (list)
            {
                foreach (VideoProfileInfo info in list)
                {
                    if (info != null && info.m_nProfile == profile)
                        return info;
                }
            }
            return null;
        }
    }
}
