/*
 * Tracks live media sessions in a dictionary keyed by media id and logs received and skipped frame
 * counts on a timer. Adding a session first closes any session already stored under the same id,
 * then copies the parent channel's time zone from the data center. Closing removes the entry and
 * sends a media-delete request through the device center with a fresh sequence id. All dictionary
 * access locks the dictionary itself. Release stops the timer, and once it has run OnTimer can no
 * longer re-arm it.
 */
using System;

using System.Collections.Generic;
using System.Threading;

using CommonLib; 
using CommonLib.Control;



namespace DllDeviceMan
{
	internal partial class MediaCenter : IDisposable
	{
		public CommonLib.IManager.IBaseMan m_IDevMan;
		public DeviceCenter m_DevCenter;
		public Dictionary<uint, MediaSession> m_dicMediaSess;
		public bool m_bInit;
		/// <summary>
		/// Frame counters that OnTimer reports and then resets to zero on each tick.
		/// </summary>
		public uint m_nVideoCnt;
		public uint m_nAudioCnt;
		public uint m_nVideoSkipCnt;
		public uint m_nAudioSkipCnt;
		public Timer m_Timer;
		public CommonLib.Channels.DataCenter m_DataCenter;

		public MediaCenter(CommonLib.IManager.IBaseMan ISysMan, DeviceCenter DevCen, CommonLib.Channels.DataCenter dc)
		{
			m_IDevMan = ISysMan;
			m_DevCenter = DevCen;
			m_dicMediaSess = new Dictionary<uint, MediaSession>();
			Timer timer = new Timer(new TimerCallback(this.OnTimer));
			m_Timer = timer;
			// One-shot timer with period 0 whose first report comes after 4000 ms. OnTimer re-arms
			// it for 5000 ms each time, so later reports follow every 5 s.
			m_Timer.Change(4000, 0);
			m_DataCenter = dc;
		}

