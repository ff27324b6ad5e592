/*
 * A ListView that holds controls embedded in its cells, such as the progress bar of a download
 * row. Each control is tied to a column and to the row's item, and is kept inside that cell: a
 * timer places the controls again while any are embedded, so they follow a resized column or a
 * scrolled list, and a control whose cell is scrolled under the header is moved out of sight above
 * the list's top edge.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace YoutubeNet
{
	/// <summary>
	/// セルにコントロールを埋め込めるListView
	/// </summary>
	public class ListViewEx : System.Windows.Forms.ListView
	{
		private struct EmbeddedControl
		{
			public Control Control;
			public int Column;
			public ListViewItem Item;
		}

		private ArrayList m_EmbeddedControls = new ArrayList();
		private Timer m_PlaceTimer = new Timer();

		public ListViewEx()
		{
			m_PlaceTimer.Interval = 50;
			m_PlaceTimer.Tick += new EventHandler(this.PlaceTimer_Tick);
		}

		public void AddEmbeddedControl(Control c, int col, int row)
		{
			EmbeddedControl ec;
			ec.Control = c;
			ec.Column = col;
			ec.Item = Items[row];
			m_EmbeddedControls.Add(ec);
			Controls.Add(c);
			PlaceEmbeddedControls();
			m_PlaceTimer.Start();
		}

		public Control GetEmbeddedControl(int col, int row)
		{
			foreach (EmbeddedControl ec in m_EmbeddedControls)
			{
				if (ec.Column == col && ec.Item.Index == row)
				{
					return ec.Control;
				}
			}
			return null;
		}

		public void RemoveEmbeddedControl(Control c)
		{
			for (int i = 0; i < m_EmbeddedControls.Count; i++)
			{
				if (((EmbeddedControl)m_EmbeddedControls[i]).Control == c)
				{
					m_EmbeddedControls.RemoveAt(i);
					Controls.Remove(c);
					break;
				}
			}
			if (m_EmbeddedControls.Count == 0)
			{
				m_PlaceTimer.Stop();
			}
		}

		private void PlaceTimer_Tick(object sender, EventArgs e)
		{
			PlaceEmbeddedControls();
		}

		private void PlaceEmbeddedControls()
		{
			// The top item's top edge is the header's bottom edge.
			int nTop = (TopItem != null) ? TopItem.Bounds.Top : 0;
			foreach (EmbeddedControl ec in m_EmbeddedControls)
			{
				Rectangle rc = ec.Item.SubItems[ec.Column].Bounds;
				rc.Inflate(-1, -1);
				if (rc.Top < nTop - 1)
				{
					// Moved, not hidden: under Mono, a child that is shown again or brought to the front
					// is stacked below the list's own header and item area, its implicit children.
					rc.Y = -rc.Height;
				}
				if (ec.Control.Bounds != rc)
				{
					ec.Control.Bounds = rc;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_PlaceTimer.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
