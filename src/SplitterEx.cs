/*
 * A Splitter that folds away the control named in ControlToHide when the user clicks it, and
 * brings it back on the next click; a drag resizes that control as a Splitter does. It draws its
 * border in BorderStyle3D and a grip in the middle. The animation and parent form settings are
 * only stored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace YoutubeNet
{
	/// <summary>
	/// クリックで折りたためるSplitter
	/// </summary>
	public class SplitterEx : System.Windows.Forms.Splitter
	{
		public enum VisualStyles
		{
			Mozilla
		}

		private int m_nAnimationDelay;
		private int m_nAnimationStep;
		private Border3DStyle m_BorderStyle3D = Border3DStyle.Flat;
		private Control m_ControlToHide;
		private bool m_bExpandParentForm;
		private bool m_bUseAnimations;
		private VisualStyles m_VisualStyle;
		private Point m_MouseDownPoint;

		public SplitterEx()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		}

		public int AnimationDelay
		{
			get { return m_nAnimationDelay; }
			set { m_nAnimationDelay = value; }
		}

		public int AnimationStep
		{
			get { return m_nAnimationStep; }
			set { m_nAnimationStep = value; }
		}

		public Border3DStyle BorderStyle3D
		{
			get { return m_BorderStyle3D; }
			set { m_BorderStyle3D = value; Invalidate(); }
		}

		public Control ControlToHide
		{
			get { return m_ControlToHide; }
			set { m_ControlToHide = value; }
		}

		public bool ExpandParentForm
		{
			get { return m_bExpandParentForm; }
			set { m_bExpandParentForm = value; }
		}

		public bool UseAnimations
		{
			get { return m_bUseAnimations; }
			set { m_bUseAnimations = value; }
		}

		public VisualStyles VisualStyle
		{
			get { return m_VisualStyle; }
			set { m_VisualStyle = value; Invalidate(); }
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			m_MouseDownPoint = new Point(e.X, e.Y);
			// A folded control has nothing to resize: only the click that restores it counts.
			if (m_ControlToHide == null || m_ControlToHide.Visible)
			{
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			bool bClick = Math.Abs(e.X - m_MouseDownPoint.X) <= SystemInformation.DragSize.Width / 2 &&
				Math.Abs(e.Y - m_MouseDownPoint.Y) <= SystemInformation.DragSize.Height / 2;
			if (m_ControlToHide == null || m_ControlToHide.Visible)
			{
				base.OnMouseUp(e);
			}
			if (bClick && e.Button == MouseButtons.Left && m_ControlToHide != null)
			{
				m_ControlToHide.Visible = !m_ControlToHide.Visible;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.Clear(BackColor);
			ControlPaint.DrawBorder3D(g, ClientRectangle, m_BorderStyle3D);

			// 中央につまみを描く
			bool bHorizontal = Dock == DockStyle.Top || Dock == DockStyle.Bottom;
			int nCenterX = ClientSize.Width / 2;
			int nCenterY = ClientSize.Height / 2;
			for (int i = -4; i <= 4; i++)
			{
				int x = bHorizontal ? nCenterX + i * 4 : nCenterX - 1;
				int y = bHorizontal ? nCenterY - 1 : nCenterY + i * 4;
				g.FillRectangle(SystemBrushes.ControlDark, x, y, 2, 2);
			}
			base.OnPaint(e);
		}
	}
}
