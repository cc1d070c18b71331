/*
 * Models the feeds the reader polls and the video metadata they report. A MylistFeed remembers a
 * list id and the video ids already seen. FirstCheck fetches the list and marks every entry as
 * seen, and each later Check fetches it again and raises NewArrival for entries not in
 * CheckedVideoIds. FeedChain reuses the same fields and events but treats MylistId as a video id,
 * walking forward through the videos named in descriptions. XmlSerializer stores both types,
 * keeping their fields but not their event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Nico2RSSReader
{
    [Serializable]
    [XmlInclude(typeof(FeedChain))]
    public class MylistFeed
    {
        public string MylistId;
        public List<string> CheckedVideoIds = new List<string>();
        public RSSFeedInfo MylistInfo;

        public event Action<string, bool> ChangeEntryStatus;

        protected void OnChangeEntryStatus(string videoId, bool status)
        {
            if (ChangeEntryStatus != null) ChangeEntryStatus(videoId, status);
        }

        /// <summary>
        /// Public route for outside code to raise the protected event, which the reader subscribes
        /// to and re-raises.
        /// </summary>
        public void NoticeChangeEntryStatus(string videoId, bool status)
        {
            OnChangeEntryStatus(videoId, status);
        }

        public virtual void Check()
        {
            RSSFeedInfo info;
            List<NicoThumbData> datas = NicoAPI.GetMylist(MylistId, out info);
            MylistInfo = info;
            // CheckedVideoIds is not updated here, so an unseen entry is reported again on every
            // Check until its id is added elsewhere.
            foreach (NicoThumbData data in datas.Where(data => !CheckedVideoIds.Contains(data.VideoId)))
            {
                OnNewArrival(MylistId, data);
            }
        }

        public virtual void FirstCheck()
        {
            RSSFeedInfo info;
            List<NicoThumbData> datas = NicoAPI.GetMylist(MylistId, out info);
            MylistInfo = info;
            datas.ForEach(d =>
            {
                CheckedVideoIds.Add(d.VideoId);
            });

        }

        public event Action<string, NicoThumbData> NewArrival;

        protected void OnNewArrival(string mylistId, NicoThumbData data)
        {
            if (NewArrival != null) NewArrival(mylistId, data);
        }
    }

    public class FeedChain : MylistFeed
    {
        public override void Check()
        {
            Chain(NicoAPI.GetThumbDataFromVideoId(MylistId));
        }

        /// <summary>
        /// The method recurses once per link it follows, so stack depth grows with the chain's
        /// length; null thumb data ends the walk.
        /// </summary>
        private void Chain(NicoThumbData data)
        {
            if (data == null) return;
            if (!CheckedVideoIds.Contains(data.VideoId))
            {
                OnNewArrival(MylistId, data);
            }
            data = GetNextFeed(data);
            if(data != null) Chain(data);
        }

        private NicoThumbData GetNextFeed(NicoThumbData data)
        {
            string desc = data.Description;
            // The next part is the video named in the description with the smallest number above
            // this one's: the digits of all id prefixes count up together as videos are posted.
            long current = long.Parse(data.VideoId.Substring(2));
            // Example: for current sm100 with sm90, nm150 and so120 in the description, so120 is
            // picked; sm90 is skipped because it is not above 100, and nm150 because it is larger
            // than 120.
            Match next = Regex.Matches(desc, "(?:sm|nm|so)(\\d+)").Cast<Match>()
                .Where(m => long.Parse(m.Groups[1].Value) > current)
                .OrderBy(m => long.Parse(m.Groups[1].Value)).FirstOrDefault();
            // next.Value is the whole match including its prefix, such as "so120".
            return next == null ? null : NicoAPI.GetThumbDataFromVideoId(next.Value);
        }

        public override void FirstCheck()
        {
            // Nothing is added to CheckedVideoIds, so the first check reports every part.
            RSSFeedInfo info = new RSSFeedInfo();
            // The title of the video named by MylistId is placed into the feed's title and
            // description text; FeedCount is fixed at 1 and Url is left empty.
            NicoThumbData data = NicoAPI.GetThumbDataFromVideoId(MylistId);
            info.Author = "Nico2RSSReader";
            info.Title = string.Format("【RSSChain】[{0}]の動画チェーン", data.Title);
            info.Description = string.Format("【RSSChain】[{0}]の動画チェーン\r\nこのリストはNico2ReaderのRSSチェーン機能によって作成されました", data.Title);
            info.FeedCount = 1;
            info.Url = "";
            info.Update = DateTime.Now;
            MylistInfo = info;
        }
    }

    [Serializable]
    public class RSSFeedInfo
    {
        public string Title;
        public string Description;
        public DateTime Update;
        public string Author;
        public string Url;
        public int FeedCount;

    }

    [Serializable]
    public class NicoThumbData
    {
        public string Title;
        public string VideoId;
        public DateTime Publish;
        public DateTime Update;
        public string ThumbnailUrl;
        public Size ThumbnailSize;
        public string Description;
        public DateTime VideoLength;
        public int ViewCount;
        public int CommentCount;
        public int MylistCount;

        public void Navigate()
        {
            // Opens the watch page with the shell's default handler for the link, normally the
            // browser. Mono on Linux opens no link itself, so there the desktop's xdg-open does.
            string url = string.Format("http://nicovideo.jp/watch/{0}", VideoId);
            if (Environment.OSVersion.Platform == PlatformID.Unix) System.Diagnostics.Process.Start("xdg-open", url);
            else System.Diagnostics.Process.Start(url);
        }



    }
}
