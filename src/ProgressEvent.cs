/*
 * Carries data for Downloader's events. The progress constructor fills in the percent and the
 * current and total byte counts, while the state constructor fills in a text state. Every event
 * carries the list index of its row. Fields that a constructor does not set keep their defaults of
 * 0 or null.
 */
using System;

namespace YoutubeNet
{
	// Contains the download progress
	public class ProgressEvent : EventArgs 
	{
		private int m_nPercentDone;
		private string m_sState;
		private int m_nListIndex;

		public ProgressEvent(int percentDone, long lCurrent, long lFileLength, int nListIndex)
		{
			m_nPercentDone = percentDone;
			m_nListIndex = nListIndex;
			m_lCurrent = lCurrent;
			m_lFileLength = lFileLength;
		}

		public ProgressEvent(string state, int nListIndex) 
		{
			m_sState = state;
			m_nListIndex = nListIndex;
		}

		/// <summary>
		/// Sets the percent and the state, but leaves Current and FileLength at 0.
		/// </summary>
		public ProgressEvent(int percentDone, string state, int nListIndex) 
		{
			m_nPercentDone = percentDone;
			m_sState = state;
			m_nListIndex = nListIndex;
		}

		public int PercentDone 
		{
			get { return m_nPercentDone; }
		}

		public string DownloadState 
		{
			get { return m_sState; }
		}

		public int Index 
		{
			get 
			{
				return m_nListIndex;
			}
		}

		private long m_lCurrent;
		private long m_lFileLength;

		public long Current
		{
			get
			{
				return m_lCurrent;
			}
		}

		public long FileLength
		{
			get
			{
				return m_lFileLength;
			}
		}
	}

}
