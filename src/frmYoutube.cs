/*
 * Runs a desktop window that searches for videos and downloads them: the search button starts a
 * background worker whose callbacks fill an in-memory DataSet and three views of the results
 * (thumbnails, a detailed list and a short list). Worker callbacks arrive on other threads and are
 * moved onto the UI thread with BeginInvoke or Invoke before any control or table is touched.
 * Choosing to download a result copies its row into a Download table with State 0. A one-second
 * timer then starts at most two pending rows on pool threads, and progress events move each row to
 * a final state that the cancel menu and the CSV export read back. The DataSet is built in the
 * Load handler, so the handlers that read it depend on Load having run first.
 */
using System;
using System.Drawing;
using System.Data;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace YoutubeNet {
    public class frmYoutube : System.Windows.Forms.Form {

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList ThumbImageList;
        /// <summary>
        /// Holds the "Video" table of search results and the "Download" queue table; created in
        /// frmYoutube_Load, not in the constructor.
        /// </summary>
        private System.Data.DataSet m_VideoData;
        /// <summary>
        /// Non-null only while a search is running; btnSearch stays disabled over that span, so at
        /// most one search worker exists at a time.
        /// </summary>
        private YoutubeThread m_Thread = null;
        /// <summary>
        /// Progress window shown during a search; DoneHandler closes it and sets the field back to
        /// null when the worker reports completion.
        /// </summary>
        private Message m_frmMessage = null;
        /// <summary>
        /// Sorter for lstDetail, whose six column modes are set in frmYoutube_Load; it is attached
        /// only for the duration of one Sort call.
        /// </summary>
        private ListViewItemComparer listViewItemSorter;

        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.Timer timerTabChange;
        private System.Windows.Forms.ContextMenu conYoutubeMenu;
        private System.Windows.Forms.MenuItem menuAddDownload;
        private System.Windows.Forms.Timer timerDownload;
        private System.Windows.Forms.ContextMenu conDownloadMenu;
        private System.Windows.Forms.MenuItem menuCancel;
        private System.Windows.Forms.Panel pnlWord;
        private System.Windows.Forms.Button btnSearch;
        private System.Windows.Forms.TextBox txtWord;
        private System.Windows.Forms.Splitter splTop;
        private ListViewEx lstDownload;
        private System.Windows.Forms.ColumnHeader DownTitle;
        private System.Windows.Forms.ColumnHeader FileName;
        private System.Windows.Forms.ColumnHeader proceed;
        private System.Windows.Forms.ColumnHeader Download;
        private System.Windows.Forms.ColumnHeader DownUrl;
        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.TabControl tabSelect;
        private System.Windows.Forms.TabPage tabList;
        private System.Windows.Forms.Panel pnlThumbList;
        private ThumbnailControl lstThumb;
        private System.Windows.Forms.TabPage tabDetail;
        private System.Windows.Forms.ListView lstDetail;
        private System.Windows.Forms.TabPage tabIcon;
        private System.Windows.Forms.ListView lstView;
        private System.Windows.Forms.ColumnHeader Title;
        private System.Windows.Forms.ColumnHeader Length_seconds;
        private System.Windows.Forms.ColumnHeader Views;
        private System.Windows.Forms.ColumnHeader URL;
        private System.Windows.Forms.ColumnHeader TAG;
        private System.Windows.Forms.ColumnHeader Description;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private SplitterEx splBottom;
        private System.Windows.Forms.MenuItem menuHelp;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem menuHomePage;
        private System.Windows.Forms.MenuItem menuExport;
        private System.Windows.Forms.MenuItem menuClose;
        private System.Windows.Forms.MenuItem menuItem6;
        private System.Windows.Forms.MenuItem menuMovie;
        private System.Windows.Forms.MenuItem menuDownloadList;
        private System.Windows.Forms.MenuItem menuMovieCsv;
        private System.Windows.Forms.MenuItem menuDownloadCsv;
        private System.Windows.Forms.SaveFileDialog saveDialog;
        /// <summary>
        /// Sorter for lstView, attached the same way as listViewItemSorter but with all-string
        /// column modes.
        /// </summary>
        private ListViewItemComparer NormalListItemSorter;

        /// <summary>
        /// Count of downloads started and not yet finished; timerDownload_Tick raises it and
        /// ProgressEvent lowers it, clamping at zero, to keep at most two transfers running.
        /// </summary>
        private int m_nDownloadThreads = 0;
        private string m_sFileDest = "";
        /// <summary>
        /// Running video index handed to each search worker and read back from it when the search
        /// ends, so numbering continues from one search to the next.
        /// </summary>
        private int m_nFlvIndex = 0;
        /// <summary>
        /// Next download id; each queued download takes the current value for its list item Tag and
        /// its Download row "Index", then the value is incremented, so ids are unique within a
        /// session and start at 1.
        /// </summary>
        private uint m_nDownloadIndex = 1;

        public frmYoutube() {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer-generated layout. lstDownload is a ListViewEx so that a progress bar can be
        /// embedded in its fourth column, and splBottom collapses that list. All three result lists
        /// share conYoutubeMenu and lstDownload uses conDownloadMenu, which is how the context menu
        /// handlers tell the source lists apart.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.conYoutubeMenu = new System.Windows.Forms.ContextMenu();
            this.menuAddDownload = new System.Windows.Forms.MenuItem();
            this.ThumbImageList = new System.Windows.Forms.ImageList(this.components);
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuExport = new System.Windows.Forms.MenuItem();
            this.menuMovie = new System.Windows.Forms.MenuItem();
            this.menuMovieCsv = new System.Windows.Forms.MenuItem();
            this.menuDownloadList = new System.Windows.Forms.MenuItem();
            this.menuDownloadCsv = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.menuClose = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuHelp = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuHomePage = new System.Windows.Forms.MenuItem();
            this.timerTabChange = new System.Windows.Forms.Timer(this.components);
            this.conDownloadMenu = new System.Windows.Forms.ContextMenu();
            this.menuCancel = new System.Windows.Forms.MenuItem();
            this.timerDownload = new System.Windows.Forms.Timer(this.components);
            this.pnlWord = new System.Windows.Forms.Panel();
            this.txtWord = new System.Windows.Forms.TextBox();
            this.btnSearch = new System.Windows.Forms.Button();
            this.splTop = new System.Windows.Forms.Splitter();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.splBottom = new YoutubeNet.SplitterEx();
            this.lstDownload = new YoutubeNet.ListViewEx();
            this.DownTitle = new System.Windows.Forms.ColumnHeader();
            this.FileName = new System.Windows.Forms.ColumnHeader();
            this.proceed = new System.Windows.Forms.ColumnHeader();
            this.Download = new System.Windows.Forms.ColumnHeader();
            this.DownUrl = new System.Windows.Forms.ColumnHeader();
            this.tabSelect = new System.Windows.Forms.TabControl();
            this.tabList = new System.Windows.Forms.TabPage();
            this.pnlThumbList = new System.Windows.Forms.Panel();
            this.lstThumb = new YoutubeNet.ThumbnailControl();
            this.tabDetail = new System.Windows.Forms.TabPage();
            this.lstDetail = new System.Windows.Forms.ListView();
            this.Title = new System.Windows.Forms.ColumnHeader();
            this.Length_seconds = new System.Windows.Forms.ColumnHeader();
            this.Views = new System.Windows.Forms.ColumnHeader();
            this.URL = new System.Windows.Forms.ColumnHeader();
            this.TAG = new System.Windows.Forms.ColumnHeader();
            this.Description = new System.Windows.Forms.ColumnHeader();
            this.tabIcon = new System.Windows.Forms.TabPage();
            this.lstView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.saveDialog = new System.Windows.Forms.SaveFileDialog();
            this.pnlWord.SuspendLayout();
            this.pnlMain.SuspendLayout();
            this.tabSelect.SuspendLayout();
            this.tabList.SuspendLayout();
            this.pnlThumbList.SuspendLayout();
            this.tabDetail.SuspendLayout();
            this.tabIcon.SuspendLayout();
            this.SuspendLayout();
            // 
            // conYoutubeMenu
            // 
            this.conYoutubeMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                            this.menuAddDownload});
            // 
            // menuAddDownload
            // 
            this.menuAddDownload.Index = 0;
            this.menuAddDownload.Text = "ダウンロードに追加";
            this.menuAddDownload.Click += new System.EventHandler(this.menuAddDownload_Click);
            // 
            // ThumbImageList
            // 
            this.ThumbImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth16Bit;
            this.ThumbImageList.ImageSize = new System.Drawing.Size(64, 64);
            this.ThumbImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                       this.menuItem1,
                                                                                       this.menuItem3});
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 0;
            this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                       this.menuExport,
                                                                                       this.menuItem6,
                                                                                       this.menuClose});
            this.menuItem1.Text = "ファイル(&F)";
            // 
            // menuExport
            // 
            this.menuExport.Index = 0;
            this.menuExport.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                       this.menuMovie,
                                                                                       this.menuDownloadList});
            this.menuExport.Text = "エクスポート(&E)";
            this.menuExport.Popup += new System.EventHandler(this.menuExport_Popup);
            // 
            // menuMovie
            // 
            this.menuMovie.Index = 0;
            this.menuMovie.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                      this.menuMovieCsv});
            this.menuMovie.Text = "動画リスト(&M)";
            // 
            // menuMovieCsv
            // 
            this.menuMovieCsv.Index = 0;
            this.menuMovieCsv.Text = "CSV(&C)";
            this.menuMovieCsv.Click += new System.EventHandler(this.menuMovieCsv_Click);
            // 
            // menuDownloadList
            // 
            this.menuDownloadList.Index = 1;
            this.menuDownloadList.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                              this.menuDownloadCsv});
            this.menuDownloadList.Text = "ダウンロードリスト(&D)";
            // 
            // menuDownloadCsv
            // 
            this.menuDownloadCsv.Index = 0;
            this.menuDownloadCsv.Text = "CSV(&C)";
            this.menuDownloadCsv.Click += new System.EventHandler(this.menuDownloadCsv_Click);
            // 
            // menuItem6
            // 
            this.menuItem6.Index = 1;
            this.menuItem6.Text = "-";
            // 
            // menuClose
            // 
            this.menuClose.Index = 2;
            this.menuClose.Text = "終了(&X)";
            this.menuClose.Click += new System.EventHandler(this.menuClose_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 1;
            this.menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                       this.menuHelp,
                                                                                       this.menuItem2,
                                                                                       this.menuHomePage});
            this.menuItem3.Text = "ヘルプ(&H)";
            // 
            // menuHelp
            // 
            this.menuHelp.Index = 0;
            this.menuHelp.Text = "ヘルプ(&H)";
            this.menuHelp.Click += new System.EventHandler(this.menuHelp_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 1;
            this.menuItem2.Text = "-";
            // 
            // menuHomePage
            // 
            this.menuHomePage.Index = 2;
            this.menuHomePage.Text = "ホームページ(&S)";
            this.menuHomePage.Click += new System.EventHandler(this.menuHomePage_Click);
            // 
            // timerTabChange
            // 
            this.timerTabChange.Tick += new System.EventHandler(this.timerTabChange_Tick);
            // 
            // conDownloadMenu
            // 
            this.conDownloadMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                            this.menuCancel});
            // 
            // menuCancel
            // 
            this.menuCancel.Index = 0;
            this.menuCancel.Text = "キャンセル";
            this.menuCancel.Click += new System.EventHandler(this.menuCancel_Click);
            // 
            // timerDownload
            // 
            this.timerDownload.Tick += new System.EventHandler(this.timerDownload_Tick);
            // 
            // pnlWord
            // 
            this.pnlWord.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                  this.txtWord,
                                                                                  this.btnSearch});
            this.pnlWord.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlWord.Location = new System.Drawing.Point(0, 0);
            this.pnlWord.Name = "pnlWord";
            this.pnlWord.Size = new System.Drawing.Size(924, 28);
            this.pnlWord.TabIndex = 6;
            // 
            // txtWord
            // 
            this.txtWord.Location = new System.Drawing.Point(8, 4);
            this.txtWord.Name = "txtWord";
            this.txtWord.Size = new System.Drawing.Size(392, 19);
            this.txtWord.TabIndex = 3;
            this.txtWord.Text = "";
            // 
            // btnSearch
            // 
            this.btnSearch.Location = new System.Drawing.Point(420, 4);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(75, 20);
            this.btnSearch.TabIndex = 2;
            this.btnSearch.Text = "動画検索";
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // splTop
            // 
            this.splTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.splTop.Enabled = false;
            this.splTop.Location = new System.Drawing.Point(0, 28);
            this.splTop.Name = "splTop";
            this.splTop.Size = new System.Drawing.Size(924, 3);
            this.splTop.TabIndex = 7;
            this.splTop.TabStop = false;
            // 
            // pnlMain
            // 
            this.pnlMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlMain.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                  this.splBottom,
                                                                                  this.tabSelect,
                                                                                  this.lstDownload});
            this.pnlMain.Location = new System.Drawing.Point(8, 36);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(924, 600);
            this.pnlMain.TabIndex = 8;
            // 
            // splBottom
            // 
            this.splBottom.AnimationDelay = 20;
            this.splBottom.AnimationStep = 20;
            this.splBottom.BorderStyle3D = System.Windows.Forms.Border3DStyle.Flat;
            this.splBottom.ControlToHide = this.lstDownload;
            this.splBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splBottom.ExpandParentForm = false;
            this.splBottom.Location = new System.Drawing.Point(0, 492);
            this.splBottom.Name = "splBottom";
            this.splBottom.Size = new System.Drawing.Size(924, 8);
            this.splBottom.TabIndex = 9;
            this.splBottom.TabStop = false;
            this.splBottom.UseAnimations = false;
            this.splBottom.VisualStyle = YoutubeNet.SplitterEx.VisualStyles.Mozilla;
            // 
            // lstDownload
            // 
            this.lstDownload.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                          this.DownTitle,
                                                                                          this.FileName,
                                                                                          this.proceed,
                                                                                          this.Download,
                                                                                          this.DownUrl});
            this.lstDownload.ContextMenu = this.conDownloadMenu;
            this.lstDownload.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lstDownload.FullRowSelect = true;
            this.lstDownload.Location = new System.Drawing.Point(0, 500);
            this.lstDownload.MultiSelect = false;
            this.lstDownload.Name = "lstDownload";
            this.lstDownload.Size = new System.Drawing.Size(924, 100);
            this.lstDownload.TabIndex = 7;
            this.lstDownload.View = System.Windows.Forms.View.Details;
            // 
            // DownTitle
            // 
            this.DownTitle.Text = "タイトル";
            this.DownTitle.Width = 240;
            // 
            // FileName
            // 
            this.FileName.Text = "ファイル名";
            this.FileName.Width = 120;
            // 
            // proceed
            // 
            this.proceed.Text = "進行状況";
            this.proceed.Width = 160;
            // 
            // Download
            // 
            this.Download.Text = "到達度";
            this.Download.Width = 180;
            // 
            // DownUrl
            // 
            this.DownUrl.Text = "URL";
            this.DownUrl.Width = 200;
            // 
            // tabSelect
            // 
            this.tabSelect.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.tabList,
                                                                                    this.tabDetail,
                                                                                    this.tabIcon});
            this.tabSelect.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabSelect.Location = new System.Drawing.Point(0, 0);
            this.tabSelect.Name = "tabSelect";
            this.tabSelect.SelectedIndex = 0;
            this.tabSelect.Size = new System.Drawing.Size(924, 500);
            this.tabSelect.TabIndex = 8;
            this.tabSelect.SelectedIndexChanged += new System.EventHandler(this.tabSelect_SelectedIndexChanged);
            // 
            // tabList
            // 
            this.tabList.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                  this.pnlThumbList});
            this.tabList.Location = new System.Drawing.Point(4, 21);
            this.tabList.Name = "tabList";
            this.tabList.Size = new System.Drawing.Size(916, 475);
            this.tabList.TabIndex = 0;
            this.tabList.Text = "縮小版";
            // 
            // pnlThumbList
            // 
            this.pnlThumbList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlThumbList.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                       this.lstThumb});
            this.pnlThumbList.Location = new System.Drawing.Point(4, 8);
            this.pnlThumbList.Name = "pnlThumbList";
            this.pnlThumbList.Size = new System.Drawing.Size(904, 460);
            this.pnlThumbList.TabIndex = 5;
            // 
            // lstThumb
            // 
            this.lstThumb.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.lstThumb.BackColor = System.Drawing.SystemColors.Window;
            this.lstThumb.ContextMenu = this.conYoutubeMenu;
            this.lstThumb.Location = new System.Drawing.Point(0, 0);
            this.lstThumb.Name = "lstThumb";
            this.lstThumb.Size = new System.Drawing.Size(904, 460);
            this.lstThumb.TabIndex = 11;
            this.lstThumb.ThumbnailSize = 92;
            // 
            // tabDetail
            // 
            this.tabDetail.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.lstDetail});
            this.tabDetail.Location = new System.Drawing.Point(4, 21);
            this.tabDetail.Name = "tabDetail";
            this.tabDetail.Size = new System.Drawing.Size(916, 475);
            this.tabDetail.TabIndex = 2;
            this.tabDetail.Text = "詳細";
            this.tabDetail.Visible = false;
            // 
            // lstDetail
            // 
            this.lstDetail.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.lstDetail.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                        this.Title,
                                                                                        this.Length_seconds,
                                                                                        this.Views,
                                                                                        this.URL,
                                                                                        this.TAG,
                                                                                        this.Description});
            this.lstDetail.ContextMenu = this.conYoutubeMenu;
            this.lstDetail.FullRowSelect = true;
            this.lstDetail.GridLines = true;
            this.lstDetail.Location = new System.Drawing.Point(8, 8);
            this.lstDetail.Name = "lstDetail";
            this.lstDetail.Size = new System.Drawing.Size(812, 460);
            this.lstDetail.TabIndex = 0;
            this.lstDetail.View = System.Windows.Forms.View.Details;
            this.lstDetail.DoubleClick += new System.EventHandler(this.lstDetail_DoubleClick);
            this.lstDetail.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstDetail_ColumnClick);
            // 
            // Title
            // 
            this.Title.Text = "タイトル";
            this.Title.Width = 220;
            // 
            // Length_seconds
            // 
            this.Length_seconds.Text = "長さ";
            this.Length_seconds.Width = 80;
            // 
            // Views
            // 
            this.Views.Text = "閲覧数";
            // 
            // URL
            // 
            this.URL.Text = "URL";
            this.URL.Width = 180;
            // 
            // TAG
            // 
            this.TAG.Text = "タグ";
            this.TAG.Width = 100;
            // 
            // Description
            // 
            this.Description.Text = "概要";
            this.Description.Width = 180;
            // 
            // tabIcon
            // 
            this.tabIcon.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                  this.lstView});
            this.tabIcon.Location = new System.Drawing.Point(4, 21);
            this.tabIcon.Name = "tabIcon";
            this.tabIcon.Size = new System.Drawing.Size(916, 475);
            this.tabIcon.TabIndex = 3;
            this.tabIcon.Text = "一覧";
            this.tabIcon.Visible = false;
            // 
            // lstView
            // 
            this.lstView.AllowColumnReorder = true;
            this.lstView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.lstView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                      this.columnHeader1,
                                                                                      this.columnHeader2});
            this.lstView.ContextMenu = this.conYoutubeMenu;
            this.lstView.FullRowSelect = true;
            this.lstView.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lstView.Location = new System.Drawing.Point(8, 8);
            this.lstView.MultiSelect = false;
            this.lstView.Name = "lstView";
            this.lstView.Size = new System.Drawing.Size(808, 460);
            this.lstView.TabIndex = 6;
            this.lstView.View = System.Windows.Forms.View.Details;
            this.lstView.DoubleClick += new System.EventHandler(this.lstView_DoubleClick);
            this.lstView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstView_ColumnClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "タイトル";
            this.columnHeader1.Width = 400;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "長さ";
            this.columnHeader2.Width = 80;
            // 
            // frmYoutube
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.ClientSize = new System.Drawing.Size(924, 641);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.pnlMain,
                                                                          this.splTop,
                                                                          this.pnlWord});
            this.Menu = this.mainMenu1;
            this.Name = "frmYoutube";
            this.Text = "Youtube検索";
            this.Load += new System.EventHandler(this.frmYoutube_Load);
            this.pnlWord.ResumeLayout(false);
            this.pnlMain.ResumeLayout(false);
            this.tabSelect.ResumeLayout(false);
            this.tabList.ResumeLayout(false);
            this.pnlThumbList.ResumeLayout(false);
            this.tabDetail.ResumeLayout(false);
            this.tabIcon.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs such as the
        /// save dialog.
        /// </summary>
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new frmYoutube());
        }

        private void btnSearch_Click(object sender, System.EventArgs e) {
            // Both null and empty text stop the search before any list is cleared, so the previous
            // results stay visible.
            if (txtWord.Text == null) {
                MessageBox.Show("検索語句を入力してください");
                return;
            }
            if (txtWord.Text == "") {
                MessageBox.Show("検索語句を入力してください");
                return;
            }

            // Disabled until DoneHandler sees the completion message, which keeps a second worker
            // from being started over the first.
            btnSearch.Enabled = false;
            lstView.Items.Clear();
            lstDetail.Items.Clear();
            lstThumb.Clear();
            // The image list is emptied together with the lists, and the worker's image counter is
            // reset to 0 below, so the ImageNumber values the new worker sends index into this
            // freshly cleared list.
            ThumbImageList.Images.Clear();
            DataTable table = m_VideoData.Tables["Video"];
            table.Clear();

            m_frmMessage = new Message(this);
            m_frmMessage.FormBorderStyle = FormBorderStyle.FixedSingle;
            m_frmMessage.Show();

            m_Thread = new YoutubeThread();
            m_Thread.m_sKeyword =txtWord.Text.Trim();//Youtube検索
            m_Thread.m_ImageListNumber = 0;
            // Wraps the running index back to 0 once it passes 10000; for example, a search that
            // left it at 10003 makes the next search start numbering from 0.
            if (m_nFlvIndex > 10000) {
                m_nFlvIndex = 0;
            }
            m_Thread.m_Index = m_nFlvIndex;
            // The three callbacks fire on the worker's thread; each handler below moves the work
            // onto the UI thread before touching controls.
            m_Thread.MakeComplete += new YoutubeThread.MakeCompleteHandler(this.MakeDoneHandler);
            m_Thread.SendVideoData += new YoutubeThread.SendVideoDataHandler(this.SendVideoHandler);
            m_Thread.SendImage += new YoutubeThread.SendImageHandler(AddImageList);
            m_Thread.StartThread();
        }
        /// <summary>
        /// Runs on the worker thread; BeginInvoke queues DoneHandler on the UI thread without
        /// blocking the worker.
        /// </summary>
        protected void MakeDoneHandler(string result) {
            this.BeginInvoke(new LDHandler(DoneHandler), new object[] { result });
        }
        private delegate void LDHandler(string result);
        /// <summary>
        /// The result text is either a completion message containing the end marker or a number
        /// that is passed on as progress to the message window. The disposed check drops late
        /// callbacks that arrive after the window was closed.
        /// </summary>
        private void DoneHandler(string result) {
            if (m_frmMessage != null && m_frmMessage.IsDisposed == false){
                if (result.IndexOf("終了") != -1){
                    // The index is read back before the thread is released so the next search
                    // continues numbering after this one.
                    m_nFlvIndex = m_Thread.m_Index;
                    m_Thread.WaitStopThread();
                    m_frmMessage.Close();
                    m_frmMessage = null;
                    m_Thread = null;
                    btnSearch.Enabled = true;
                    return;
                }
                m_frmMessage.SetMessage(Convert.ToInt32(result));
            }
        }
        protected void SendVideoHandler(VideoData data){
            this.BeginInvoke(new SVHandler(SendVideo),new object[] {data});
        }
        private delegate void SVHandler(VideoData data);
        /// <summary>
        /// Runs on the UI thread. Each video becomes one Video row plus one item in lstView and one
        /// in lstDetail; both items carry the video URL in Tag, which the double-click and
        /// add-to-download handlers read.
        /// </summary>
        private void SendVideo(VideoData data){
            DataTable table = m_VideoData.Tables["Video"];
            DataRow row = table.NewRow();
            row["Title"] = data.sTitle;
            row["Length_seconds"] = data.nLength_seconds;
            row["View_count"] = data.nView_count;
            row["Url"] = data.sUrl;
            row["Tags"] = data.sTags;
            row["Thumbnail_url"] = data.sThumbnail_url;
            row["Description"] = data.sDescription;
            row["ID"] = data.sID;
            row["Author"] = data.sAuthor;
            row["Video_list_Id"] = data.sVideo_list_id;
            row["ImageNumber"] = data.nImageNumber;
            row["SearchWord"] = data.sSearchWord;
            row["Index"] = data.nIndex;
            // Stamped with the local time at which the row is received, not a value sent by the
            // worker.
            row["MakeDate"] = System.DateTime.Now;
            table.Rows.Add(row);

            //listViewにデータを添付する
            //MakeTime
            int nMinute = data.nLength_seconds / 60;
            // Whole minutes are not folded into hours: 125 seconds gives "02:05" and 3725 seconds
            // gives "62:05".
            int nSecond = data.nLength_seconds % 60;
            string sTime = string.Format("{0:00}:{1:00}",nMinute,nSecond);
            string sView = string.Format("{0}",data.nView_count);

            ListViewItem item;
            string[] str = new string [] { data.sTitle, sTime};
            item = new ListViewItem(str);
            // Indexes ThumbImageList, which frmYoutube_Load sets as lstView's SmallImageList.
            item.ImageIndex = data.nImageNumber;
            item.Tag = data.sUrl;
            lstView.Items.Add(item);

            item = null;
            // Column order here must match the six column modes of listViewItemSorter: title,
            // length, view count, URL, tags, description.
            str = new string[] {data.sTitle, sTime, sView, data.sUrl, data.sTags, data.sDescription};
            item = new ListViewItem(str);
            item.Tag = data.sUrl;
            lstDetail.Items.Add(item);
        }
        /// <summary>
        /// Public so other windows can stop the running search; it does nothing when no search is
        /// running.
        /// </summary>
        public void AbortThread(){
            if (m_Thread != null){
                m_Thread.AbortThread();
            }
        }
        /// <summary>
        /// Uses the blocking Invoke instead of BeginInvoke, so the worker waits until the bitmap
        /// copy has been made and the thumbnail added on the UI thread.
        /// </summary>
        public void AddImageList(string sUrl,System.Drawing.Image Thumbnail,System.Drawing.Image LargeIcon){
            if (this.InvokeRequired) {
                this.Invoke(new AddImageListDelegate(AddImageList), new object[] {sUrl, Thumbnail , LargeIcon});
                return;
            }
            // A new Bitmap copy goes into the 64x64 image list while the large icon goes to the
            // thumbnail control together with its URL.
            ThumbImageList.Images.Add(new Bitmap(Thumbnail));
            lstThumb.Add(LargeIcon, sUrl);
        }
        private delegate void AddImageListDelegate(string sUrl,System.Drawing.Image Thumbnail, System.Drawing.Image LargeIcon);

        private void frmYoutube_Load(object sender, System.EventArgs e) {
            // "Video" mirrors VideoData as received from the search. "Download" adds queue
            // bookkeeping: FileName, sizes, Rate, State and an Event column that holds the cancel
            // WaitHandle while a transfer runs.
            m_VideoData = new DataSet("VideoList");
            DataTable VideoTable = m_VideoData.Tables.Add("Video");
            VideoTable.Columns.Add("Title", typeof(string));
            VideoTable.Columns.Add("Length_seconds", typeof(int));
            VideoTable.Columns.Add("View_count", typeof(int));
            VideoTable.Columns.Add("Url", typeof(string));
            VideoTable.Columns.Add("Tags", typeof(string));
            VideoTable.Columns.Add("Thumbnail_url", typeof(string));
            VideoTable.Columns.Add("Description", typeof(string));
            VideoTable.Columns.Add("ID", typeof(string));
            VideoTable.Columns.Add("Author", typeof(string));
            VideoTable.Columns.Add("Video_list_Id", typeof(string));
            VideoTable.Columns.Add("ImageNumber", typeof(int));
            VideoTable.Columns.Add("Index", typeof(int));
            VideoTable.Columns.Add("SearchWord", typeof(string));
            VideoTable.Columns.Add("MakeDate", typeof(System.DateTime));
            DataTable DownTable = m_VideoData.Tables.Add("Download");
            DownTable.Columns.Add("Title", typeof(string));
            DownTable.Columns.Add("Url", typeof(string));
            DownTable.Columns.Add("ImageNumber", typeof(int));
            DownTable.Columns.Add("Index", typeof(int));
            DownTable.Columns.Add("SearchWord", typeof(string));
            DownTable.Columns.Add("FileName", typeof(string));
            DownTable.Columns.Add("DownloadSize", typeof(int));
            DownTable.Columns.Add("FileSize", typeof(int));
            DownTable.Columns.Add("Rate", typeof(double));
            // State values are the ones listed in menuAddDownload_Click: 0 waiting, 1 downloading,
            // 2 complete, 3 error, 4 cancelled, 5 error reported by the downloader.
            DownTable.Columns.Add("State", typeof(int));
            DownTable.Columns.Add("Event", typeof(System.Threading.WaitHandle));
            DownTable.Columns.Add("Length_seconds", typeof(int));
            DownTable.Columns.Add("Tags", typeof(string));
            DownTable.Columns.Add("Description", typeof(string));
            DownTable.Columns.Add("Author", typeof(string));
            DownTable.Columns.Add("View_count", typeof(int));
            DownTable.Columns.Add("Thumbnail_url", typeof(string));

            lstView.SmallImageList = ThumbImageList;
            lstView.Location = new Point(4, 8);
            lstView.Size = new Size(902, 460);
            lstDetail.Location = new Point(4, 8);	
            lstDetail.Size = new Size(902, 460);

            // The third tab is selected first; timerTabChange switches back to the first tab 100
            // ms later, and each switch runs the list repaint in tabSelect_SelectedIndexChanged.
            tabSelect.SelectedIndex = 2; //ソートしながら行う為の項目設定
            listViewItemSorter = new ListViewItemComparer();
            // Length is compared as a string, which orders correctly because SendVideo zero-pads
            // to "mm:ss": "09:59" sorts before "10:00" while minutes stay below 100. Only the view
            // count column is compared as an integer.
            listViewItemSorter.ColumnModes = new ListViewItemComparer.ComparerMode[] {
                                                                                          ListViewItemComparer.ComparerMode.String,
                                                                                          ListViewItemComparer.ComparerMode.String,
                                                                                          ListViewItemComparer.ComparerMode.Integer,
                                                                                          ListViewItemComparer.ComparerMode.String,
                                                                                          ListViewItemComparer.ComparerMode.String,
                                                                                          ListViewItemComparer.ComparerMode.String
                                                                                      };
            NormalListItemSorter = new ListViewItemComparer();
            // Three modes although lstView shows two columns; all of them compare as strings.
            NormalListItemSorter.ColumnModes = new ListViewItemComparer.ComparerMode[] {
                                                                                            ListViewItemComparer.ComparerMode.String,
                                                                                            ListViewItemComparer.ComparerMode.String,
                                                                                            ListViewItemComparer.ComparerMode.String,
                                                                                        };
            timerTabChange.Interval = 100;
            timerTabChange.Start();
            // Once a second timerDownload_Tick checks the Download table for waiting rows.
            timerDownload.Interval = 1000;
            timerDownload.Start();
        }

        /// <summary>
        /// Asks the search worker to stop and then waits for it, so the window does not finish
        /// closing while the worker is still calling back into it.
        /// </summary>
        protected override void OnClosed(System.EventArgs e) {
            base.OnClosed(e);
            if (m_Thread != null ){
                m_Thread.AbortThread();
            }
            if (m_Thread != null ){
                m_Thread.WaitStopThread();
            }
        }
        private void lstDetail_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e) {
            // The sorter is attached only for this one Sort and detached afterwards, so items that
            // SendVideo adds later are appended at the end instead of being re-sorted on every
            // insert.
            lstDetail.ListViewItemSorter = listViewItemSorter;
            // Each click sorts by the clicked column; whether a repeated click reverses the order
            // is decided inside ListViewItemComparer.
            listViewItemSorter.Column = e.Column;
            lstDetail.Sort();
            lstDetail.ListViewItemSorter = null;
        }
        private void lstView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e) {
            lstView.ListViewItemSorter = NormalListItemSorter;
            NormalListItemSorter.Column = e.Column;
            lstView.Sort();
            lstView.ListViewItemSorter = null;
        }

        /// <summary>
        /// Opens every selected row's URL; failures to launch a viewer are ignored on purpose so a
        /// bad entry does not interrupt the others.
        /// </summary>
        private void lstDetail_DoubleClick(object sender, System.EventArgs e) {
            System.Windows.Forms.ListView.SelectedListViewItemCollection col = lstDetail.SelectedItems;
            foreach (System.Windows.Forms.ListViewItem item in col){
                if (item.Tag != null && item.Tag.ToString() != ""){
                    try{
                        OpenUrl(item.Tag.ToString());
                    }
                    catch{
                    }
                }
            }
        }
        private void menuClose_Click(object sender, System.EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// One-shot: it selects the first tab and then stops itself, completing the tab switch
        /// started in frmYoutube_Load.
        /// </summary>
        private void timerTabChange_Tick(object sender, System.EventArgs e) {
            tabSelect.SelectedIndex = 0;
            timerTabChange.Stop();
        }

        /* Mono leaves unpainted the header of a list that got its items while hidden */
        private void tabSelect_SelectedIndexChanged(object sender, System.EventArgs e) {
            lstDetail.BeginUpdate();
            lstDetail.EndUpdate();
            lstView.BeginUpdate();
            lstView.EndUpdate();
        }

        /// <summary>
        /// Same behaviour as lstDetail_DoubleClick; lstView allows only one selected item.
        /// </summary>
        private void lstView_DoubleClick(object sender, System.EventArgs e) {
            System.Windows.Forms.ListView.SelectedListViewItemCollection col = lstView.SelectedItems;
            foreach (System.Windows.Forms.ListViewItem item in col){
                if (item.Tag != null && item.Tag.ToString() != ""){
                    try{
                        OpenUrl(item.Tag.ToString());
                    }
                    catch{
                    }
                }
            }
        }

        /// <summary>
        /// Finds the URL of the clicked result from whichever list opened the shared context menu.
        /// In lstDetail, where several rows can be selected, the last selected row with a URL wins.
        /// </summary>
        private void menuAddDownload_Click(object sender, System.EventArgs e) {
            try{
                string sUrl = "";
                if (conYoutubeMenu.SourceControl == lstThumb){
                    sUrl = lstThumb.Url;
                }
                else{
                    ListView currentList = null;
                    if (conYoutubeMenu.SourceControl == lstDetail){
                        currentList = lstDetail;
                    }
                    if (conYoutubeMenu.SourceControl == lstView){
                        currentList = lstView;
                    }
                    System.Windows.Forms.ListView.SelectedListViewItemCollection col = currentList.SelectedItems;
                    foreach (System.Windows.Forms.ListViewItem item in col){
                        if (item.Tag != null && item.Tag.ToString() != ""){
                            sUrl = item.Tag.ToString();
                        }
                    }
                }
                if (sUrl != ""){
                    // Single quotes are doubled for the DataTable filter syntax, so a URL
                    // containing O'B becomes the literal 'O''B'.
                    string sCriteria = " Url = '" + sUrl.Replace("'", "''") + "'";
                    DataTable VideoTable = m_VideoData.Tables["Video"];
                    DataRow[] selectRows = VideoTable.Select(sCriteria);
                    if (selectRows.Length > 0){
                        DataTable table = m_VideoData.Tables["Download"];
                        // Every Video row with that URL is queued, and choosing the same video
                        // again queues it again, each time under a new download id.
                        foreach (DataRow sRow in selectRows){
                            DataRow newRow = table.NewRow();
                            newRow["Title"] = sRow["Title"];
                            newRow["Url"] = sRow["Url"];
                            newRow["ImageNumber"] = sRow["ImageNumber"];
                            newRow["Index"] = m_nDownloadIndex;
                            newRow["SearchWord"] = sRow["SearchWord"];
                            // A single space stands in for the not-yet-known file name.
                            newRow["FileName"] = " ";
                            newRow["DownloadSize"] = 0;
                            newRow["FileSize"] = 0;
                            newRow["Rate"] = 0;
                            //State:0=待機、1=ダウンロード中、2=完了、3=エラー、4=キャンセル、5=エラー発生
                            newRow["State"] = 0;
                            newRow["Length_seconds"] = sRow["Length_seconds"];
                            newRow["Tags"] = sRow["Tags"];
                            newRow["Description"] = sRow["Description"];
                            newRow["Author"] = sRow["Author"];
                            newRow["View_count"] = sRow["View_count"];
                            newRow["Thumbnail_url"] = sRow["Thumbnail_url"];

                            string sTitle = sRow["Title"].ToString();
                            ListViewItem listItem = new ListViewItem(new string [] {
                                                                                       sTitle,
                                                                                       "", 
                                                                                       "待機", 
                                                                                       "",
                                                                                       sRow["Url"].ToString()});
                            // The post-increment gives this item and the row's "Index" set above
                            // the same id; progress events find the item again by comparing this
                            // Tag.
                            listItem.Tag = m_nDownloadIndex++;
                            ListViewItem newItem = lstDownload.Items.Add(listItem);
                            System.Windows.Forms.ProgressBar proBar = new System.Windows.Forms.ProgressBar();
                            proBar.Minimum = 0;
                            proBar.Maximum = 100;
                            proBar.Value = 0;
                            // The progress bar sits in the fourth column and is removed again once
                            // the download ends or is cancelled.
                            lstDownload.AddEmbeddedControl(proBar, 3, newItem.Index);
                            // The row is added last, after the list item exists, so
                            // timerDownload_Tick cannot start a download for a row that has no
                            // list item yet.
                            table.Rows.Add(newRow);
                        }
                    }
                }
            }
            catch(System.Exception err){
                MessageBox.Show(err.ToString());
            }
        }
        /// <summary>
        /// Runs on the UI thread, so the counter and the table are only changed from one thread
        /// here and in the progress handlers.
        /// </summary>
        private void timerDownload_Tick(object sender, System.EventArgs e) {
            //2つしかダウンロードしない
            if (m_nDownloadThreads < 2){
                try{
                    DataTable table = m_VideoData.Tables["Download"];
                    // Rows come back in table order, so the oldest waiting downloads start first.
                    // Example: with one transfer running and three waiting, one more is started,
                    // the count reaches 2, and the loop stops with two rows left in State 0.
                    DataRow[] selectRows = table.Select("State = 0");
                    if (selectRows.Length > 0){
                        //最大２スレッドの為、上位2件のみ
                        foreach (DataRow sRow in selectRows){
                            sRow.BeginEdit();
                            sRow["State"] = 1;
                            string sUrl = sRow["Url"].ToString();
                            if (sUrl != ""){
                                // The event is created unsignalled; menuCancel_Click sets it to
                                // ask the running download to stop, and CloseEventSetFlag closes
                                // it when the download ends.
                                WaitHandle cancelEvent = new AutoResetEvent(false);
                                AddDownloadUrl(sUrl,cancelEvent,(int)sRow["Index"]);
                                sRow["Event"] =cancelEvent;
                                m_nDownloadThreads++;
                            }
                            sRow.EndEdit();
                            //最大スレッドに達したらループを抜ける
                            if (m_nDownloadThreads == 2){
                                break;
                            }
                        }
                    }
                }
                catch(System.Exception err){
                    MessageBox.Show(err.ToString());
                }
            }
        }

        /// <summary>
        /// Each download gets its own pool thread; the DownloadInst carries the URL, the
        /// destination, the cancel event and the id that its progress events report back.
        /// </summary>
        private void AddDownloadUrl(string sUrl, WaitHandle cancelEvent, int nIndex) {
            DownloadInst inst = new DownloadInst(new string[] {sUrl},m_sFileDest, cancelEvent, nIndex);
            ThreadPool.QueueUserWorkItem(new WaitCallback(SingleDownload), inst);
        }
        /// <summary>
        /// Runs on a pool thread. Both Downloader events are raised from here and are marshalled to
        /// the UI thread by ProgressChanged and StateChanged.
        /// </summary>
        private void SingleDownload(object data) {
            try{
                DownloadInst inst = (DownloadInst)data;
                Downloader dl = new Downloader();
                dl.ProgressChanged += new DownloadProgressHandler(this.ProgressChanged);
                dl.StateChanged += new DownloadProgressHandler(this.StateChanged);
                dl.Download(inst.URLs[0], inst.Destination, inst.Index, inst.CancelEvent);
            }catch(ThreadAbortException){
                // the runtime ends this pool thread as the program exits: nothing to report
            }catch(System.Exception err){
                // Shown from the pool thread, not the UI thread.
                System.Windows.Forms.MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Queues the update on the UI thread without blocking the download thread.
        /// </summary>
        protected void ProgressChanged(object sender, ProgressEvent e) {
            this.BeginInvoke(new DownloadHandler(ProgressEvent), new object[] { e });
        }
        /// <summary>
        /// Matches the event to its list item by id. Current equal to FileLength (including 0 of 0)
        /// means complete, a negative Current is a failure code, and anything else is progress. The
        /// first two cases lower the running count and store the final State so the timer can start
        /// the next waiting row.
        /// </summary>
        protected void ProgressEvent(ProgressEvent e){
            foreach (ListViewItem item in lstDownload.Items) {
                int nIndex = Convert.ToInt32(item.Tag.ToString());					
                if (nIndex == e.Index){
                    ProgressBar proBar = lstDownload.GetEmbeddedControl(3, item.Index) as ProgressBar;					
                    string sDone = "";
                    if ( e.Current == e.FileLength){
                        sDone = "完了";
                        // The finished size is saved so the download list CSV export can show it.
                        m_VideoData.Tables["Download"].Select(string.Format("Index = {0}",nIndex))[0]["FileSize"] = e.FileLength;
                        if (proBar != null) {
                            lstDownload.RemoveEmbeddedControl(proBar);
                        }
                        m_nDownloadThreads--;
                        if (m_nDownloadThreads < 0){
                            m_nDownloadThreads = 0;
                        }
                        CloseEventSetFlag(nIndex, 2);
                    }
                    else if(e.Current < 0){
                        // Negative codes other than -1 and -2 keep state 3 and leave the status
                        // text empty.
                        int nFlag = 3;
                        switch (e.Current) {
                            case -1:	// canceled
                                sDone = "キャンセル";
                                nFlag = 4;
                                break;
                            case -2: // an error occurred
                                sDone = "エラー発生";
                                nFlag = 5;
                                break;
                        }
                        if (proBar != null) {
                            lstDownload.RemoveEmbeddedControl(proBar);
                        }
                        m_nDownloadThreads--;
                        if (m_nDownloadThreads < 0){
                            m_nDownloadThreads = 0;
                        }
                        CloseEventSetFlag(nIndex, nFlag);
                    }
                    else{
                        // Example: Current 5242880 of FileLength 10485760 shows
                        // "5242880/10485760", and the bar is set from the PercentDone value that
                        // the event supplies.
                        sDone = string.Format("{0}/{1}", e.Current, e.FileLength);
                        proBar.Value = e.PercentDone;
                    }
                    // The third column holds the status text; the second column is set by
                    // StateChangeEvent.
                    item.SubItems[2].Text = sDone;
                    break;
                }
            }
        }
        /// <summary>
        /// Closes and clears the row's cancel event so menuCancel_Click no longer finds one to
        /// signal, then records the final State (2, 4 or 5, or 3 for other failure codes).
        /// </summary>
        private void CloseEventSetFlag(int nIndex, int nFlag){
            DataTable table = m_VideoData.Tables["Download"];
            string sCri = string.Format("Index = {0}",nIndex);
            DataRow[] selectRows = table.Select(sCri);
            if (selectRows.Length > 0){
                foreach (DataRow Row in selectRows){
                    if (Row.IsNull("Event") == false){
                        WaitHandle evwh = (WaitHandle)Row["Event"];
                        evwh.Close();
                    }
                    Row.BeginEdit();
                    Row["Event"] = DBNull.Value;
                    Row["State"] = nFlag;
                    Row.EndEdit();
                    break;//1件しかRowは入っていない筈なのでbreak
                }
            }
        }
        protected void StateChanged(object sender, ProgressEvent e) {
            this.BeginInvoke(new DownloadHandler(StateChangeEvent), new object[]{e});
        }
        /// <summary>
        /// Writes the downloader's state text into the second column, which is headed as the file
        /// name column.
        /// </summary>
        protected void StateChangeEvent(ProgressEvent e){
            foreach (ListViewItem item in lstDownload.Items) {
                int nIndex = Convert.ToInt32(item.Tag.ToString());					
                if (nIndex == e.Index){
                    item.SubItems[1].Text = e.DownloadState;
                    break;
                }
            }
        }
        private delegate void DownloadHandler(ProgressEvent e);
        /// <summary>
        /// Works on the first selected item that has an id. A running download is asked to stop
        /// through its cancel event; a waiting one is cancelled right here, because
        /// timerDownload_Tick only picks rows in State 0.
        /// </summary>
        private void menuCancel_Click(object sender, System.EventArgs e) {
            int nIndex = -1;
            ListViewItem cancelItem = null;
            System.Windows.Forms.ListView.SelectedListViewItemCollection col = lstDownload.SelectedItems;
            foreach (System.Windows.Forms.ListViewItem item in col){
                if (item.Tag != null && item.Tag.ToString() != ""){
                    nIndex = Convert.ToInt32(item.Tag.ToString());
                    cancelItem = item;
                    break;
                }
            }
            if (nIndex != -1){
                DataTable table = m_VideoData.Tables["Download"];
                string sCri = string.Format("Index = {0}",nIndex);
                DataRow[] selectRows = table.Select(sCri);
                if (selectRows.Length > 0){
                    foreach (DataRow Row in selectRows){
                        // Only rows whose download has started hold an event; finished rows had
                        // theirs cleared by CloseEventSetFlag, so cancelling them does nothing.
                        if (Row.IsNull("Event") == false){
                            WaitHandle evwh = (WaitHandle)Row["Event"];
                            ((AutoResetEvent)evwh).Set();
                            break;//1件しかRowは入っていない筈なのでbreak
                        }
                        //待機中はまだダウンロードが始まっていないので、ここでキャンセルにする
                        if ((int)Row["State"] == 0){
                            Row["State"] = 4;
                            // The row never started, so no progress event will arrive to remove
                            // its bar and set the status text; both are done here instead.
                            lstDownload.RemoveEmbeddedControl(lstDownload.GetEmbeddedControl(3, cancelItem.Index));
                            cancelItem.SubItems[2].Text = "キャンセル";
                        }
                    }
                }
            }
        }

        /* Mono on Unix does not hand a URL to the desktop's opener itself */
        internal static void OpenUrl(string sUrl) {
            // Double quotes inside the URL become %22 so the whole URL stays one quoted argument
            // to xdg-open.
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                System.Diagnostics.Process.Start("xdg-open", "\"" + sUrl.Replace("\"", "%22") + "\"");
            }
            else {
                // On other platforms the URL is passed to the shell, which opens it with the
                // default handler.
                System.Diagnostics.Process.Start(sUrl);
            }
        }

        private void menuHomePage_Click(object sender, System.EventArgs e) {
            try{
                // Launch failures are swallowed, as with the list double-clicks.
                OpenUrl("http://videotool.example/");
            }
            catch{
            }
        }

        private void menuHelp_Click(object sender, System.EventArgs e) {
            try{
                OpenUrl("http://videotool.example/help.html");
            }
            catch{
            }
        }
        /* メニュー項目を横断的に動かせる為、共通部分を括りだした */
        private void menuDownloadCsv_Click(object sender, System.EventArgs e) {
            // Download list in CSV format.
            Export(1, 0);
        }
        /// <summary>
        /// Writes the chosen table as comma-separated lines in Shift_JIS: a header, then one line
        /// per row. Only rows in State 2 are written from the download list, and it gets an extra
        /// size column after the URL.
        /// </summary>
        private void Export(int nList, int nFormat) {
            //nListが0なら動画リストをエクスポート、1ならダウンロードリストをセットする
            //nFormatが1ならxsl,0ならcsv
            string Currenttitle;
            if (nList == 0) {
                Currenttitle = "動画リストエクスポート";
            }
            else {
                Currenttitle = "ダウンロードリストエクスポート";
            }
            saveDialog.Title = Currenttitle;

            if (nFormat == 0) {
                saveDialog.Filter = "CSVファイル|*.csv|すべてのファイル|*.*";
                saveDialog.FileName = "movie.csv";
            }
            else {
                saveDialog.Filter = "Excelファイル|*.xsl|すべてのファイル|*.*";
                saveDialog.FileName = "movie.xsl";
            }
            if (saveDialog.ShowDialog() == DialogResult.OK) {
                // Shift_JIS is chosen for the whole file, so text it cannot encode does not come
                // out as written in the lists.
                System.Text.Encoding enc= System.Text.Encoding.GetEncoding("Shift_JIS");
                System.IO.StreamWriter writer = new System.IO.StreamWriter(saveDialog.FileName, false, enc);

                //データを作成する
                System.Text.StringBuilder strText = new System.Text.StringBuilder();

                //カラム(見出し行)を作成
                strText.Append("タイトル,");
                strText.Append("URL,");
                // The header and every data line add the size column under the same condition,
                // which keeps the columns aligned.
                if (nList == 1) {
                    strText.Append("サイズ,");
                }
                strText.Append("長さ,");
                strText.Append("Tags,");
                strText.Append("説明,");
                strText.Append("投稿者,");
                strText.Append("閲覧数,");
                strText.Append("サムネイル");
                writer.WriteLine(strText.ToString());
                strText.Length = 0;

                DataRow[] selectRows;
                if (nList == 0) {
                    selectRows = m_VideoData.Tables["Video"].Select();
                }
                else {
                    DataTable table = m_VideoData.Tables["Download"];
                    // Only completed downloads are exported; the same filter decides in
                    // menuExport_Popup whether the download submenu is enabled.
                    selectRows = table.Select(" State = '2'");//完成済のみ
                }
                if (selectRows.Length > 0) {
                    //データを作る
                    foreach (DataRow sRow in selectRows) {
                        // Each column writes either the escaped value or nothing, followed by a
                        // comma, so a null cell still keeps its column position.
                        if (sRow.IsNull("Title") == false) {
                            strText.Append(MakeCsv(sRow["Title"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (sRow.IsNull("Url") == false) {
                            strText.Append(MakeCsv(sRow["Url"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (nList == 1) {
                            if (sRow.IsNull("FileSize") == false) {
                                strText.Append(MakeCsv(sRow["FileSize"]) + ",");
                            }
                            else {
                                strText.Append(",");
                            }
                        }
                        if (sRow.IsNull("Length_seconds") == false) {
                            strText.Append(MakeCsv(sRow["Length_seconds"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (sRow.IsNull("Tags") == false) {
                            strText.Append(MakeCsv(sRow["Tags"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (sRow.IsNull("Description") == false) {
                            strText.Append(MakeCsv(sRow["Description"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (sRow.IsNull("Author") == false) {
                            strText.Append(MakeCsv(sRow["Author"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (sRow.IsNull("View_count") == false) {
                            strText.Append(MakeCsv(sRow["View_count"]) + ",");
                        }
                        else {
                            strText.Append(",");
                        }
                        if (sRow.IsNull("Thumbnail_url") == false) {
                            strText.Append(MakeCsv(sRow["Thumbnail_url"]));
                        }
                        else {
                            strText.Append("");//最後の列なのでカンマは付けない
                        }
                        writer.WriteLine(strText.ToString());
                        strText.Length = 0;
                    }
                }
                // Closes the writer and with it the file; nothing is written when the dialog is
                // cancelled.
                writer.Close();
            }
        }
        /* 共通化 */
        private void menuExport_Popup(object sender, System.EventArgs e) {
            //ポップアップ時にメニュー項目を調整する為、処理が複雑化、変数増加の為統合
            //動画リスト
            DataTable table = m_VideoData.Tables["Video"];
            // Each export submenu is enabled only when it has something to write: any search
            // result, or any completed download.
            if (table.Rows.Count > 0) {
                menuMovie.Enabled = true;
            }
            else {
                menuMovie.Enabled = false;
            }
            table = null;
            //ダウンロードリスト
            table = m_VideoData.Tables["Download"];
            DataRow[] selectRows = table.Select(" State = '2'");
            if (selectRows.Length > 0) {
                menuDownloadList.Enabled = true;
            }
            else {
                menuDownloadList.Enabled = false;
            }
        }
        /* 動画リストエクスポートをメニュー項目と切り離して、流用出来るように外だし */
        private string MakeCsv(object oData) {
            //Csvのデータとして無効な文字列を置き換える
            string sData = oData.ToString();
            // A field is quoted if it holds a quote, comma, CR or LF, or starts or ends with a
            // space or tab, and inner quotes are doubled. For example, He said "hi", ok becomes
            // "He said ""hi"", ok". Numbers pass through unchanged.
            if (sData.IndexOf('"') > -1 || sData.IndexOf(',') > -1 || sData.IndexOf('\r') > -1 || sData.IndexOf('\n') > -1 ||
                sData.StartsWith(" ") || sData.StartsWith("\t") || sData.EndsWith(" ") || sData.EndsWith("\t")) {
                if (sData.IndexOf('"') > -1) {
                    sData = sData.Replace("\"", "\"\"");
                }
                sData = "\"" + sData + "\"";
            }
            return sData;
        }
        private void menuMovieCsv_Click(object sender, System.EventArgs e) {
            // Search result list in CSV format.
            Export(0, 0);
        }
    }
}
