/*
 * Keeps per-device connection state: a connection id, a device uuid, either a DDNS id or an
 * address and port, and a list of search tokens. Tokens are added, found by connection id or by
 * session id, and removed. Each of these list operations locks the list itself, so callers on
 * different threads see a consistent list.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using System.Diagnostics;



namespace DllDeviceMan
{
	internal class DeviceSession : IDisposable
	{
		public uint m_nCnxID;
		public byte[] m_btOID;
		public Guid m_Uuid;
		public string m_strAddress;		// disconnected status에서는 값이 없다.
        public string m_strDdnsId;      //ddns id. DDNS_AUTH에서 사용. status에서는 값이 없다.
		public int m_nPort;
		public List<SearchToken> m_lstSearchToken;
		public bool m_bEventOn;

		public MediaCenter m_MedCen;

		/// <summary>
		/// Builds a session reached through a DDNS id, with the address left empty and the port
		/// zero. String.Copy throws if strDdnsId is null.
		/// </summary>
		public DeviceSession(uint nCnxID, MediaCenter MedCen, Guid uuid, string strDdnsId)
		{
			m_nCnxID = nCnxID;
			m_MedCen = MedCen;
			m_strAddress = "";
			m_nPort = 0;
			m_Uuid = uuid;
            m_strDdnsId = String.Copy(strDdnsId);
			m_btOID = new byte[10];
			m_lstSearchToken = new List<SearchToken>();
			m_bEventOn = false;
		}

		/// <summary>
		/// Builds a session reached by address and port. The DDNS id field is not set here and
		/// stays null.
		/// </summary>
		public DeviceSession(uint nCnxID, MediaCenter MedCen, Guid uuid, string strAddress, int nPort)
		{
			m_nCnxID = nCnxID;
			m_MedCen = MedCen;
			m_strAddress = String.Copy(strAddress);	
			m_nPort = nPort;
			m_Uuid = uuid;
			m_btOID = new byte[10];
			m_lstSearchToken = new List<SearchToken>();
			m_bEventOn = false;
		}
        
		protected virtual void Dispose(bool bFrom_Dispose)
		{
			if (bFrom_Dispose == true)
			{
				m_btOID = null;
			}
		}

		public void AddSearchToken(SearchToken token)
		{
			lock (m_lstSearchToken)
			{
				m_lstSearchToken.Add(token);
			}
		}

		/// <summary>
		/// Returns the first token whose connection id matches, or null. The search runs under the
		/// list lock.
		/// </summary>
		public SearchToken GetSearchToken(uint nCnxID)
		{
			lock (m_lstSearchToken)
			{
				foreach (SearchToken a in m_lstSearchToken)
				{
					if (a.m_nCnxID == nCnxID)
					{
						return a;
					}
				}

			}
			return null;
		}

		// probe 처리시 device에서 검색후 session id 정보를 받아서 program -> device session management -> media 관련한 것을 
		// 처리하는 form으로 바껴 있다. 그래서 해당 session id 가지고 search token을 찾는 함수도 처리한다.
		public SearchToken GetSearchTokenBySessID(uint nSessID)
		{
			SearchToken ret;
			try
			{
				if (m_lstSearchToken == null) return null;
			} 
			catch (Exception e)
			{
				Debug.WriteLine("[EXCEPTION] DeviceSession::GetSearchTokenBySessID" + e.Message);
				return ret = null;
			}
			lock (m_lstSearchToken)
			{
				foreach (SearchToken a in m_lstSearchToken)
				{
					if (a.m_nSessID == nSessID)
					{
						return a;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Removes only the first matching token and stops, so a second token with the same
		/// connection id stays in the list.
		/// </summary>
		public void DeleteSearchToken(uint nCnxID)
		{
			lock (m_lstSearchToken)
			{
				for (int i = 0; i < m_lstSearchToken.Count; i++)
				{
					if (m_lstSearchToken[i].m_nCnxID == nCnxID)
					{
						m_lstSearchToken.RemoveAt(i);
						return;
					}
				}
			}
		}

		/// <summary>
		/// True when no token carries this session's own connection id. For example, a session with
		/// id 7 and tokens for ids 8 and 9 returns true.
		/// </summary>
		public bool IsEmptyBaseSearchToken()
		{
			SearchToken token = null;
			token = GetSearchToken(this.m_nCnxID);
			return (token == null);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
