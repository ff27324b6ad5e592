/*
 * Fetches a video in two passes. It reads the page at the given URL into a string and cuts a token
 * out of it. It then builds a get_video URL from the page's video id and that token, and appends
 * the response to a .flv file. Progress and state go out through ProgressChanged and StateChanged,
 * each tagged with the list index given to Download so callers can tell rows apart. A current
 * value of -1 marks a cancel and -2 marks a failure. DownloadInst bundles the arguments for one
 * such job.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Web;

namespace YoutubeNet
{
	/// <summary>
	/// Downloader の概要の説明です。
	/// </summary>
	public class Downloader
	{
		// Download in blocks of this size
		private const int downloadBlockSize = 1024;
		/// <summary>
		/// Buffer size for the second pass, which fetches the video file.
		/// </summary>
		private const int s_downloadBlockSize = 10 * 1024;

		// Used to cancel a download in progress
		WaitHandle cancelEvent;


		// Fired when download progress changed, stopped, started etc.
		public event DownloadProgressHandler ProgressChanged;

		// Fired when download progress changed, stopped, started etc.
		public event DownloadProgressHandler StateChanged;

		// リストのインデックス
		private int m_nListIndex = -1;
		private string m_sUrl;

		/// <summary>
		/// ctor, sets up the default proxy with the default credentials
		/// </summary>
		public Downloader()
		{
			// These assignments set the process-wide default proxy, so every new Downloader resets
			// it for all web requests in the process.
			System.Net.GlobalProxySelection.Select = System.Net.WebProxy.GetDefaultProxy();
			System.Net.GlobalProxySelection.Select.Credentials = CredentialCache.DefaultCredentials;
		}

		/// <summary>
		/// Downloads one file. Method does not return until file has been fully downloaded
		/// or an exception is thrown.
		/// </summary>
		/// <param name="url"></param>
		/// <param name="file"></param>
		public void Download(string url, string file,int nListIndex, WaitHandle cancelEvent)
		{
			bool bResult = false;
			string token = "";

			// These are stored in fields because the Raise methods read the index, and they may
			// fire at any point below.
			m_nListIndex = nListIndex;
			m_sUrl = url;

			DownloadData data = null;
			try {
				this.cancelEvent = cancelEvent;

				// Maybe user clicked cancel
				if (HasUserCancelled()) {
					RaiseProgressChanged(-1,0);
					return;
				}

				// tokenを取りに行く
				// HTMLを取ってくる
				data = DownloadData.Create(url, file);
				RaiseStateChanged(data.DownloadState);
				byte[] downBuffer = new byte[downloadBlockSize];
				long currentPosition = data.StartPoint;
				string strHtml = "";
				bool isCancel = false;
				int readSize;
				// The page is read 1024 bytes at a time and decoded as ASCII, so any non-ASCII
				// byte becomes '?'. The ASCII markers searched for later are unaffected.
				while ( (readSize = data.DownloadStream.Read(downBuffer,0,downloadBlockSize)) > 0) {
					//キャンセル要求を受けたら抜ける
					if(HasUserCancelled())
					{
						isCancel = true;
						break;
					}
					currentPosition += readSize;
					// 読みだしたデータをEncode
					string buff = Encoding.ASCII.GetString(downBuffer,0,readSize);
					strHtml += buff;

					//キャンセル要求を受けたら抜ける
					if(HasUserCancelled())
					{
						isCancel = true;
						break;
					}
				}

				// この時点で一回読み込みが終わっているのでキャンセルしていたら抜ける
				if (isCancel) 
				{
					RaiseProgressChanged(-1,data.FileSize);
					return;
				}
				
			
				try {
					// 終わったらtokenを探す
					string lowHtml = strHtml.ToLower();
					int nVideoIDpos = lowHtml.IndexOf("player2.swf?video_id=");
					if (nVideoIDpos != -1) {
						string tokenpos1 = strHtml.Substring(nVideoIDpos);
						int nTokenPos1 = tokenpos1.IndexOf(");");
						if (nTokenPos1 != -1) {
							tokenpos1 = tokenpos1.Substring(0,nTokenPos1);
							int nTPos = tokenpos1.IndexOf("&t=");
							if (nTPos != -1) {
								string tokenpos2 = tokenpos1.Substring(nTPos+3);
								int nTPos2 = tokenpos2.IndexOf("&");
								if (nTPos2 != -1) {
									token = tokenpos2.Substring(0,nTPos2);
									bResult = true;
								}else {
									nTPos2 = tokenpos2.IndexOf("\"");
									if (nTPos2 != -1) {
										token = tokenpos2.Substring(0,nTPos2);
										bResult = true;
									}
								}
							}
						}
					}
				}catch(Exception e) {
					// A parse exception leaves bResult false, so it is reported below as failure
					// -2.
					System.Console.Write(e.ToString());
				}
			}   
			finally 
			{
				if (data != null)
					data.Close();
			}

			bool isError = false;

			// tokenが見つかったらダウンロードを行う
			if (bResult)
			{
				try 
				{
					if (HasUserCancelled()) {
						RaiseProgressChanged(-1,data.FileSize);
						return;
					}

					string fileurl;
					// The video id is everything after "?v=": "watch?v=abc123" gives "abc123".
					// Without "?v=", no file is fetched and no progress event is raised.
					int nIpos = url.IndexOf("?v=");
					string sVideoId = "";
					if (nIpos != -1) {
						sVideoId = url.Substring(nIpos+3);
						fileurl = string.Format("http://youtube.com/get_video.php?video_id={0}&t={1}",sVideoId,token);
						string strExePath = Application.ExecutablePath;
						string dirPath =  System.IO.Path.GetDirectoryName(strExePath);
						// Files go into a "movie" folder beside the executable, which is created
						// when missing.
						string filepath = dirPath + @"\movie";
						if (!Directory.Exists(filepath)) {
							Directory.CreateDirectory(filepath);
						}
						if (file == "") 
						{
							// The id must resolve to a path inside the movie folder. An id such as
							// "..\x" would leave it, so it throws, and the catch below reports -2.
							string fullDir = Path.GetFullPath(filepath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
							string fullFile = Path.GetFullPath(Path.Combine(fullDir, sVideoId + ".flv"));
							if (!fullFile.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase)) 
							{
								throw new IOException("Invalid video id: " + sVideoId);
							}
							file = filepath + @"\" + sVideoId + ".flv";
						}

						data = DownloadData.Create(fileurl, file);

						// For this pass, the state text is the target file path.
						RaiseStateChanged(file);

						byte[] downBuffer = new byte[s_downloadBlockSize];

						// Before starting the download
						int readSize;

						long currentPosition = data.StartPoint;

						DateTime StartTime = DateTime.Now;
						bool bUserCancelled = false;

						while ( (readSize = data.DownloadStream.Read(downBuffer, 0, downloadBlockSize)) > 0) 
						{

							// User aborted download
							if (HasUserCancelled()) 
							{
								bUserCancelled = true;
								break;
							}

							// For the event
							currentPosition += readSize;
							// Progress is raised at most every 2 seconds, and only when the size
							// is known. The timer restarts after each report.
							TimeSpan timeTakenSoFar = DateTime.Now.Subtract(StartTime);

							// Notify client
							if (data.IsProgressKnown && timeTakenSoFar.TotalSeconds > 2) 
							{
								StartTime = DateTime.Now;
								RaiseProgressChanged(currentPosition, data.FileSize);
							}
							// Save to file
							SaveToFile(downBuffer, readSize, file);

							// User aborted download
							if (HasUserCancelled()) 
							{
								bUserCancelled = true;
								break;
							}
						}
						// Finished without cancel
						if (!HasUserCancelled() && data.IsProgressKnown) 
						{
							if (!bUserCancelled) 
								RaiseProgressChanged(data.FileSize, data.FileSize);
							else	// キャンセル
							{
								RaiseProgressChanged(-1,data.FileSize);

							}
						}

					}
				} 
				catch(Exception e)
				{
					// 何かのエラー
					System.Console.Write(e.ToString());
					isError = true;
				}
				finally
				{
					if (data != null)
						data.Close();
				}
			}
			else
			{
				// tokenが取得できなかったのでエラー
				RaiseProgressChanged(-2,data.FileSize);
			}

			// This is set by any exception in the second pass, including the invalid-id check.
			if (isError)
				RaiseProgressChanged(-2,data.FileSize);


		}
		
		bool HasUserCancelled() 
		{
			// WaitOne with a zero timeout polls the handle without blocking.
			return cancelEvent != null && cancelEvent.WaitOne(0, false);
		}

		// Raise the state change event
		void RaiseStateChanged(string state) 
		{
				if (StateChanged != null) 
					StateChanged(this, new ProgressEvent(state,m_nListIndex));
		}

		// Raise the progress change event
		void RaiseProgressChanged(long current, long target) 
		{
			// Percent is current/target*100, truncated. For example, 512000 of 2048000 gives 25,
			// while the -1 and -2 markers give negative values.
			int progressPercent = (int)(((double) current / (double) target) * 100);
				if (ProgressChanged != null) 
					ProgressChanged(this, new ProgressEvent(progressPercent,current,target,m_nListIndex));
		}

		// Saves the array of bytes to the file
		private void SaveToFile(byte[] buffer, int count, string fileName)
		{
			// The file is opened and closed again for every block.
			FileStream stream = null;
			try 
			{
				// Open file for appending
				stream = File.Open(fileName, FileMode.Append, FileAccess.Write);

				stream.Write(buffer, 0, count);
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
		}
	}

	/// <summary>
	/// Holds the URLs, destination, cancel handle and list index for one download job.
	/// </summary>
	internal class DownloadInst
	{
		private string[] urls;
		private string destination;
		private int m_nIndex;
		private WaitHandle m_CancelEvent;

		public DownloadInst(string[] urls, string destination,WaitHandle CancelEvent, int nIndex)
		{
			this.urls = urls;
			this.destination = destination;
			m_nIndex = nIndex;
			m_CancelEvent = CancelEvent;
		}

		public WaitHandle CancelEvent
		{
			get
			{
				return m_CancelEvent;
			}
		}
		public String[] URLs 
		{
			get 
			{ 
				// Returns a copy, so callers cannot change the job's own array.
				return (string[]) urls.Clone(); 
			}
		}

		public String Destination 
		{
			get 
			{ 
				return destination; 
			}
		}
		public int Index
		{
			get
			{
				return m_nIndex;
			}
		}
	}
}
