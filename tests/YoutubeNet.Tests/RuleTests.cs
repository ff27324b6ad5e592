/*
 * The rules that the jobs rest on: resuming a download, keeping a progress bar in its cell, and
 * quoting a CSV field.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace YoutubeNet.Tests
{
	public class RuleTests
	{
		[Fact]
		public void DownloadData_ResumesAtFileEndKnowsWholeFileAndPassesOnRefusal()
		{
			VideoSite.Video video = new VideoSite.Video();
			video.Id = "cat009";
			string sUrl = "http://youtube.com/get_video.php?video_id=cat009&t=" + Site.Server.Token(video);
			string sFile = Path.GetTempFileName();
			File.WriteAllBytes(sFile, new byte[1000]);

			DownloadData data = DownloadData.Create(sUrl, sFile);
			// Create resumes at the existing file's length, so a 1000-byte file gives a start
			// point of 1000, while FileSize still reports the whole 1,100,000 bytes rather than
			// the 1,099,000 left to fetch.
			Assert.Equal(1000, data.StartPoint);
			Assert.Equal(1100000, data.FileSize);
			Assert.True(data.IsProgressKnown);
			Assert.Contains("1000", data.DownloadState);
			// The first byte read must be the video's byte at offset 1000, which proves the stream
			// starts at the resume point and not at zero.
			Assert.Equal(VideoSite.VideoSiteServer.VideoByte(video, 1000), data.DownloadStream.ReadByte());
			data.Close();

			// A file that already holds every byte leaves nothing to fetch, so the stream is at
			// its end at once and ReadByte returns -1.
			File.WriteAllBytes(sFile, new byte[1100000]);
			data = DownloadData.Create(sUrl, sFile);
			Assert.Equal(1100000, data.FileSize);
			Assert.Equal(-1, data.DownloadStream.ReadByte());
			data.Close();

			// Appending a character to the token makes the server refuse; Create must let the
			// WebException with its 403 response reach the caller.
			WebException refused = Assert.Throws<WebException>(() => DownloadData.Create(sUrl + "0", ""));
			Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
			File.Delete(sFile);
		}

		[Fact]
		public void ListViewEx_KeepsControlInItsCellWhenScrolledOrResized()
		{
			using (App app = new App())
			{
				ListViewEx list = app.Get<ListViewEx>("lstDownload");
				ProgressBar[] bars = new ProgressBar[20];
				for (int i = 0; i < bars.Length; i++)
				{
					list.Items.Add(new ListViewItem(new string[] { "t" + i, "", "", "", "" }));
					bars[i] = new ProgressBar();
					list.AddEmbeddedControl(bars[i], 3, i);
				}
				// Scrolling to item 15 pushes row 0 above the client area, and widening column 0
				// shifts column 3, so each bar must move with its cell.
				list.Items[15].EnsureVisible();
				list.Columns[0].Width += 40;
				// The bars are repositioned only once pending window messages are handled, hence
				// the pump before checking bounds.
				App.Pump(200);

				Assert.True(bars[0].Bottom <= 0);
				Assert.True(bars[15].Visible);
				Assert.True(list.Items[15].SubItems[3].Bounds.Contains(bars[15].Bounds));
				list.Items[0].EnsureVisible();
				App.Pump(200);
				Assert.True(list.Items[0].SubItems[3].Bounds.Contains(bars[0].Bounds));
				Assert.True(App.BarsOnTop(list, bars), "a bar scrolled back lies under the list's header or item area");
				Assert.Same(bars[15], list.GetEmbeddedControl(3, 15));
				// Removal must both drop the cell's mapping and take the bar out of the list's
				// child controls.
				list.RemoveEmbeddedControl(bars[15]);
				Assert.Null(list.GetEmbeddedControl(3, 15));
				Assert.DoesNotContain(bars[15], list.Controls.Cast<Control>());
			}
		}

		[Fact]
		public void Csv_QuotesFieldsThatNeedItAndDoublesQuotes()
		{
			using (App app = new App())
			{
				// MakeCsv is reached by name through the app; a field is wrapped in quotes when it
				// holds a comma, quote, newline, leading space or trailing tab, and inner quotes
				// are doubled.
				Assert.Equal("plain", app.Call("MakeCsv", "plain"));
				Assert.Equal("1234", app.Call("MakeCsv", 1234));
				Assert.Equal("\"a,b\"", app.Call("MakeCsv", "a,b"));
				Assert.Equal("\"say \"\"hi\"\"\"", app.Call("MakeCsv", "say \"hi\""));
				Assert.Equal("\"two\nlines\"", app.Call("MakeCsv", "two\nlines"));
				Assert.Equal("\" padded\"", app.Call("MakeCsv", " padded"));
				Assert.Equal("\"tab\t\"", app.Call("MakeCsv", "tab\t"));
			}
		}
	}
}
