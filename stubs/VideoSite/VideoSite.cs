/*
 * Stand-in for the video site, which can't be had here. It is an HTTP proxy bound to 127.0.0.1
 * that answers for the site's hosts itself: the program reaches it through
 * http_proxy=http://127.0.0.1:PORT. Every answer is computed from catalog.tsv beside it (a
 * file_size of 0 marks a video with no file):
 *   /api2_rest  youtube.videos.list_by_tag (tag, page) and youtube.videos.get_details (video_id)
 *   /vi/ID/default.png    a placeholder thumbnail drawn for the video
 *   /watch?v=ID           the watch page, with the player line that holds the download token
 *   /profile?user=NAME    an author's page that links to the author's watch pages
 *   /get_video.php        the video's bytes (video_id, t), honouring Range, at a limited rate
 * Anything else is 404. Each answer waits a latency first, so that a user can watch a search.
 * Start: mono VideoSite.exe [--port N] [--rate BYTES_PER_SECOND] [--latency MILLISECONDS]
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace VideoSite
{
	public class Video
	{
		public string Id, Title, Author, Tags, Description;
		public int LengthSeconds, ViewCount;
		public long FileSize;
	}

	public class VideoSiteServer
	{
		public const int PageSize = 4;
		private ArrayList m_Videos = new ArrayList();
		private int m_nRate;
		private int m_nLatency;
		private string m_sRunSecret = Guid.NewGuid().ToString();
		private TcpListener m_Listener;

		public VideoSiteServer(string sCatalog, int nRate, int nLatency)
		{
			m_nRate = nRate;
			m_nLatency = nLatency;
			string[] lines = File.ReadAllLines(sCatalog, Encoding.UTF8);
			for (int i = 1; i < lines.Length; i++)
			{
				string[] f = lines[i].Split('\t');
				if (f.Length < 8) continue;
				Video v = new Video();
				v.Id = f[0]; v.Title = f[1]; v.Author = f[2]; v.Tags = f[3];
				v.LengthSeconds = int.Parse(f[4]); v.ViewCount = int.Parse(f[5]);
				v.FileSize = long.Parse(f[6]); v.Description = f[7];
				m_Videos.Add(v);
			}
		}

		public static void Main(string[] args)
		{
			int nPort = 8123, nRate = 400 * 1024, nLatency = 250;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port") nPort = int.Parse(args[i + 1]);
				if (args[i] == "--rate") nRate = int.Parse(args[i + 1]);
				if (args[i] == "--latency") nLatency = int.Parse(args[i + 1]);
			}
			VideoSiteServer server = new VideoSiteServer(
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.tsv"), nRate, nLatency);
			Console.WriteLine("VideoSite listening on 127.0.0.1:{0}", server.Start(nPort));
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Listens on the port (0 takes a free one) and returns the port.</summary>
		public int Start(int nPort)
		{
			m_Listener = new TcpListener(IPAddress.Loopback, nPort);
			m_Listener.Start();
			Thread accept = new Thread(new ThreadStart(AcceptLoop));
			accept.IsBackground = true;
			accept.Start();
			return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
		}

		private void AcceptLoop()
		{
			try
			{
				while (true)
				{
					TcpClient client = m_Listener.AcceptTcpClient();
					Thread t = new Thread(new ParameterizedThreadStart(Serve));
					t.IsBackground = true;
					t.Start(client);
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		private void Serve(object o)
		{
			TcpClient client = (TcpClient)o;
			try
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				string sRequestLine = reader.ReadLine();
				if (sRequestLine == null) return;
				string[] request = sRequestLine.Split(' ');
				string sHost = "", sRange = null, line;
				while ((line = reader.ReadLine()) != null && line != "")
				{
					int nColon = line.IndexOf(':');
					if (nColon < 0) continue;
					string sName = line.Substring(0, nColon).Trim().ToLower();
					if (sName == "host") sHost = line.Substring(nColon + 1).Trim();
					if (sName == "range") sRange = line.Substring(nColon + 1).Trim();
				}
				Uri uri = request[1].StartsWith("/") ? new Uri("http://" + sHost + request[1]) : new Uri(request[1]);
				Thread.Sleep(m_nLatency);
				Answer(stream, uri, sRange);
			}
			catch (IOException) { }
			catch (SocketException) { }
			finally
			{
				client.Close();
			}
		}

		private void Answer(Stream stream, Uri uri, string sRange)
		{
			NameValueCollection q = HttpUtility.ParseQueryString(uri.Query, Encoding.UTF8);
			string sPath = uri.AbsolutePath;
			Video v = Find(sPath.StartsWith("/vi/") ? sPath.Split('/')[2] : (q["v"] ?? q["video_id"]));
			byte[] profile = sPath == "/profile" ? ProfilePage(q["user"]) : null;
			if (uri.Host != "youtube.com" && !uri.Host.EndsWith(".youtube.com"))
			{
				Send(stream, 404, "text/plain", Encoding.ASCII.GetBytes("not found"), null);
			}
			else if (sPath == "/api2_rest" && q["method"] == "youtube.videos.list_by_tag")
			{
				Send(stream, 200, "text/xml; charset=utf-8", ListByTag(q["tag"], q["page"]), null);
			}
			else if (sPath == "/api2_rest" && q["method"] == "youtube.videos.get_details")
			{
				Send(stream, 200, "text/xml; charset=utf-8", Details(v), null);
			}
			else if (sPath.StartsWith("/vi/") && sPath.EndsWith("/default.png") && v != null)
			{
				Send(stream, 200, "image/png", Thumbnail(v), null);
			}
			else if (sPath == "/watch" && v != null)
			{
				Send(stream, 200, "text/html; charset=utf-8", WatchPage(v), null);
			}
			else if (profile != null)
			{
				Send(stream, 200, "text/html; charset=utf-8", profile, null);
			}
			else if (sPath == "/get_video.php" && v != null && v.FileSize > 0)
			{
				if (q["t"] != Token(v))
					Send(stream, 403, "text/plain", Encoding.ASCII.GetBytes("forbidden"), null);
				else
					SendVideo(stream, v, sRange);
			}
			else
			{
				Send(stream, 404, "text/plain", Encoding.ASCII.GetBytes("not found"), null);
			}
		}

		private Video Find(string sId)
		{
			foreach (Video v in m_Videos)
			{
				if (v.Id == sId) return v;
			}
			return null;
		}

		public string Token(Video v)
		{
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(m_sRunSecret + "/" + v.Id));
			return BitConverter.ToString(hash, 0, 8).Replace("-", "");
		}

		private static string WatchUrl(Video v)
		{
			return "http://www.youtube.com/watch?v=" + v.Id;
		}

		private byte[] ListByTag(string sTag, string sPage)
		{
			ArrayList found = new ArrayList();
			foreach (Video v in m_Videos)
			{
				foreach (string t in v.Tags.Split(' '))
				{
					if (sTag != null && string.Compare(t, sTag, true) == 0)
					{
						found.Add(v);
						break;
					}
				}
			}
			int nPage = 1;
			int.TryParse(sPage, out nPage);
			return Xml(delegate(XmlWriter w)
			{
				w.WriteStartElement("video_list");
				for (int i = (nPage - 1) * PageSize; i >= 0 && i < nPage * PageSize && i < found.Count; i++)
				{
					Video v = (Video)found[i];
					w.WriteStartElement("video");
					w.WriteElementString("author", v.Author);
					w.WriteElementString("id", v.Id);
					WriteCommon(w, v);
					w.WriteElementString("url", WatchUrl(v));
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}, "ok");
		}

		private byte[] Details(Video v)
		{
			if (v == null)
			{
				return Xml(delegate(XmlWriter w)
				{
					w.WriteStartElement("error");
					w.WriteElementString("code", "6");
					w.WriteElementString("description", "No video was found.");
					w.WriteEndElement();
				}, "fail");
			}
			return Xml(delegate(XmlWriter w)
			{
				w.WriteStartElement("video_details");
				w.WriteElementString("author", v.Author);
				WriteCommon(w, v);
				w.WriteEndElement();
			}, "ok");
		}

		private static void WriteCommon(XmlWriter w, Video v)
		{
			w.WriteElementString("title", v.Title);
			w.WriteElementString("length_seconds", v.LengthSeconds.ToString());
			w.WriteElementString("view_count", v.ViewCount.ToString());
			w.WriteElementString("description", v.Description);
			w.WriteElementString("tags", v.Tags);
			w.WriteElementString("thumbnail_url", "http://img.youtube.com/vi/" + v.Id + "/default.png");
		}

		private delegate void XmlBody(XmlWriter w);

		private static byte[] Xml(XmlBody body, string sStatus)
		{
			MemoryStream ms = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter w = XmlWriter.Create(ms, settings))
			{
				w.WriteStartElement("ut_response");
				w.WriteAttributeString("status", sStatus);
				body(w);
				w.WriteEndElement();
			}
			return ms.ToArray();
		}

		private static byte[] Thumbnail(Video v)
		{
			int nHash = v.Id.GetHashCode() & 0xffffff;
			using (Bitmap bmp = new Bitmap(120, 90))
			using (Graphics g = Graphics.FromImage(bmp))
			using (Font font = new Font(FontFamily.GenericSansSerif, 12))
			{
				g.Clear(Color.FromArgb(nHash >> 16 & 0xff, nHash >> 8 & 0xff, nHash & 0xff));
				g.FillEllipse(Brushes.White, 35, 20, 50, 50);
				g.DrawString(v.Id, font, Brushes.Black, 4, 70);
				MemoryStream ms = new MemoryStream();
				bmp.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}

		private byte[] WatchPage(Video v)
		{
			string e = HttpUtility.HtmlEncode(v.Title);
			StringBuilder sb = new StringBuilder();
			sb.Append("<html><head><meta charset=\"utf-8\"><title>" + e + "</title></head><body>\n");
			sb.Append("<h1>" + e + "</h1>\n<div id=\"playerDiv\"></div>\n");
			if (v.FileSize > 0)
			{
				sb.AppendFormat("<script type=\"text/javascript\">\nvar fo = new SWFObject(\"/player2.swf?video_id={0}&l={1}&t={2}\", \"movie_player\", \"450\", \"370\", 7);\nfo.write(\"playerDiv\");\n</script>\n",
					v.Id, v.LengthSeconds, Token(v));
			}
			sb.Append("<p>" + HttpUtility.HtmlEncode(v.Description) + "</p>\n");
			sb.Append("<p><a href=\"/profile?user=" + HttpUtility.UrlEncode(v.Author) + "\">" + HttpUtility.HtmlEncode(v.Author) + "</a></p>\n</body></html>\n");
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		private byte[] ProfilePage(string sUser)
		{
			StringBuilder sb = new StringBuilder();
			foreach (Video v in m_Videos)
			{
				if (v.Author == sUser)
				{
					sb.Append("<li><a href=\"/watch?v=" + v.Id + "\">" + HttpUtility.HtmlEncode(v.Title) + "</a></li>\n");
				}
			}
			if (sb.Length == 0) return null;
			string e = HttpUtility.HtmlEncode(sUser);
			return Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"><title>" + e + "</title></head><body>\n<h1>" + e + "</h1>\n<ul>\n" + sb +
				"</ul>\n<p><a name=\"contact\"></a><a href=\"mailto:" + e + "@example.org\">mail</a> | <a href=\"http://www.example.org/blog/" + e + "\">blog</a></p>\n</body></html>\n");
		}

		/// <summary>The video's bytes are a function of its id and of the position.</summary>
		public static byte VideoByte(Video v, long nPos)
		{
			if (nPos < 3) return (byte)"FLV"[(int)nPos];
			return (byte)((nPos * 31 + v.Id.Length * 7 + v.Id[v.Id.Length - 1]) & 0xff);
		}

		private void SendVideo(Stream stream, Video v, string sRange)
		{
			long nStart = 0;
			// Only the start of a Range is read. bytes=100-199 still gets everything from byte 100
			// to the file's end. A suffix range such as bytes=-500, whose dash sits at index 6, is
			// not matched and gets the whole file with 200. A server that keeps to HTTP's range
			// rules sends just the bytes asked for in both cases.
			if (sRange != null && sRange.StartsWith("bytes=") && sRange.IndexOf('-') > 6)
			{
				nStart = long.Parse(sRange.Substring(6, sRange.IndexOf('-') - 6));
				if (nStart >= v.FileSize)
				{
					Send(stream, 416, "text/plain", new byte[0], "Content-Range: bytes */" + v.FileSize + "\r\n");
					return;
				}
			}
			string sExtra = nStart > 0 ? string.Format("Content-Range: bytes {0}-{1}/{2}\r\n", nStart, v.FileSize - 1, v.FileSize) : null;
			Head(stream, nStart > 0 ? 206 : 200, "video/x-flv", v.FileSize - nStart, sExtra);
			byte[] buffer = new byte[8192];
			DateTime start = DateTime.Now;
			long nSent = 0;
			for (long nPos = nStart; nPos < v.FileSize; )
			{
				int n = (int)Math.Min(buffer.Length, v.FileSize - nPos);
				for (int i = 0; i < n; i++) buffer[i] = VideoByte(v, nPos + i);
				stream.Write(buffer, 0, n);
				nPos += n;
				nSent += n;
				double dAhead = (double)nSent / m_nRate - (DateTime.Now - start).TotalSeconds;
				if (dAhead > 0) Thread.Sleep((int)(dAhead * 1000));
			}
		}

		private static void Head(Stream stream, int nStatus, string sType, long nLength, string sExtra)
		{
			string sReason = nStatus == 200 ? "OK" : nStatus == 206 ? "Partial Content" : nStatus == 403 ? "Forbidden" :
				nStatus == 416 ? "Requested Range Not Satisfiable" : "Not Found";
			byte[] head = Encoding.ASCII.GetBytes(string.Format(
				"HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\n{4}Connection: close\r\n\r\n",
				nStatus, sReason, sType, nLength, sExtra));
			stream.Write(head, 0, head.Length);
		}

		private static void Send(Stream stream, int nStatus, string sType, byte[] body, string sExtra)
		{
			Head(stream, nStatus, sType, body.Length, sExtra);
			stream.Write(body, 0, body.Length);
		}
	}
}
