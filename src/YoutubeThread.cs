/*
 * Runs a YouTube video lookup on a background thread and reports what it finds through three
 * events. StartThread runs YoutubeReader on a new thread, which does one of two things with
 * m_sKeyword: it scans a web page for watch links (DownloadVideo, then InsertVideoDetail), or it
 * runs a paged tag search (Youtube, then Import). Each video found becomes a VideoData, may get
 * two thumbnails from MakeThumbnail, and is raised through SendImage and SendVideoData. m_Index
 * and m_ImageListNumber count along as videos are sent. The url list holds every URL recorded in
 * the current run so repeats are skipped, and it is emptied when the run ends.
 */
namespace YoutubeNet
{
	using System;
	using System.Data;
	using System.Drawing;
	using System.IO;
	using System.Net;
	using System.ComponentModel;
    using System.Threading;
	using System.Web;
    using System.Text;
    using System.Collections;
    using System.Windows.Forms;

    using mshtml;

    /// <summary>
    /// YOUTUBEツール Thread用クラス
    /// </summary>
    public class YoutubeThread : System.ComponentModel.Component
    {
        //完了のデリゲート
        public delegate void MakeCompleteHandler(string sResult);
        /// <summary>
        /// Raised with a page number as each page of tag-search results arrives, and once more from
        /// YoutubeReader's finally block with a fixed completion string when the run ends, whether
        /// it succeeded or not; like the other events it fires on the worker thread.
        /// </summary>
        public event MakeCompleteHandler MakeComplete;
        //ビデオデータ作成のデリゲート
        public delegate void SendVideoDataHandler(VideoData data);
        /// <summary>
        /// Raised once per accepted video, after SendImage when a thumbnail was made; handlers run
        /// on the worker thread, so form code must marshal to its UI thread itself.
        /// </summary>
        public event SendVideoDataHandler SendVideoData;    //ビデオデータ
        //画像送信のデリゲート
        public delegate void SendImageHandler(string sUrl, Image Thumbnail, Image LargeIcon);
        /// <summary>
        /// Carries the video URL with a 64x64 thumbnail and a 100x100 icon; both images are
        /// disposed as soon as the handler returns, so a handler that keeps them must copy them
        /// during the call.
        /// </summary>
        public event SendImageHandler SendImage;

        // Define the container
        private System.ComponentModel.Container components = null;
        // Define the threads
        public Thread MainThread = null;
        // Define local variables
        private ArrayList url = new ArrayList();	    //URLを保持
        /// <summary>
        /// 定数
        /// </summary>
        private const int downloadBlockSize = 1024;

        /// <summary>
        /// 検索ワード
        /// </summary>
        public string m_sKeyword;
        /// <summary>
        /// Image-list slot to give the next video that has a thumbnail; it is copied into
        /// VideoData.nImageNumber and advanced only when an image was actually sent.
        /// </summary>
        public int m_ImageListNumber;   //画像リストのインデックス
        /// <summary>
        /// Running counter copied into each VideoData.nIndex; it is raised once when a run starts
        /// and once after every video sent, so a run starting from 0 gives its first video index 1.
        /// </summary>
        public int m_Index;

