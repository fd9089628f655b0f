using System;

namespace DllDeviceMan
{
    /// <summary>
    /// A search authority held by one client session on one device connection: the device's own
    /// connection (the base token) or a connection opened for the search alone.
    /// </summary>
    internal class SearchToken
    {
        public uint m_nCnxID;
        public uint m_nSessID;
        public bool m_bAuthority;

        public SearchToken(uint nCnxID, uint nSessID)
        {
            m_nCnxID = nCnxID;
            m_nSessID = nSessID;
            m_bAuthority = false;
        }
    }
}
