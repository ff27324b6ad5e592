/*
 * Opens one HTTP download for Downloader. Where the target file already exists, the request asks
 * only for what follows its end (a Range header), so the download resumes there; a server that
 * answers that the range lies past the end means the file is already whole. A server's refusal
 * comes out of Create as a WebException.
 */
using System;
using System.IO;
using System.Net;

namespace YoutubeNet
{
	/// <summary>
	/// ダウンロード1件分のHTTP応答
	/// </summary>
	public class DownloadData
	{
		private WebResponse response;
		private Stream stream;
		private long size;
		private long start;

		public static DownloadData Create(string url, string file)
		{
			DownloadData data = new DownloadData();
			if (file != "" && File.Exists(file))
			{
				data.start = new FileInfo(file).Length;
			}

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			if (data.start > 0)
			{
				req.AddRange(data.start);
			}
			try
			{
				data.response = req.GetResponse();
			}
			catch (WebException e)
			{
				HttpWebResponse errorResponse = e.Response as HttpWebResponse;
				if (data.start == 0 || errorResponse == null ||
					errorResponse.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
				{
					throw;
				}
				// 既にファイルは揃っている
				errorResponse.Close();
				data.stream = Stream.Null;
				data.size = data.start;
				return data;
			}
			data.stream = data.response.GetResponseStream();
			if (data.response.ContentLength >= 0)
			{
				data.size = data.start + data.response.ContentLength;
			}
			else
			{
				data.size = -1;
			}
			return data;
		}

		public Stream DownloadStream
		{
			get { return stream; }
		}

		/// <summary>
		/// The whole size: the part already on disk plus the length that the response announces,
		/// or -1 where it announces none.
		/// </summary>
		public long FileSize
		{
			get { return size; }
		}

		public long StartPoint
		{
			get { return start; }
		}

		public bool IsProgressKnown
		{
			get { return size > -1; }
		}

		public string DownloadState
		{
			get
			{
				if (start > 0)
				{
					return string.Format("再開 ({0}バイトから)", start);
				}
				return "新規";
			}
		}

		public void Close()
		{
			if (response != null)
			{
				response.Close();
			}
		}
	}
}
