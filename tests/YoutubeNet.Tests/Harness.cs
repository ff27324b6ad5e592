/*
 * Runs the program as the start command does: the video site's stand-in on a free port, reached
 * through http_proxy, and the main form on the test's own thread, pumped while a test waits. The
 * form's parts are reached by their names; the dialogs that it opens are answered by a timer.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VideoSite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YoutubeNet.Tests
{
	public static class Site
	{
		public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly VideoSiteServer Server;

		static Site()
		{
			// 1 MB a second: a 1.2 MB video takes about a second, the 4.8 MB one about five.
			Server = new VideoSiteServer(Path.Combine(Folder, "catalog.tsv"), 1024 * 1024, 100);
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Server.Start(0));
		}
	}

	public class App : IDisposable
	{
		public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		public readonly frmYoutube Form;

		public App()
		{
			Assert.NotNull(Site.Server);
			Form = new frmYoutube();
			Form.Show();
			Pump(300);
		}

		public T Get<T>(string sName)
		{
			return (T)typeof(frmYoutube).GetField(sName, Private).GetValue(Form);
		}

		public object Call(string sName, params object[] args)
		{
			return typeof(frmYoutube).GetMethod(sName, Private).Invoke(Form, args);
		}

		/// <summary>Calls a control's protected On... method, as the control does on user input.</summary>
		public static void Raise(object c, string sMethod, EventArgs e)
		{
			c.GetType().GetMethod(sMethod, Private, null, new Type[] { e.GetType() }, null).Invoke(c, new object[] { e });
		}

		public static void Pump(int nMilliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(nMilliseconds);
			while (DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public static void WaitUntil(Func<bool> done, string sWhat)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out waiting until " + sWhat);
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public void Search(string sWord)
		{
			Get<TextBox>("txtWord").Text = sWord;
			Get<Button>("btnSearch").PerformClick();
		}

		public void SearchAndWait(string sWord)
		{
			Search(sWord);
			WaitUntil(() => Get<Button>("btnSearch").Enabled, "the search ends");
		}

		public void ShowTab(int nTab)
		{
			Get<TabControl>("tabSelect").SelectedIndex = nTab;
			Pump(100);
		}

		/// <summary>Right-click, ダウンロードに追加 on the selected video of a tab's list.</summary>
		public void AddDownload(Control source)
		{
			ContextMenu menu = Get<ContextMenu>("conYoutubeMenu");
			// Mono sets the menu's source control when it pops up on a right-click.
			typeof(ContextMenu).GetField("src_control", Private).SetValue(menu, source);
			Get<MenuItem>("menuAddDownload").PerformClick();
		}

		/// <summary>Answers the next modal dialog that the program opens with the given action.</summary>
		public static System.Windows.Forms.Timer Answer(Action<Form> answer)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form f in new ArrayList(Application.OpenForms))
				{
					if (f.Modal)
					{
						timer.Stop();
						answer(f);
					}
				}
			};
			timer.Start();
			return timer;
		}

		/// <summary>Types a path into a save dialog's file name box and presses Save.</summary>
		public static Action<Form> SaveAs(string sPath)
		{
			return delegate(Form f)
			{
				foreach (Control c in f.Controls)
				{
					if (c is ComboBox && c.Text.EndsWith(".csv")) c.Text = sPath;
				}
				((Button)f.AcceptButton).PerformClick();
			};
		}

		/// <summary>An xdg-open first on PATH that writes the URL it is given to the returned file.</summary>
		public static string FakeUrlOpener()
		{
			string sDir = Path.Combine(Path.GetTempPath(), "opener" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			string sScript = Path.Combine(sDir, "xdg-open");
			File.WriteAllText(sScript, "#!/bin/sh\necho \"$1\" >> \"" + sDir + "/opened\"\n");
			System.Diagnostics.Process.Start("chmod", "+x " + sScript).WaitForExit();
			Environment.SetEnvironmentVariable("PATH", sDir + ":" + Environment.GetEnvironmentVariable("PATH"));
			return Path.Combine(sDir, "opened");
		}

		[DllImport("libX11")]
		private static extern IntPtr XOpenDisplay(IntPtr name);

		[DllImport("libX11")]
		private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent,
			out IntPtr children, out int count);

		/// <summary>
		/// Whether the X windows of the list's embedded bars lie above all its other child windows
		/// (its header and item area). Under Mono a control's handle is the inner of its two windows.
		/// </summary>
		public static bool BarsOnTop(ListViewEx list, ProgressBar[] bars)
		{
			IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children;
			int count;
			XQueryTree(display, list.Handle, out root, out parent, out children, out count);
			IntPtr[] bottomFirst = new IntPtr[count];
			Marshal.Copy(children, bottomFirst, 0, count);
			IntPtr[] barWindows = bars.Select(b =>
			{
				XQueryTree(display, b.Handle, out root, out parent, out children, out count);
				return parent;
			}).ToArray();
			return bottomFirst.Skip(bottomFirst.Length - bars.Length).All(w => barWindows.Contains(w));
		}

		public void Dispose()
		{
			if (!Form.IsDisposed)
			{
				Form.Close();
				Form.Dispose();
			}
		}
	}
}
