/*
 * Shows an always-on-top loading dialog with the page number being read. Its cancel button
 * forwards to the frmYoutube given at construction. Only the constructor that takes a frmYoutube
 * sets the form that the cancel button calls.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace YoutubeNet
{
	/// <summary>
	/// Message の概要の説明です。
	/// </summary>
	public class Message : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.Button btnCancel;
		private System.ComponentModel.Container components = null;
		private frmYoutube m_ParentForm;

		public Message()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		public Message(frmYoutube parent)
		{
			m_ParentForm = parent;
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		
		}

		/// <summary>
		/// 使用されているすべてのリソースをクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		public void SetMessage(int nPage)
		{
			// For example, SetMessage(3) shows "データ読み込み中...     3ページ目".
			string sg = string.Format("データ読み込み中...     {0}ページ目",nPage);
			lblMessage.Text = sg;
		}
		#region コンポーネント デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblMessage = new System.Windows.Forms.Label();
			this.SuspendLayout();

			this.btnCancel.Location = new System.Drawing.Point(104, 56);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 0;
			this.btnCancel.Text = "キャンセル";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

			this.lblMessage.Font = new System.Drawing.Font("MS UI Gothic", 12.0F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((System.Byte)(128)));
			this.lblMessage.Location = new System.Drawing.Point(16, 16);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(248, 23);
			this.lblMessage.TabIndex = 1;
			this.lblMessage.Text = "データ読み込み中...";

			this.AutoScale = false;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(280, 86);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.btnCancel);
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Message";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "読み込み中・・・";
			this.TopMost = true;
			this.ResumeLayout(false);
		}
		#endregion

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// The dialog does not close itself; it asks the parent form to abort its worker.
			m_ParentForm.AbortThread();
		}
	}
}
