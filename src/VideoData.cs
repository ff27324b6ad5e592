/*
 * Holds the details of one found video, such as title, length in seconds, views, tags,
 * description, author, links and search word.
 */
using System;

namespace YoutubeNet
{
    public struct VideoData
    {
        /// <summary>
        /// The argument is never read. A struct constructor must assign every field, so this sets
        /// strings to empty, numbers to zero and MakeDate to the current local time.
        /// </summary>
        public VideoData(int nDefault)
        {
            sTitle = "";
            nIndex = 0;
            nLength_seconds = 0;
            nView_count = 0;
            sUrl = "";
            sTags = "";
            sThumbnail_url = "";
            sDescription = "";
            sID = "";
            sAuthor = "";
            sVideo_list_id = "";
            nImageNumber = 0;
            sSearchWord = "";

            MakeDate = DateTime.Now;
        }

        public string sTitle;
        public int nLength_seconds;
        public int nView_count;
        public string sUrl;
        public string sTags;
        public string sThumbnail_url;
        public string sDescription;
        public string sID;
        public string sAuthor;
        public string sVideo_list_id;
        public int nImageNumber;
        public string sSearchWord;
        public int nIndex;
        public DateTime MakeDate;
    }
}
