/*
 * Integration tests that run NicoAPI and RSSReader against a local HTTP server process serving a
 * data file the tests edit. SiteFixture starts the server once per test class and routes default
 * web requests through it as a proxy. xUnit builds a new SiteTests for each test, so the
 * constructor resets both the data and the session every time. Update subscribes to the reader's
 * events and blocks until EndArrival, returning the event order to compare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Nico2RSSReader;
using Xunit;

namespace Nico2RSSReader.Tests
{
    /// <summary>
    /// Starts the site's stand-in on a copy of the sample data and points the HTTP proxy at it.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly string DataFile = Path.GetTempFileName();
        private readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private readonly Process site;

        public SiteFixture()
        {
            // Port 0 lets the OS pick a free port; the listener is then stopped so the server
            // process can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            site = Process.Start(new ProcessStartInfo("python3", string.Format("{0} {1} {2}", Path.Combine(stubs, "site.py"), port, DataFile)) { UseShellExecute = false });
            // Polls up to 100 times at 100 ms intervals, about ten seconds in total. If the port
            // never accepts, the loop ends quietly and the tests fail later.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // NicoAPI.Get sets no proxy of its own, so its site URLs go through this default
            // proxy.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        /// <summary>
        /// Puts the sample data back, as each test starts from it.
        /// </summary>
        public void Reset()
        {
            File.Copy(Path.Combine(stubs, "site.xml"), DataFile, true);
        }

        /// <summary>
        /// Loads the data file, lets the caller change its root element, and writes it back.
        /// </summary>
        public void Edit(Action<XElement> change)
        {
            XDocument site = XDocument.Load(DataFile);
            change(site.Root);
            site.Save(DataFile);
        }

        public void Dispose()
        {
            site.Kill();
            File.Delete(DataFile);
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture site;

        public SiteTests(SiteFixture site)
        {
            this.site = site;
            site.Reset();
            NicoAPI.Session = new NicoSession(new CookieContainer());
        }

        private void AddToMylist(string mylistId, string videoId)
        {
            // Single throws if the mylist id is missing or appears more than once.
            site.Edit(root => root.Elements("mylist").Single(m => (string)m.Attribute("id") == mylistId)
                .Add(new XElement("entry", new XAttribute("video", videoId), new XAttribute("added", "2026-12-13T09:00:00+09:00"))));
        }

        /// <summary>
        /// Runs one update and returns its events in order: "start", each arrival's video id, "end".
        /// </summary>
        private static List<string> Update(RSSReader reader)
        {
            // Handlers are added on every call and never removed, so later calls on the same
            // reader also append to earlier lists; each call returns only its own list.
            List<string> events = new List<string>();
            ManualResetEvent ended = new ManualResetEvent(false);
            reader.StartArrival += () => events.Add("start");
            reader.NewArrival += (mylistId, data) => events.Add(data.VideoId);
            reader.EndArrival += () =>
            {
                events.Add("end");
                ended.Set();
            };
            reader.Update();
            // Fails the test if the check does not end within 20 seconds.
            Assert.True(ended.WaitOne(20000));
            return events;
        }

        private static RSSReader Watch(params MylistFeed[] feeds)
        {
            RSSReader reader = new RSSReader();
            foreach (MylistFeed feed in feeds)
            {
                // FirstCheck runs before the feed is added, in the same order as the form's
                // AddFeed.
                feed.FirstCheck();
                reader.Feeds.Add(feed);
                reader.NoticeAddFeeds(feed);
            }
            return reader;
        }

        [Fact]
        public void UpdateReportsVideosAddedAfterFirstCheckUntilTicked()
        {
            MylistFeed feed = new MylistFeed { MylistId = "1001" };
            RSSReader reader = Watch(feed);
            Assert.Equal("マイリスト 作業用BGM‐ニコニコ動画", feed.MylistInfo.Title);
            // The first update reports nothing, so videos already present at FirstCheck count as
            // seen.
            Assert.Equal(new[] { "start", "end" }, Update(reader));

            AddToMylist("1001", "sm102");
            NicoThumbData arrival = null;
            reader.NewArrival += (mylistId, data) => arrival = data;
            Assert.Equal(new[] { "start", "sm102", "end" }, Update(reader));
            Assert.Equal("新作BGM", arrival.Title);
            Assert.Equal(new DateTime(2026, 12, 12, 20, 0, 0), arrival.Publish);
            Assert.Equal(new DateTime().AddMinutes(3).AddSeconds(45), arrival.VideoLength);

            // A ticked id is no longer reported, even though it is still in the mylist.
            feed.CheckedVideoIds.Add("sm102");
            Assert.Equal(new[] { "start", "end" }, Update(reader));
        }

        [Fact]
        public void UnknownMylistThrows()
        {
            RSSFeedInfo info;
            Assert.Throws<WebException>(() => NicoAPI.GetMylist("9999", out info));
        }

        [Fact]
        public void FailingFeedIsLoggedAndOthersAreChecked()
        {
            RSSReader reader = Watch(new MylistFeed { MylistId = "2002" }, new MylistFeed { MylistId = "1001" });
            // Mylist 2002 is removed after it is watched, so its fetch now fails. The check must
            // still report 1001's arrival and log exactly one line for 2002.
            site.Edit(root => root.Elements("mylist").Single(m => (string)m.Attribute("id") == "2002").Remove());
            AddToMylist("1001", "sm200");
            string log = Path.Combine(Application.StartupPath, "log.txt");
            string[] logged = File.Exists(log) ? File.ReadAllLines(log) : new string[0];

            Assert.Equal(new[] { "start", "sm200", "end" }, Update(reader));
            string line = File.ReadAllLines(log).Except(logged).Single();
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d >> 2002: ", line);
        }

        [Fact]
        public void ChainFollowsTheSeriesAndSkipsTickedParts()
        {
            FeedChain chain = new FeedChain { MylistId = "sm200" };
            RSSReader reader = Watch(chain);
            Assert.Equal("【RSSChain】[料理してみた 第1話]の動画チェーン", chain.MylistInfo.Title);
            // A chain reports every part in series order, starting from the video it was created
            // with.
            Assert.Equal(new[] { "start", "sm200", "nm205", "so210", "end" }, Update(reader));

            chain.CheckedVideoIds.Add("nm205");
            Assert.Equal(new[] { "start", "sm200", "so210", "end" }, Update(reader));
        }

        [Fact]
        public void SaveThenLoadKeepsFeedsAndSettings()
        {
            RSSReader reader = Watch(new MylistFeed { MylistId = "1001" }, new FeedChain { MylistId = "sm200" });
            reader.Span = 30;
            reader.SoundVolume = 40;
            reader.Save();

            RSSReader loaded = RSSReader.Load();
            Assert.Equal(30, loaded.Span);
            Assert.Equal(40, loaded.SoundVolume);
            Assert.Equal(new[] { "1001", "sm200" }, loaded.Feeds.Select(f => f.MylistId));
            // The videos present at FirstCheck are kept as checked ids through save and load.
            Assert.Equal(new[] { "sm100", "sm101" }, loaded.Feeds[0].CheckedVideoIds);
            Assert.IsType<FeedChain>(loaded.Feeds[1]);
            // The file written by Save is removed so it does not carry over into later runs.
            File.Delete(Path.Combine(Application.StartupPath, "rssinfo.dat"));
        }

        [Fact]
        public void SessionKeepsTheSiteCookieAcrossSaveAndLoad()
        {
            RSSFeedInfo info;
            // A single request is enough to give the session the site's cookie, which must survive
            // SaveTo and LoadFrom.
            NicoAPI.GetMylist("1001", out info);
            string file = Path.GetTempFileName();
            NicoAPI.Session.SaveTo(file);
            Assert.True(NicoSession.LoadFrom(file).HasSession);
            File.Delete(file);
        }
    }
}
