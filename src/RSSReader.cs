/*
 * Owns the list of feeds and the settings saved with them, runs feed checks on a background thread
 * and re-raises each feed's events as its own. Update stops the timer and starts a thread that
 * raises StartArrival, checks every feed, records LastUpdate, raises EndArrival and re-arms the
 * timer. Each 60-second tick then calls Update again once Span minutes have passed since
 * LastUpdate. Arrival events are raised on that worker thread, so handlers that touch Windows
 * Forms controls must marshal to the UI thread. Save and Load round-trip the public fields to
 * rssinfo.dat as XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace Nico2RSSReader
{
    [Serializable]
    public class RSSReader
    {
        public DateTime LastUpdate;
        public event Action<MylistFeed> AddFeeds;

        /// <summary>
        /// The feed is announced and its events are wired to this reader, but it is not added to
        /// Feeds here; Load wires deserialized feeds itself.
        /// </summary>
        public void NoticeAddFeeds(MylistFeed feed)
        {
            if (AddFeeds != null) AddFeeds(feed);
            feed.NewArrival += OnNewArrival;
            feed.ChangeEntryStatus += OnChangeEntryStatus;
        }

        public event Action StartArrival;

        public void OnStartArrival()
        {
            if (StartArrival != null) StartArrival();
        }

        public event Action EndArrival;

        public void OnEndArrival()
        {
            if (EndArrival != null) EndArrival();
        }

        public event Action<string, bool> ChangeEntryStatus;

        protected void OnChangeEntryStatus(string videoId, bool status)
        {
            if (ChangeEntryStatus != null) ChangeEntryStatus(videoId, status);
        }

        [NonSerialized]
        private System.Threading.Timer timer;
        /// <summary>
        /// Minutes between automatic updates; zero or less turns them off.
        /// </summary>
        public int Span = -1;

        public List<MylistFeed> Feeds = new List<MylistFeed>();
        public int SoundVolume = 100;

        public event Action ChangeSpan;
        public RSSReader()
        {
            // The timer starts disarmed. XmlSerializer also runs this constructor during Load, so
            // a loaded reader gets no ticks until its first Update finishes.
            timer = new System.Threading.Timer(timerCallback);
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void timerCallback(object state)
        {
            if (Span <= 0) return;

            // Example: with Span 30 and LastUpdate 10:00, the first tick after 10:30 starts an
            // update, and earlier ticks do nothing.
            if (LastUpdate.AddMinutes(Span) < DateTime.Now)
            {
                Update();
            }
        }

        public void NoticeChangeSpan()
        {
            if (ChangeSpan != null) ChangeSpan();
        }

        public event Action<string, NicoThumbData> NewArrival;

        protected void OnNewArrival(string mylistId, NicoThumbData data)
        {
            if (NewArrival != null) NewArrival(mylistId, data);
        }

        public void Update()
        {
            // Disarming first keeps further ticks from starting a second worker while this one
            // runs.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            Thread th = new Thread(AsyncUpdate);
            th.Start();
        }

        private void AsyncUpdate()
        {
            OnStartArrival();
            foreach (MylistFeed feed in Feeds)
            {
                // A feed that can't be read is logged, and the others are still checked.
                try
                {
                    feed.Check();
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("{0}: {1}", feed.MylistId, ex.Message));
                }
            }

            LastUpdate = DateTime.Now;
            OnEndArrival();
            // Re-armed only here, after all feeds are checked: the first tick is immediate, then
            // one every 60 seconds.
            timer.Change(0, 60000);
        }

        public void Save()
        {
            string file = Path.Combine(Application.StartupPath, "rssinfo.dat");
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                XmlSerializer ser = new XmlSerializer(typeof(RSSReader));
                ser.Serialize(fs, this);
            }
        }

        public static RSSReader Load()
        {
            string file = Path.Combine(Application.StartupPath, "rssinfo.dat");
            RSSReader reader = new RSSReader();
            // A missing file, or a failure while opening or parsing it, returns the default reader
            // created above.
            try
            {
                if (File.Exists(file))
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(RSSReader));
                        reader = (RSSReader)ser.Deserialize(fs);
                        foreach (MylistFeed feed in reader.Feeds)
                        {
                            // Event subscriptions are not part of the XML, so each loaded feed is
                            // wired to this reader again.
                            feed.NewArrival += reader.OnNewArrival;
                            feed.ChangeEntryStatus += reader.OnChangeEntryStatus;
                        }
                    }
                }
            }
            catch { }
            return reader;
        }
    }
}
