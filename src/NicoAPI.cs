/*
 * Fetches XML from the video site and turns it into NicoThumbData records. GetMylist reads a
 * mylist's RSS 2.0 channel, and GetThumbDataFromVideoId reads the thumbnail-info API for one
 * video. Both go through Get, which sends the shared session's cookies and parses the response
 * into an XPath navigator. Mylist items keep most of their fields inside an HTML description, so
 * those fields are pulled out with regular expressions in Find, then converted by ParseLength and
 * ParseCount. HTTP and parse errors are not caught here; they reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.XPath;

namespace Nico2RSSReader
{
    public class NicoAPI
    {
        /// <summary>
        /// Every request carries this session's cookies, and the site's answers add to them.
        /// </summary>
        public static NicoSession Session = new NicoSession(new CookieContainer());

        public static List<NicoThumbData> GetMylist(string mylistId, out RSSFeedInfo info)
        {
            XPathNavigator channel = Get(string.Format("http://www.nicovideo.jp/mylist/{0}?rss=2.0", mylistId)).SelectSingleNode("/rss/channel");
            // The dc prefix must be registered on this manager before dc:creator can be selected.
            XmlNamespaceManager ns = new XmlNamespaceManager(channel.NameTable);
            ns.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            XPathNodeIterator items = channel.Select("item");
            info = new RSSFeedInfo();
            info.Title = channel.SelectSingleNode("title").Value;
            info.Description = channel.SelectSingleNode("description").Value;
            // With the invariant culture, the day and month names are read the same way under any
            // machine locale.
            info.Update = DateTime.Parse(channel.SelectSingleNode("lastBuildDate").Value, CultureInfo.InvariantCulture);
            info.Author = channel.SelectSingleNode("dc:creator", ns).Value;
            info.Url = channel.SelectSingleNode("link").Value;
            // FeedCount is the number of item elements in the feed.
            info.FeedCount = items.Count;

            List<NicoThumbData> datas = new List<NicoThumbData>();
            foreach (XPathNavigator item in items)
            {
                string link = item.SelectSingleNode("link").Value;
                string html = item.SelectSingleNode("description").Value;
                // Only matches an img tag whose src, width and height come in that order with
                // double quotes. When nothing matches, the groups are empty and the int.Parse
                // calls below throw FormatException.
                Match img = Regex.Match(html, "<img [^>]*src=\"([^\"]*)\" width=\"(\\d+)\" height=\"(\\d+)\"");
                NicoThumbData data = new NicoThumbData();
                data.Title = item.SelectSingleNode("title").Value;
                // The video id is the last path segment of the link, so a link ending in /sm102
                // gives sm102.
                data.VideoId = link.Substring(link.LastIndexOf('/') + 1);
                data.Update = DateTime.Parse(item.SelectSingleNode("pubDate").Value, CultureInfo.InvariantCulture);
                data.ThumbnailUrl = img.Groups[1].Value;
                data.ThumbnailSize = new Size(int.Parse(img.Groups[2].Value), int.Parse(img.Groups[3].Value));
                // Only the description text is HTML-decoded; the other extracted fields are used
                // as they appear.
                data.Description = HttpUtility.HtmlDecode(Find(html, "description", "p"));
                data.VideoLength = ParseLength(Find(html, "info-length", "strong"));
                // The date text uses a full-width colon, which is replaced with ':' so that it
                // matches the exact pattern.
                data.Publish = DateTime.ParseExact(Find(html, "info-date", "strong").Replace('：', ':'), "yyyy年MM月dd日 HH:mm:ss", CultureInfo.InvariantCulture);
                data.ViewCount = ParseCount(Find(html, "numbers-view", "strong"));
                data.CommentCount = ParseCount(Find(html, "numbers-res", "strong"));
                data.MylistCount = ParseCount(Find(html, "numbers-mylist", "strong"));
                datas.Add(data);
            }
            return datas;
        }

        /// <summary>
        /// Returns null when the site answers that the video is not found or deleted.
        /// </summary>
        public static NicoThumbData GetThumbDataFromVideoId(string videoId)
        {
            // The status='ok' filter makes any other response status yield no thumb node, hence
            // the null return.
            XPathNavigator thumb = Get("http://ext.nicovideo.jp/api/getthumbinfo/" + videoId).SelectSingleNode("/nicovideo_thumb_response[@status='ok']/thumb");
            if (thumb == null) return null;
            NicoThumbData data = new NicoThumbData();
            data.Title = thumb.SelectSingleNode("title").Value;
            data.VideoId = thumb.SelectSingleNode("video_id").Value;
            data.Description = thumb.SelectSingleNode("description").Value;
            data.ThumbnailUrl = thumb.SelectSingleNode("thumbnail_url").Value;
            data.Publish = DateTime.Parse(thumb.SelectSingleNode("first_retrieve").Value, CultureInfo.InvariantCulture);
            // This API gives only the first-retrieve time, so Update reuses Publish.
            data.Update = data.Publish;
            data.VideoLength = ParseLength(thumb.SelectSingleNode("length").Value);
            data.ViewCount = ParseCount(thumb.SelectSingleNode("view_counter").Value);
            data.CommentCount = ParseCount(thumb.SelectSingleNode("comment_num").Value);
            data.MylistCount = ParseCount(thumb.SelectSingleNode("mylist_counter").Value);
            return data;
        }

        private static XPathNavigator Get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // All requests share one container, so cookies the site sets are sent with later
            // calls.
            request.CookieContainer = Session.Cookie;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                // XPathDocument reads the whole stream while it is still open, so the navigator
                // stays usable after the using blocks dispose the response.
                return new XPathDocument(stream).CreateNavigator();
            }
        }

        /// <summary>
        /// The text of the first element of class nico-{name} in a mylist item's description.
        /// </summary>
        private static string Find(string html, string name, string tag)
        {
            // The lazy group stops at the first closing tag of the given kind. If there is no
            // match, the result is an empty string.
            return Regex.Match(html, "class=\"nico-" + name + "\"[^>]*>(.*?)</" + tag + ">").Groups[1].Value;
        }

        private static DateTime ParseLength(string length)
        {
            string[] parts = length.Split(':');
            // The length is stored as an offset from DateTime's minimum value: "3:45" becomes
            // 00:03:45, and minutes above 59 carry over, so "75:00" becomes 01:15:00.
            return new DateTime().AddMinutes(int.Parse(parts[0])).AddSeconds(int.Parse(parts[1]));
        }

        private static int ParseCount(string count)
        {
            // Only thousands separators are allowed, so "1,234" gives 1234, while a sign or
            // surrounding spaces throw FormatException.
            return int.Parse(count, NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        }
    }
}