        /// <param name="container"></param>
        public YoutubeThread(System.ComponentModel.IContainer container)
        {
            // Adding the component to the container lets the container dispose it along with the
            // other designer components.
            container.Add(this);
            InitializeComponent();
        }
        public YoutubeThread()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        //-----------------------------------------
        // パブリック関数
        //-----------------------------------------
        /// <summary>
        /// スレッド開始
        /// </summary>
        public void StartThread()
        {
            //スレッド
            MainThread = new Thread(new ThreadStart(this.YoutubeReader));
            // Everything from here on runs on the new thread, so the public fields must be set
            // before this call; WaitStopThread and AbortThread only act while this thread is
            // alive.
            MainThread.Start();
        }
        /// <summary>
        /// スレッド終了待ち
        /// </summary>
        public void WaitStopThread()
        {
            if(MainThread != null && MainThread.IsAlive)
            {
                // Blocks the caller until YoutubeReader returns, including its finally block that
                // raises the completion event.
                MainThread.Join();
            }
        }
        /// <summary>
        /// スレッド終了
        /// </summary>
        public void AbortThread()
        {
            if(MainThread != null && MainThread.IsAlive)
            {
                // Aborting raises ThreadAbortException inside YoutubeReader, so its finally block
                // still raises MakeComplete and clears the URL list.
                MainThread.Abort();
            }
        }
        //-----------------------------------------
        // プライベート関数
        //-----------------------------------------
        /// <summary>
        /// ユーチューブを読み込む
        /// </summary>
        private void YoutubeReader()
        {
            try
            {
                m_Index ++;

                if(m_sKeyword.Length>7 && m_sKeyword.Substring(0,7) == "http://")
                {
                    DownloadVideo(m_sKeyword,0);
                }
                else
                {
                    Youtube();
                }
		    }
            catch(System.Exception e)
            {
                Console.Write(e.ToString());
            }
	        finally
	        {
                //完了
                MakeComplete("終了");
                // Emptying the list means duplicate checks apply within one run only, so a later
                // run can send the same videos again.
                url.Clear();
	        }
	    }
        /// <summary>
        /// ユーチューブ読み込み
        /// </summary>
        /// <returns></returns>
        private void Youtube()
	    {
            Encoding myEncoding = System.Text.Encoding.UTF8;
            // The keyword is URL-encoded as UTF-8 so spaces and non-ASCII tags survive in the
            // query string.
            string word = HttpUtility.UrlEncode(m_sKeyword, myEncoding);

            //APIのセットアップ
            string sAPI = "http://www.youtube.com/api2_rest?";
            sAPI += "method=youtube.videos.list_by_tag";
            // The {0} left in the string is the page number, filled in by string.Format in Import
            // on each pass.
            sAPI += "&dev_id=YOUR_DEV_ID&page={0}";
		    sAPI = sAPI + "&tag=" + word;

            // Import blocks until the search runs out of pages or throws; any exception goes up to
            // YoutubeReader's catch.
            Import(sAPI);
	    }
        /// <summary>
        /// インポート
        /// </summary>
        /// <param name="sUri"></param>
        private void Import(string sUri)
        {
            bool bLoop = true;
            int nCount = 1;

            // The loop has no counter limit; it ends only when a page's XML yields no "video"
            // table, or when an exception leaves the method.
            while( bLoop )
            {
                // Pages are numbered from 1, so the first request uses page=1, the next page=2,
                // and so on.
                string Uri = string.Format(sUri, nCount);

                //XML読み込みの雛形
                string strResult;
                using (WebClient objWebClient = new System.Net.WebClient())
                using (Stream objStream = objWebClient.OpenRead(Uri))
                {
                    StreamReader objStreamReader = new StreamReader(objStream);
                    strResult = objStreamReader.ReadToEnd();
                    objStreamReader.Close();
                    objStream.Close();
                }

                //DATASETの設定
                DataSet ds = new DataSet();
                StringReader stream = new StringReader(strResult);
                // ReadXml infers tables from the response elements, so each <video> element
                // becomes a row of a table named "video" with one column per child element.
                ds.ReadXml(stream);

                // 読み込み
                DataTable objVideoTable = ds.Tables["video"];
                // A page without any video elements is taken as the end of the results, so the
                // loop stops here.
                if( objVideoTable == null ) return;

                // 進捗を報告
                string backStr = string.Format("{0}", nCount);
                MakeComplete(backStr);

                foreach (DataRow objVideoRow in ds.Tables["video"].Rows)
                {
                    Image ThumbnailImg = null;
                    Image LargeIcon = null;
                    // Starts true and is cleared when there is no usable thumbnail URL or when
                    // downloading or resizing the thumbnail fails.
                    bool bImage = true;
                                  
                    //追加済みのビデオは省く
                    if(!objVideoRow.IsNull("url") && !IsExistUrl(objVideoRow["url"].ToString()))
                    {
                        //サムネイルファイル
                        if( objVideoRow.IsNull("thumbnail_url") )
                        {
                            // The null check does not skip the next read; a null field's ToString
                            // gives an empty string, which the empty test below also catches.
                            bImage = false;
                        }
                        string sThumbnailUrl = objVideoRow["thumbnail_url"].ToString();
                        if( sThumbnailUrl == "" )
                        {
                            bImage = false;
                        }
                        //サムネイル作成
                        if( bImage )
                        {
                            // On failure MakeThumbnail leaves bImage false, and the video is still
                            // sent below, only with image index 0.
                            bImage = MakeThumbnail(sThumbnailUrl, ref ThumbnailImg, ref LargeIcon);
                        }

                        // Every field of the new VideoData is filled from the row by SetRowData,
                        // which also stamps the search word and the current m_Index.
                        VideoData data = new VideoData(0);

                        //行データを解析
                        SetRowData(objVideoRow, ref data);

                        //URLを記録
                        url.Add(data.sUrl);

                        if( bImage )
                        {
                            if(data.sUrl != null && data.sUrl != "")
                            {
                                //画像送信
                                SendImage(data.sUrl, ThumbnailImg, LargeIcon);
                                // The image index is assigned only after SendImage, so a handler
                                // adding images to a list in call order gets the slot that matches
                                // nImageNumber.
                                data.nImageNumber = m_ImageListNumber;
                                //ビデオデータ送信
                                SendVideoData(data);
                                //画像リストインデックス加算
                                m_ImageListNumber ++;
                            }
                            // When a thumbnail was made but the URL is empty, nothing is sent and
                            // the images are only disposed here.
                            ThumbnailImg.Dispose();
                            ThumbnailImg = null;
                            LargeIcon.Dispose();
                            LargeIcon = null;
                        }
                        else
                        {
                            // Slot 0 serves as the image index for videos without their own
                            // thumbnail.
                            data.nImageNumber = 0;
                            //ビデオデータ送
                            SendVideoData(data);
                        }
                        // Counts every video handed out, including ones sent without an image.
                        m_Index++;
                    }
                }
                // Moves to the next results page, which the format string turns into the next
                // page= value.
                nCount++;
            }
        }
        /// <summary>
        /// 行データ取得
        /// </summary>
        /// <param name="drVideoRow"></param>
        /// <param name="data"></param>
        private void SetRowData(DataRow drVideoRow, ref VideoData data)
        {
            //タイトル
            if(!drVideoRow.IsNull("title"))
            {
                data.sTitle = drVideoRow["title"].ToString();
            }
            //再生時間
            if(!drVideoRow.IsNull("length_seconds"))
            {
                // Numbers are parsed from their text with Convert.ToInt32; non-numeric text throws
                // FormatException, which leaves Import and ends the whole run in YoutubeReader's
                // catch.
                data.nLength_seconds = System.Convert.ToInt32(drVideoRow["length_seconds"].ToString());
            }
            //再生回数
            if(!drVideoRow.IsNull("view_count"))
            {
                data.nView_count = System.Convert.ToInt32(drVideoRow["view_count"].ToString());
            }
            //ビデオURL
            if(!drVideoRow.IsNull("url"))
            {
                data.sUrl = drVideoRow["url"].ToString();
            }
            //タグ
            if(!drVideoRow.IsNull("tags"))
            {
                data.sTags = drVideoRow["tags"].ToString();
            }
            //サムネイルURL
            if(!drVideoRow.IsNull("thumbnail_url"))
            {
                data.sThumbnail_url = drVideoRow["thumbnail_url"].ToString();
            }
            //説明
            if(!drVideoRow.IsNull("description"))
            {
                data.sDescription = drVideoRow["description"].ToString();
            }
            //ビデオID
            if(!drVideoRow.IsNull("id"))
            {
                data.sID = drVideoRow["id"].ToString();
            }
            //オーナーID
            if(!drVideoRow.IsNull("author"))
            {
                data.sAuthor = drVideoRow["author"].ToString();
            }
            //ビデオリストID
            if(!drVideoRow.IsNull("video_list_Id"))
            {
                data.sVideo_list_id = drVideoRow["video_list_Id"].ToString();
            }
            // Videos from the tag search carry the keyword they were found with, whereas
            // InsertVideoDetail sets an empty search word.
            data.sSearchWord = m_sKeyword;
            // Uses the counter as it stands when the row is parsed; the caller raises it after the
            // video is sent.
            data.nIndex = m_Index;
        }
        /// <summary>
        /// 同じURLがあるか？
        /// </summary>
        /// <param name="sUrl"></param>
        /// <returns></returns>
        private bool IsExistUrl(string sUrl)
        {
            // A linear, case-sensitive ordinal comparison over every URL recorded this run, so its
            // cost grows with the number of videos already sent.
            foreach(string url1 in url)
            {
                if(sUrl == url1)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// URLのアドレスからビデオファイルをダウンロード
        /// </summary>
        /// <param name="sUrl"></param>
        /// <param name="nHierarchy"></param>
        /// <returns></returns>
        private bool DownloadVideo(string sUrl, int nHierarchy)
        {

            // A watch-page address is handled directly and ends recursion at any depth, because
            // this check comes before the depth test.
            string sLower = sUrl.ToLower();
            if(sLower.IndexOf("www.youtube.com/watch?") != -1)
            {
                if(!IsExistUrl(sUrl))
                {
                    InsertVideoDetail(sUrl);
                }
                return true;
            }

            // Depth starts at 0 from YoutubeReader, so only the first page is loaded (depth 1);
            // links found on it come back at depth 2 and are followed only if they are watch
            // addresses.
            nHierarchy ++;
            if(nHierarchy > 1)
            {
                return true;
            }

            // Stays null if loading throws before the assignment; the link-reading block below
            // then fails inside its own try, and the method still returns true.
            HTMLDocumentClass	document = null;
            try
            {
	            //勝手にリダイレクトして画面レイアウトが崩れるのを防止
	            HTMLDocumentClass NewDocument = new HTMLDocumentClass();
	            IHTMLDocument2 NewDocument2 = NewDocument as IHTMLDocument2;
	            IHTMLDocument4 NewDocument4 = NewDocument as IHTMLDocument4;
	            // A document needs written content before createDocumentFromUrl can be called on
	            // it, so an empty html page is written and closed first.
	            NewDocument2.write(new object[] { "<html></html>" } );
	            NewDocument2.close();

	            document = NewDocument4.createDocumentFromUrl(sUrl, null) as HTMLDocumentClass;
	            //ドキュメント読み込み
                DateTime startTime = System.DateTime.Now;
	            // The page loads asynchronously, so readyState is polled every 70 ms, with
	            // Application.DoEvents pumping messages between checks so loading can progress on
	            // this thread.
	            while(document.readyState != "complete")
	            {
                    TimeSpan ts = System.DateTime.Now.Subtract(startTime);
                    if( ts.TotalSeconds > 45)
			        {
		                return false; //45秒以上経過したらあきらめる
	                }
		            // With the 45-second limit, this loop makes at most about 640 polls before
		            // giving up.
		            System.Threading.Thread.Sleep(70);
                    Application.DoEvents();
	            }
            }
	        catch(Exception ex)
	        {
		        Console.Write(ex.ToString());
	        }
            try
            {
	            //リンクを取得する
                IHTMLElementCollection oCollection = document.getElementsByTagName("a");
                foreach (IHTMLElement element in oCollection)
                {
                    // Each link is cast from the generic element to the anchor class to reach its
                    // href.
                    HTMLAnchorElementClass oLink = element as HTMLAnchorElementClass;
                    if(oLink.href != null)
		            {
			            string sURL = oLink.href; //URLを取得

			            //メールは除外する
			            if(sURL.IndexOf("mailto:") <0)
			            {
				            // Each non-mail link is passed back at the current depth, so a watch
				            // link is sent at once and any other link stops at the depth check.
				            DownloadVideo(sURL, nHierarchy);
     			        }
		            }
	            }
            }
	        catch(Exception ex)
	        {
		        Console.Write(ex.ToString());
	        }
	        // Returns true even when the link scan failed; only a page load that times out returns
	        // false.
	        return true;
        }
        /// <summary>
        /// ビデオ詳細情報を取得して送信する
        /// </summary>
        /// <param name="sUrl"></param>
        /// <returns></returns>
        private bool InsertVideoDetail(string sUrl)
        {
	        //URLチェック
	        if(sUrl.Length < 25)
	        {
		        return false;
	        }
	        string sLower = sUrl.ToLower();
	        int nTop;
            if( (nTop = sLower.IndexOf("www.youtube.com/watch?") ) == -1 )
	        {
		        return false;
	        }

	        string sID = sUrl.Substring(nTop + 22);
	        sLower = sID.ToLower();

	        //ビデオIDを検索
	        int nVideoID;
	        if( (nVideoID = sLower.IndexOf("v=") ) == -1 )
	        {
		        return  false;
	        }
	        // The ID is everything after the first "v=" up to the next "&", so the example above
	        // gives "abc&feature=x" and then "abc"; without an "&" the rest of the string is kept.
	        string sVideoID = sID.Substring(nVideoID + 2);
            if( (nTop = sVideoID.IndexOf("&") ) != -1 )
            {
                sVideoID = sVideoID.Substring(0,nTop);
            }

            //APIのセットアップ
            string sAPI = "http://www.youtube.com/api2_rest?method=youtube.videos.get_details&";
            // The video ID is appended as it was cut from the URL, without further encoding.
            sAPI += "&dev_id=YOUR_DEV_ID&video_id=" + sVideoID;

            //読み込み
            string strResult;
            using (WebClient objWebClient = new System.Net.WebClient())
            using (Stream objStream = objWebClient.OpenRead(sAPI))
            {
                StreamReader objStreamReader = new StreamReader(objStream);
                strResult = objStreamReader.ReadToEnd();
                objStreamReader.Close();
                objStream.Close();
            }

            DataSet ds = new DataSet();
            StringReader stream = new StringReader(strResult);
            ds.ReadXml(stream);

            DataTable objVideoTable = ds.Tables["video_details"];
            // A response without a video_details element, such as an error reply, produces no
            // table, and the URL is then neither recorded nor sent.
            if( objVideoTable == null ) return false;

            DataRow objVideoRow = ds.Tables["video_details"].Rows[0];

            //行データを追加
            if(objVideoRow != null)
            {
                Image ThumbnailImg = null;
                Image LargeIcon = null;
                bool bImage = false;

                // Unlike the tag search, the URL kept here is the watch address as found, not a
                // value from the API response.
                VideoData data = new VideoData(0);

                //ビデオURL
                data.sUrl = sUrl;
                //タイトル
                if(!objVideoRow.IsNull("title"))
                {
                    data.sTitle = objVideoRow["title"].ToString();
                }
                //再生時間
                if(!objVideoRow.IsNull("length_seconds"))
                {
                    data.nLength_seconds = System.Convert.ToInt32(objVideoRow["length_seconds"].ToString());
                }
                //再生回数
                if(!objVideoRow.IsNull("view_count"))
                {
                    data.nView_count = System.Convert.ToInt32(objVideoRow["view_count"].ToString());
                }
                //タグ
                if(!objVideoRow.IsNull("tags"))
                {
                    data.sTags = objVideoRow["tags"].ToString();
                }
                //サムネイルURL
                if(!objVideoRow.IsNull("thumbnail_url"))
                {
                    data.sThumbnail_url = objVideoRow["thumbnail_url"].ToString();
                    // A thumbnail is fetched only when the response has a thumbnail_url; otherwise
                    // bImage stays false and the video is sent with image index 0.
                    bImage = MakeThumbnail(data.sThumbnail_url, ref ThumbnailImg, ref LargeIcon);
                }
                //説明
                if(!objVideoRow.IsNull("description"))
                {
                    data.sDescription = objVideoRow["description"].ToString();
                }
                //オーナーID
                if(!objVideoRow.IsNull("author"))
                {
                    data.sAuthor = objVideoRow["author"].ToString();
                }
                //サムネイルURL
                if(!objVideoRow.IsNull("thumbnail_url"))
                {
                    data.sThumbnail_url = objVideoRow["thumbnail_url"].ToString();
                }

                // An empty search word marks videos found from a page address rather than from a
                // tag search.
                data.sSearchWord = "";
                data.nIndex = m_Index;

                //URLを記録
                url.Add(data.sUrl);

                // Same sending rule as in Import: image first, then data with its image slot, and
                // the images are disposed whether or not they were sent.
                if( bImage )
                {
                    if(data.sUrl != null && data.sUrl != "")
                    {
                        //画像送信
                        SendImage(data.sUrl, ThumbnailImg, LargeIcon);
                        data.nImageNumber = m_ImageListNumber;
                        //ビデオデータ送信
                        SendVideoData(data);
                        //画像リストインデックス加算
                        m_ImageListNumber ++;
                    }
                    ThumbnailImg.Dispose();
                    ThumbnailImg = null;
                    LargeIcon.Dispose();
                    LargeIcon = null;
                }
                else
                {
                    data.nImageNumber = 0;
                    //ビデオデータ送信
                    SendVideoData(data);
                }
                // Counts the video just as Import does, so indexes keep rising across both paths
                // within a run.
                m_Index++;
            }
            return true;
        }
        /// <summary>
        /// サムネイル画像を作る
        /// </summary>
        /// <param name="sThumbnailUrl"></param>
        /// <param name="ThumbnailImg"></param>
        /// <param name="LargeIcon"></param>
        /// <returns></returns>
        private bool MakeThumbnail(string sThumbnailUrl, ref Image ThumbnailImg, ref Image LargeIcon)
        {
            WebClient thumbnailWebClient = null;
            Stream thumbnailStream = null;
            bool bRet = true;

            try
            {
                thumbnailWebClient = new WebClient();
                // Any download or decode error, including a bad URL, is caught below and reported
                // only as a false return, with both out images left unchanged.
                thumbnailStream = thumbnailWebClient.OpenRead(sThumbnailUrl);

                //リサイズ
                Image image = Image.FromStream(thumbnailStream);
                // Both sizes are cut from the same decoded image, which is disposed right after;
                // the 64x64 and 100x100 copies belong to the caller, who disposes them after
                // sending.
                ThumbnailImg = image.GetThumbnailImage(64, 64, null, System.IntPtr.Zero);
                LargeIcon = image.GetThumbnailImage(100, 100, null, System.IntPtr.Zero);
                image.Dispose();
                image = null;
            }
            catch
            {
                bRet = false;
            }
            finally
            {
                // The stream and client are released in finally, so they are freed even when the
                // image download or decode fails.
                if(thumbnailStream != null)
                {
                    thumbnailStream.Close();
                }
                if( thumbnailWebClient != null)
                {
                    thumbnailWebClient.Dispose();
                }
            }
            return bRet;
        }
	    #region Windows フォーム デザイナによって生成されたコード 

	    /// <summary> 
	    /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
	    /// コード エディタで変更しないでください。
	    /// </summary>
	    private void InitializeComponent()
	    {
		    components = new System.ComponentModel.Container();
	    }
	    #endregion

    }
}
