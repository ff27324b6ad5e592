/*
 * One test for each job of the program, run through the main form against the video site's
 * stand-in.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace YoutubeNet.Tests
{
	public class JobTests
	{
		/// <summary>
		/// Texts of one column, row by row in the list's current order; column 0 is the item's own
		/// text, since SubItems[0] is the item.
		/// </summary>
		private static string[] Column(ListView list, int nColumn)
		{
			return list.Items.Cast<ListViewItem>().Select(i => i.SubItems[nColumn].Text).ToArray();
		}

		/// <summary>
		/// Where downloads are looked for: a movie folder beside the executable, one file per video
		/// id with the .flv extension.
		/// </summary>
		private static string MovieFile(string sId)
		{
			return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "movie", sId + ".flv");
		}

		[Fact]
		public void Start_OpensMainWindowWithItsParts()
		{
			using (App app = new App())
			{
				Assert.Equal("Youtube検索", app.Form.Text);
				Assert.True(app.Get<TextBox>("txtWord").Visible);
				Assert.Equal("動画検索", app.Get<Button>("btnSearch").Text);
				Assert.Equal(new[] { "縮小版", "詳細", "一覧" },
					app.Get<TabControl>("tabSelect").TabPages.Cast<TabPage>().Select(p => p.Text));
				ListViewEx downloads = app.Get<ListViewEx>("lstDownload");
				Assert.True(downloads.Visible);
				Assert.Equal(new[] { "タイトル", "ファイル名", "進行状況", "到達度", "URL" },
					downloads.Columns.Cast<ColumnHeader>().Select(c => c.Text));
				// The splitter's ControlToHide is the download list itself, the control that the
				// splitter test folds and resizes.
				Assert.Same(downloads, app.Get<SplitterEx>("splBottom").ControlToHide);
			}
		}

		[Fact]
		public void TagSearch_FillsAllThreeTabsAcrossPages()
		{
			using (App app = new App())
			{
				app.Search("cats");
				string sLastPage = "";
				// Each poll reads the dialog's first label while it is open, so sLastPage ends
				// holding the last page text shown before the search closed the dialog.
				App.WaitUntil(delegate
				{
					Message dialog = app.Get<Message>("m_frmMessage");
					if (dialog != null) sLastPage = dialog.Controls.OfType<Label>().First().Text;
					return app.Get<Button>("btnSearch").Enabled;
				}, "the search ends");

				// The site's PageSize is 4, so the ten videos tagged cats come as pages of 4, 4
				// and 2, and the last page named is the third.
				Assert.Contains("3ページ目", sLastPage);
				Assert.Null(app.Get<Message>("m_frmMessage"));
				// One image per found video; below, the ten icons of the list each point at a
				// different index from 0 to 9.
				Assert.Equal(10, app.Get<ImageList>("ThumbImageList").Images.Count);
				Assert.Equal(10, app.Get<ListView>("lstView").Items.Count);
				ListViewItem row = app.Get<ListView>("lstDetail").Items.Cast<ListViewItem>().Single(i => i.Text == "Cat vs. cucumber");
				// Detail columns are title, length as mm:ss (42 seconds gives 00:42), view count,
				// watch URL, tags and description, with the description's quotes and comma kept as
				// they are.
				Assert.Equal(new[] { "Cat vs. cucumber", "00:42", "1203948", "http://www.youtube.com/watch?v=cat003", "cats funny",
					"The classic \"cucumber, surprise\" clip, with sound." }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
				Assert.Equal(10, ((System.Collections.ArrayList)typeof(ThumbnailControl).GetField("images", App.Private)
					.GetValue(app.Get<ThumbnailControl>("lstThumb"))).Count);
				Assert.Equal(Enumerable.Range(0, 10), app.Get<ListView>("lstView").Items.Cast<ListViewItem>().Select(i => i.ImageIndex).OrderBy(n => n));
				// The small icons are drawn once their tab shows.
				app.Get<TabControl>("tabSelect").SelectedIndex = 2;
				App.Pump(300);
				Assert.False(app.Form.IsDisposed);
			}
		}

		[Fact]
		public void TagSearch_EmptyWordShowsMessageAndSearchesNothingAndFailedReadEndsSearch()
		{
			using (App app = new App())
			{
				string sShown = null;
				// Closes the message box that the empty word opens, keeping its text from the
				// dialog's private msgbox_text field.
				App.Answer(f =>
				{
					sShown = (string)f.GetType().GetField("msgbox_text", App.Private).GetValue(f);
					f.Close();
				});
				app.Search("");
				Assert.Equal("検索語句を入力してください", sShown);
				// No search thread exists and the button stays enabled, so nothing was searched.
				Assert.Null(app.Get<YoutubeThread>("m_Thread"));
				Assert.True(app.Get<Button>("btnSearch").Enabled);

				// A read that fails (here no proxy answers) ends the search; the program goes on. The
				// test host outlives a thread's unhandled failure, so the test reads what the search
				// printed as it handled it.
				StringWriter printed = new StringWriter();
				TextWriter console = Console.Out;
				IWebProxy proxy = WebRequest.DefaultWebProxy;
				Console.SetOut(printed);
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
				try
				{
					app.SearchAndWait("cats");
				}
				finally
				{
					WebRequest.DefaultWebProxy = proxy;
					Console.SetOut(console);
				}
				// The search printed the WebException as it handled it; the list stays empty and
				// the progress dialog is gone.
				Assert.Contains("WebException", printed.ToString());
				Assert.Empty(app.Get<ListView>("lstDetail").Items);
				Assert.Null(app.Get<Message>("m_frmMessage"));
			}
		}

		[Fact]
		public void CancelSearch_ClosesDialogAndKeepsWhatCame()
		{
			// The test host outlives a thread's unhandled exception, as the program does not: the
			// search must handle the abort itself, and it prints what it handled.
			StringWriter printed = new StringWriter();
			// Output is captured from before the form opens until after it is disposed, so
			// anything printed while the form closes is caught too.
			TextWriter console = Console.Out;
			Console.SetOut(printed);
			using (App app = new App())
			{
				app.Search("cats");
				ListView detail = app.Get<ListView>("lstDetail");
				// The first page holds four videos: the search is then reading the second page.
				App.WaitUntil(() => detail.Items.Count == 4, "the first page arrives");
				// Presses キャンセル on the progress dialog while the second page is being read.
				app.Get<Message>("m_frmMessage").Controls.OfType<Button>().Single(b => b.Text == "キャンセル").PerformClick();
				App.WaitUntil(() => app.Get<Button>("btnSearch").Enabled, "the search ends");
				App.Pump(500);

				Assert.Null(app.Get<Message>("m_frmMessage"));
				// The four videos of the first page stay; the second page never arrives.
				Assert.Equal(4, detail.Items.Count);
				Assert.False(app.Form.IsDisposed);
			}
			Console.SetOut(console);
			Assert.Contains("Thread was being aborted", printed.ToString());
		}

		[Fact]
		public void UrlSearch_AddsWatchPageVideoOrLinkedVideosAndNothingForUnknown()
		{
			using (App app = new App())
			{
				ListView detail = app.Get<ListView>("lstDetail");
				// A watch URL fills the list with just that one video.
				app.SearchAndWait("http://www.youtube.com/watch?v=cat003");
				Assert.Equal(new[] { "Cat vs. cucumber" }, Column(detail, 0));
				Assert.Equal("00:42", detail.Items[0].SubItems[1].Text);

				// The profile page links to watch?v=ID relatively; the mshtml stub resolves each
				// href against the page's address, giving these absolute URLs. The page's mailto
				// and blog links add no row.
				app.SearchAndWait("http://www.youtube.com/profile?user=pianoman");
				Assert.Equal(new[] { "http://www.youtube.com/watch?v=cat006", "http://www.youtube.com/watch?v=mus001",
					"http://www.youtube.com/watch?v=mus003" }, Column(detail, 3));

				// The site answers 404 for an id it lacks, and the list ends up empty.
				app.SearchAndWait("http://www.youtube.com/watch?v=nosuch");
				Assert.Empty(detail.Items);
			}
		}

		[Fact]
		public void Sort_ColumnClickSortsAndSecondClickReverses()
		{
			using (App app = new App())
			{
				app.SearchAndWait("cats");
				ListView detail = app.Get<ListView>("lstDetail");
				app.ShowTab(1);
				// Column 2 of the detail list holds view counts; the first click sorts them as
				// numbers, ascending.
				App.Raise(detail, "OnColumnClick", new ColumnClickEventArgs(2));
				int[] views = Column(detail, 2).Select(int.Parse).ToArray();
				Assert.Equal(views.OrderBy(n => n), views);
				App.Raise(detail, "OnColumnClick", new ColumnClickEventArgs(2));
				// A second click on the same column gives the reverse of the first order.
				Assert.Equal(views.Reverse(), Column(detail, 2).Select(int.Parse));

				ListView icons = app.Get<ListView>("lstView");
				app.ShowTab(2);
				App.Raise(icons, "OnColumnClick", new ColumnClickEventArgs(1));
				// In the icon list, column 1 sorts as plain ordinal text.
				Assert.Equal(Column(icons, 1).OrderBy(s => s, StringComparer.Ordinal), Column(icons, 1));
			}
		}

		[Fact]
		public void OpenVideo_ClickFramesTileAndDoubleClickOpensItsUrl()
		{
			// Set before the form starts, so every URL the program opens goes to the script and is
			// appended to sOpened, one line each.
			string sOpened = App.FakeUrlOpener();
			using (App app = new App())
			{
				app.SearchAndWait("http://www.youtube.com/watch?v=cat009");
				ThumbnailControl grid = app.Get<ThumbnailControl>("lstThumb");
				// One left click at (20,20) lands on the first tile and selects it.
				App.Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));
				Assert.Equal(0, grid.SelectedIndex);
				// A click count of 2 is the double-click that opens the tile's video, the first of
				// the two URLs expected.
				App.Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 2, 20, 20, 0));

				ListView icons = app.Get<ListView>("lstView");
				app.ShowTab(2);
				icons.Items[0].Selected = true;
				// The icon list's double-click opens the same video again; both lines are awaited,
				// since the opener runs as a separate process.
				App.Raise(icons, "OnDoubleClick", EventArgs.Empty);
				App.WaitUntil(() => File.Exists(sOpened) && File.ReadAllLines(sOpened).Length == 2, "the URL opener runs twice");
				Assert.Equal(new[] { "http://www.youtube.com/watch?v=cat009", "http://www.youtube.com/watch?v=cat009" },
					File.ReadAllLines(sOpened));
			}
		}

		[Fact]
		public void QueueDownload_AddsWaitingRowsWithProgressBarsInTheirCells()
		{
			string[] ids = { "cat004", "cat008", "cat002" };
			foreach (string sId in ids)
			{
				// A file left from an earlier run would be resumed, or, if whole, answered 416 by
				// the site and taken by DownloadData as already complete, so the files are deleted
				// first.
				File.Delete(MovieFile(sId));
			}
			using (App app = new App())
			{
				ThumbnailControl grid = app.Get<ThumbnailControl>("lstThumb");
				foreach (string sId in ids)
				{
					app.SearchAndWait("http://www.youtube.com/watch?v=" + sId);
					App.Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));
					// Each add passes the grid as the menu's source control, so the download takes
					// the grid's selected tile.
					app.AddDownload(grid);
				}

				ListViewEx downloads = app.Get<ListViewEx>("lstDownload");
				// Checked at once, the third row still waits: it has no file name, no progress
				// text yet, and its URL sits in the last column.
				Assert.Equal(new[] { "子猫のおひるね", "", "待機", "", "http://www.youtube.com/watch?v=cat002" },
					downloads.Items[2].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
				// Each row has a ProgressBar embedded in column 3.
				ProgressBar[] bars = Enumerable.Range(0, 3)
					.Select(i => Assert.IsType<ProgressBar>(downloads.GetEmbeddedControl(3, i))).ToArray();
				// Gives ListViewEx's 50 ms timer about six passes to place the bars.
				App.Pump(300);
				for (int i = 0; i < 3; i++)
				{
					// Placement shrinks the cell by one pixel on each side, so each bar lies
					// wholly inside its cell.
					Assert.True(downloads.Items[i].SubItems[3].Bounds.Contains(bars[i].Bounds));
					Assert.True(bars[i].Visible);
				}
				Assert.True(App.BarsOnTop(downloads, bars), "a bar lies under the list's header or item area");
				// Waits for all three to finish, so no download runs on into the next test.
				App.WaitUntil(() => Column(downloads, 2).All(s => s == "完了"), "the downloads end");
			}
		}

		[Fact]
		public void Download_SavesMovieFileAndShowsErrorForVideoWithoutFile()
		{
			// Deleted so the download starts at byte 0 and all 1,200,000 bytes checked below come
			// from this run.
			File.Delete(MovieFile("cat003"));
			using (App app = new App())
			{
				app.SearchAndWait("http://www.youtube.com/watch?v=cat003");
				ListView detail = app.Get<ListView>("lstDetail");
				app.ShowTab(1);
				detail.Items[0].Selected = true;
				app.AddDownload(detail);
				// The second row, mus001, must end in the error state while the first completes;
				// both are awaited together.
				app.SearchAndWait("http://www.youtube.com/watch?v=mus001");
				ListView icons = app.Get<ListView>("lstView");
				app.ShowTab(2);
				icons.Items[0].Selected = true;
				app.AddDownload(icons);

				ListViewEx downloads = app.Get<ListViewEx>("lstDownload");
				App.WaitUntil(() => downloads.Items[0].SubItems[2].Text == "完了" && downloads.Items[1].SubItems[2].Text == "エラー発生",
					"both downloads end");
				Assert.EndsWith("cat003.flv", downloads.Items[0].SubItems[1].Text);
				Assert.Equal(1200000, new FileInfo(MovieFile("cat003")).Length);
				// A finished row no longer has its bar.
				Assert.Null(downloads.GetEmbeddedControl(3, 0));
				Assert.False(File.Exists(MovieFile("mus001")));
			}
		}

		[Fact]
		public void CancelDownload_RowShowsCancelAndCancelledWaitingRowNeverStarts()
		{
			string[] ids = { "cat010", "cat008", "mus002" };
			foreach (string sId in ids)
			{
				File.Delete(MovieFile(sId));
			}
			using (App app = new App())
			{
				// sakura's profile lists the three videos; each is picked by the id at the end of
				// its row's Tag.
				app.SearchAndWait("http://www.youtube.com/profile?user=sakura");
				ListView detail = app.Get<ListView>("lstDetail");
				app.ShowTab(1);
				// cat010 and cat008 download; mus002 waits behind them.
				foreach (string sId in ids)
				{
					foreach (ListViewItem item in detail.Items) item.Selected = item.Tag.ToString().EndsWith(sId);
					app.AddDownload(detail);
				}

				ListViewEx downloads = app.Get<ListViewEx>("lstDownload");
				Action<int> cancel = delegate(int nRow)
				{
					foreach (ListViewItem item in downloads.Items) item.Selected = item.Index == nRow;
					app.Get<MenuItem>("menuCancel").PerformClick();
				};
				// cat010 is 4,800,000 bytes; at the harness's 1 MB a second it takes about five
				// seconds, so the cancels below land mid-download.
				App.WaitUntil(() => downloads.Items[0].SubItems[2].Text.Contains("/4800000"), "the download reports progress");
				Assert.True(((ProgressBar)downloads.GetEmbeddedControl(3, 0)).Value > 0);
				Assert.Equal("待機", downloads.Items[2].SubItems[2].Text);
				// Cancelling the waiting third row marks it at once and drops its bar.
				cancel(2);
				Assert.Equal("キャンセル", downloads.Items[2].SubItems[2].Text);
				Assert.Null(downloads.GetEmbeddedControl(3, 2));
				cancel(0);
				cancel(1);
				App.WaitUntil(() => Column(downloads, 2).All(s => s == "キャンセル"), "the rows show the cancel");
				// Time enough for a freed slot to have started the cancelled row, had cancelling
				// not held it back.
				App.Pump(1500);
				Assert.Equal("キャンセル", downloads.Items[2].SubItems[2].Text);
				Assert.False(File.Exists(MovieFile("mus002")));
				// The partial file stays: some bytes of cat010, but fewer than its size.
				Assert.InRange(new FileInfo(MovieFile("cat010")).Length, 1, 4799999);
			}
		}

		[Fact]
		public void Export_SavesVideoListAndFinishedDownloadsAsShiftJisCsv()
		{
			File.Delete(MovieFile("cat007"));
			string sDir = Path.Combine(Path.GetTempPath(), "export" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			Encoding sjis = Encoding.GetEncoding("Shift_JIS");
			using (App app = new App())
			{
				MenuItem export = app.Get<MenuItem>("menuExport");
				// OnPopup sets which export entries are enabled; with nothing found and nothing
				// downloaded, both are off.
				App.Raise(export, "OnPopup", EventArgs.Empty);
				Assert.False(app.Get<MenuItem>("menuMovie").Enabled);
				Assert.False(app.Get<MenuItem>("menuDownloadList").Enabled);

				app.SearchAndWait("funny");
				App.Raise(export, "OnPopup", EventArgs.Empty);
				Assert.True(app.Get<MenuItem>("menuMovie").Enabled);
				Assert.False(app.Get<MenuItem>("menuDownloadList").Enabled);
				// The answer is set up before the click, because the click blocks in the modal
				// save dialog until the timer answers it.
				App.Answer(App.SaveAs(Path.Combine(sDir, "videos.csv")));
				app.Get<MenuItem>("menuMovieCsv").PerformClick();
				string[] videos = File.ReadAllLines(Path.Combine(sDir, "videos.csv"), sjis);
				Assert.Equal("タイトル,URL,長さ,Tags,説明,投稿者,閲覧数,サムネイル", videos[0]);
				// A header plus six rows: six videos carry the tag funny.
				Assert.Equal(7, videos.Length);
				// A field holding a quote or comma is wrapped in quotes with its quotes doubled;
				// length is written as plain seconds, 42, not 00:42.
				Assert.Contains("Cat vs. cucumber,http://www.youtube.com/watch?v=cat003,42,cats funny,\"The classic \"\"cucumber, surprise\"\" clip, with sound.\",tora,1203948,http://img.youtube.com/vi/cat003/default.png", videos);

				ListView detail = app.Get<ListView>("lstDetail");
				app.ShowTab(1);
				detail.Items.Cast<ListViewItem>().Single(i => i.Text == "Grumpy cat Monday").Selected = true;
				app.AddDownload(detail);
				ListViewEx downloads = app.Get<ListViewEx>("lstDownload");
				App.WaitUntil(() => downloads.Items[0].SubItems[2].Text == "完了", "the download ends");
				App.Raise(export, "OnPopup", EventArgs.Empty);
				Assert.True(app.Get<MenuItem>("menuDownloadList").Enabled);
				App.Answer(App.SaveAs(Path.Combine(sDir, "downloads.csv")));
				app.Get<MenuItem>("menuDownloadCsv").PerformClick();
				// The download list adds the size after the URL: 900000 bytes for cat007.
				Assert.Equal(new[] { "タイトル,URL,サイズ,長さ,Tags,説明,投稿者,閲覧数,サムネイル",
					"Grumpy cat Monday,http://www.youtube.com/watch?v=cat007,900000,31,cats funny,Nobody likes Mondays.,tora,7021,http://img.youtube.com/vi/cat007/default.png" },
					File.ReadAllLines(Path.Combine(sDir, "downloads.csv"), sjis));
			}
		}

		[Fact]
		public void Help_MenuEntriesOpenTheirPages()
		{
			string sOpened = App.FakeUrlOpener();
			using (App app = new App())
			{
				// Two opens: the help page, then the home page.
				app.Get<MenuItem>("menuHelp").PerformClick();
				app.Get<MenuItem>("menuHomePage").PerformClick();
				App.WaitUntil(() => File.Exists(sOpened) && File.ReadAllLines(sOpened).Length == 2, "the URL opener runs twice");
				// Sorted by length because the two opener processes may append in either order;
				// the help URL is the longer one.
				Assert.Equal(new[] { "http://videotool.example/help.html", "http://videotool.example/" },
					File.ReadAllLines(sOpened).OrderByDescending(s => s.Length));
			}
		}

		[Fact]
		public void Splitter_ClickCollapsesAndRestoresDownloadListAndDragResizesIt()
		{
			using (App app = new App())
			{
				SplitterEx splitter = app.Get<SplitterEx>("splBottom");
				ListViewEx downloads = app.Get<ListViewEx>("lstDownload");
				int nHeight = downloads.Height;
				// A point 4 pixels down inside the splitter. Pressing and releasing at the same
				// point stays within half the drag size, so it counts as a click and toggles the
				// list.
				MouseEventArgs at = new MouseEventArgs(MouseButtons.Left, 1, 300, 4, 0);
				App.Raise(splitter, "OnMouseDown", at);
				App.Raise(splitter, "OnMouseUp", at);
				App.Pump(100);
				Assert.False(downloads.Visible);
				App.Raise(splitter, "OnMouseDown", at);
				App.Raise(splitter, "OnMouseUp", at);
				App.Pump(100);
				Assert.True(downloads.Visible);
				// The list comes back at its earlier height.
				Assert.Equal(nHeight, downloads.Height);

				App.Raise(splitter, "OnMouseDown", at);
				// Dragged to y -46, which is 50 pixels above the press, so the splitter moves up
				// and the bottom list grows by 50.
				App.Raise(splitter, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 300, -46, 0));
				// The release is 50 pixels from the press, more than half the drag size, so it is
				// no click and the list stays shown.
				App.Raise(splitter, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 300, -46, 0));
				App.Pump(100);
				Assert.Equal(nHeight + 50, downloads.Height);
			}
		}

		[Fact]
		public void Exit_ClosesProgramStoppingRunningSearchAndEndsAbortedDownloadWithoutDialog()
		{
			// Deleted so that the file's appearance shows the download has begun.
			File.Delete(MovieFile("cat010"));
			using (App app = new App())
			{
				app.Search("cats");
				App.WaitUntil(() => app.Get<ListView>("lstDetail").Items.Count > 0, "the first video arrives");
				// Taken before closing, since the thread must be dead once the form is.
				Thread search = app.Get<YoutubeThread>("m_Thread").MainThread;
				// A download on a thread that the test can abort, as Mono's runtime aborts the pool's
				// threads once the program's Main returns.
				object inst = Activator.CreateInstance(typeof(frmYoutube).Assembly.GetType("YoutubeNet.DownloadInst"),
					new string[] { "http://www.youtube.com/watch?v=cat010" }, "", new AutoResetEvent(false), 0);
				Thread download = new Thread(() => app.Call("SingleDownload", inst)) { IsBackground = true };
				download.Start();
				App.WaitUntil(() => File.Exists(MovieFile("cat010")), "the download starts");
				// Closes the form while both the search and the download run.
				app.Get<MenuItem>("menuClose").PerformClick();
				download.Abort();
				bool bEnded = download.Join(5000);
				// Any dialog still open is closed so the test can finish; the assert below then
				// tells whether the download showed one.
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
				{
					f.BeginInvoke(new MethodInvoker(f.Close));
				}
				Assert.True(bEnded, "the aborted download showed a dialog");
				App.Pump(300);
				Assert.True(app.Form.IsDisposed);
				// Closing the form stopped the search thread too.
				Assert.False(search.IsAlive);
			}
		}
	}
}
