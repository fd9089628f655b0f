/*
 * Holds one media stream's identity, profile, stream type, time zone and sequence tracking.
 * Sessions are ordered by media id, and each can check that video frames arrive in unbroken
 * sequence.
 */
using System;
using System.Runtime.InteropServices;

using CommonLib; 



namespace DllDeviceMan
{
	internal class MediaSession : IComparable<MediaSession>, IDisposable
	{
		public uint m_nMediaID;
		public Guid m_ComponentUuid;
		public Guid m_Uuid;
		public uint m_nVideoProfile;
		public byte[] m_aOID;
		public STREAM_TYPE m_nStreamType;
		public uint m_nStatus;
		public ushort m_nVideoSequence;
		public ushort m_nAudioSequence;
		public uint m_nLastXnsVideoSequence;
		public ushort m_nFrameCount;
		public TimeZoneInfo2 m_TzInfo;
		public uint m_nFrameWidth;
		public uint m_nFrameHeight;

		public MediaSession()
		{
			this.m_nMediaID = 0;
			this.m_ComponentUuid = Guid.Empty;
			this.m_Uuid = Guid.Empty;
			this.m_nVideoProfile = 0;
			this.m_nStreamType = STREAM_TYPE.NONE;
			this.m_nStatus = 0;
			this.m_nVideoSequence = 0;
			this.m_nAudioSequence = 0;
			this.m_nLastXnsVideoSequence = 0;
			this.m_nFrameCount = 0;
			this.m_TzInfo = null;
			this.m_aOID = new byte[10];
		}

        /// <summary>
        /// Orders by media id ascending. Other 5 and mine 3 give -1; equal ids give ~(-1), which is
        /// 0; other 2 and mine 3 give 1.
        /// </summary>
        public virtual int CompareTo(MediaSession session)
		{
			uint nOtherID = session.m_nMediaID;
			uint nMyID = this.m_nMediaID;

			if (nOtherID < nMyID)
				return 1;
			else
			{
				int nResult = -1;
				if (nOtherID == nMyID)
					nResult = ~nResult;     // 0;

				// Either the two tokens are the same or their 
				// contents make them equal in value.
				return nResult;
			}
		}

		/// <summary>
		/// An IDR frame resets the frame count to 1 and accepts any sequence. IDR-part and P frames
		/// need exactly the last sequence plus one: after 41, the value 42 passes but 44 fails
		/// without updating the stored value. Unsigned subtraction makes a wrap from uint.MaxValue
		/// to 0 count as 1. Other frame types are rejected.
		/// </summary>
		public bool IsValidFrameSequence(ushort nFrameType, ushort nGOPSize, ushort nPGroupCount, uint nSequence)
		{
			switch (nFrameType)
			{
				case (ushort)VIDEO_FRM.FRAME_TYPE_IDR:
					m_nFrameCount = 1;
					break;
				case (ushort)VIDEO_FRM.FRAME_TYPE_IDR_PART:
				case (ushort)VIDEO_FRM.FRAME_TYPE_P:
					{
						if ((nSequence - m_nLastXnsVideoSequence) != 1)
						{
							return false;
						}
					}
					break;
				default:
					return false;
			}
			m_nLastXnsVideoSequence = nSequence;

			return true;
		}

		#region IDisposable Members
		protected virtual void Dispose(bool bFrom_Device)
		{
			return;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