		protected virtual void Dispose(bool bFrom_Device)
		{
			if (bFrom_Device == true)
			{
				Release();
			}
			return;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		public void Release()
		{
			DeleteAllMediaSession();
			if (m_Timer != null)
			{
				// Timer.Dispose(WaitHandle) signals the event once pending callbacks finish.
				// Waiting up to 2000 ms keeps a running OnTimer from outliving the release.
				WaitHandle iEvent = new AutoResetEvent(false);
				m_Timer.Dispose(iEvent);
				iEvent.WaitOne(2000, false);
				iEvent.Close();
			}
			m_Timer = null;
		}

		public MediaSession AddMediaSession(MediaReq MedReq)
		{
			MediaSession vi;
			// The lookup uses m_nAgentMID, the id the new session is stored under.
			MediaSession a = GetMediaSession(MedReq.m_nAgentMID);
			if (a != null)
			{
				// 기존 미디어 세션 강제 삭제, stop media tlv 보내기
				CloseMediaSession(a.m_nMediaID);
			}
			CommonLib.Channels.BaseComponent bc = (CommonLib.Channels.BaseComponent)m_DataCenter.GetChannel(MedReq.ParentUuid);
			vi = new MediaSession();
			vi.m_ComponentUuid = MedReq.ParentUuid;
			vi.m_Uuid = MedReq.Uuid;
			vi.m_nMediaID = MedReq.m_nAgentMID;
			vi.m_nVideoProfile = MedReq.m_nProfile;
			vi.m_nStreamType = MedReq.m_nStreamType;
			vi.m_TzInfo = bc.m_TimeZone.Copy();
			lock (m_dicMediaSess)
			{
				try
				{
					// Add throws on a duplicate key. The exception is logged, and the session is
					// still returned without being stored.
					m_dicMediaSess.Add(vi.m_nMediaID, vi);
				} 
				catch (Exception msg)
				{
					LogLib.LogManager.OutputDebugString(DEBUG_LOG_LEVEL.ERROR, this, string.Format("[EXCEPTION] MediaCenter::AddMediaSession(UInt32 nMediaID) MID({0})", vi.m_nMediaID) + " : " + msg.Message);
				}
			}
			return vi;
		}

		public MediaSession GetMediaSession(uint nMediaID)
		{
			MediaSession msa = null;
			lock (m_dicMediaSess)
			{
				try
				{
					m_dicMediaSess.TryGetValue(nMediaID, out msa);
					return msa;
				}
				catch (Exception msg)
				{
					LogLib.LogManager.OutputDebugString(DEBUG_LOG_LEVEL.ERROR, this, string.Format("[EXCEPTION] MediaCenter::GetMediaSession(UInt32 nMediaID) MID({0})", nMediaID) + " : " + msg.Message);
				}
			}
			return msa;
		}

		/// <summary>
		/// Returns -1 when no session has this id, otherwise 0. The local entry is removed before
		/// the delete request is sent to the device center.
		/// </summary>
		public int CloseMediaSession(uint nMediaID)
		{
			MediaSession a = GetMediaSession(nMediaID);
			if (a == null)
			{
				return -1;
			}
			RequestObj b = new RequestObj();
			MediaReq mr = new MediaReq();
			mr.ParentUuid = a.m_ComponentUuid;
			mr.Uuid = a.m_Uuid;
			mr.m_nProfile = a.m_nVideoProfile;
			mr.m_nAgentMID = a.m_nMediaID;
			mr.m_nStreamType = a.m_nStreamType;
			b.m_nCommand = REQ_TYPE.MEDIA_DELETE;
			b.m_nSeqID = m_DevCenter.GetNextSeqID();
			b.m_lstData.Add(mr);
			mr.ParentUuid = a.m_ComponentUuid;
			mr.Uuid = a.m_Uuid;
			mr.m_nProfile = a.m_nVideoProfile;
			mr.m_nStreamType = a.m_nStreamType;
			DeleteMediaSession(nMediaID);
			m_DevCenter.Req_MediaClose(b);
			return 0;
		}

		/// <summary>
		/// Returns -1 when the two-argument lookup finds nothing. Otherwise it removes the found
		/// session under its own m_nMediaID key.
		/// </summary>
		public int DeleteMediaSession(uint nVideoUID, STREAM_TYPE nType)
		{
			int nRet = 0;
			MediaSession msa;

			try
			{
				msa = GetMediaSession(nVideoUID, nType);
				if (msa == null)
				{
					nRet = -1;
				}
				else
				{
					lock (m_dicMediaSess)
					{
						m_dicMediaSess.Remove(msa.m_nMediaID);
					}
				}

			}
			catch (Exception msg)
			{
				LogLib.LogManager.OutputDebugString(DEBUG_LOG_LEVEL.ERROR, this, string.Format("[EXCEPTION] MediaCenter::DeleteMediaSession(UInt32 nVideoUID, STREAM_TYPE nType) VideoUID({0}), StreamType({1})", nVideoUID, nType) + " : " + msg.Message);
			}
			return nRet;
		}

		/// <summary>
		/// Returns 0 when the id was present and removed, and -1 when it was absent.
		/// </summary>
		public int DeleteMediaSession(uint nMediaID)
		{
			int nRet = 0;
			MediaSession msa = null;
			lock (m_dicMediaSess)
			{
				try
				{
					if (m_dicMediaSess.TryGetValue(nMediaID, out msa) == true)
					{
						m_dicMediaSess.Remove(nMediaID);
						nRet = 0;
					}
					else
					{
						nRet = -1;
					}
				}
				catch (Exception msg)
				{
					LogLib.LogManager.OutputDebugString(DEBUG_LOG_LEVEL.ERROR, this, string.Format("[EXCEPTION] MediaCenter::DeleteMediaSession(UInt32 nMediaID) MID({0})", nMediaID) + " : " + msg.Message);
				}
			}
			return nRet;
		}

        public void OnTimer(object state)
		{
			object[] iParams = new object[] { m_nVideoCnt, m_nAudioCnt, m_nVideoSkipCnt, m_nAudioSkipCnt };
			String Text = String.Format("### Monitor Receive Frame TV({0}),TA({1}),SkipV({2}),SkipA({3})", iParams);
			// The counters are formatted into the message before the reset, so each log line
			// covers exactly one interval.
			m_nVideoCnt = m_nAudioCnt = m_nVideoSkipCnt = m_nAudioSkipCnt = 0;
			LogLib.LogManager.OutputDebugString(CommonLib.DEBUG_LOG_LEVEL.SYSTEM,
				this,
				Text,
				LogLib.DEBUG_LOG_TYPE.DEV);
			// Reads the field once because Release may set it to null on another thread; Release
			// may also have disposed the timer while this callback ran.
			Timer t = m_Timer;
			if (t != null)
			{
				try { t.Change(5000, 0); } catch (ObjectDisposedException) { }
			}
		}
	}
}
