/*
 * Builds the main window, which lists the watched feeds on the left and the videos found by the
 * latest check on the right, around an RSSReader loaded during field initialization. The reader's
 * StartArrival, NewArrival and EndArrival handlers each go through BeginInvoke so the controls are
 * touched on the UI thread. A check clears the list, adds one row per arrival, then shows the time
 * and plays the sound once if anything arrived. Ticking a row records its video id on the row's
 * feed. The site session is restored from session.dat at construction and written back, with the
 * reader, when the form closes.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Nico2RSSReader
{
    public class MainForm : Form
    {
        /// <summary>
        /// Runs before the constructor body, so the reader is loaded before NicoAPI.Session is
        /// assigned.
        /// </summary>
        private RSSReader reader = RSSReader.Load();
        /// <summary>
        /// Stays null when sound.wav is absent, so every use checks for null first.
        /// </summary>
        private AudioPlayer player;
        /// <summary>
        /// Reset when a check starts and set by each arrival; EndArrival plays the sound only when
        /// it is true.
        /// </summary>
        private bool arrived;
        private TextBox idBox = new TextBox();
        private ListBox feedList = new ListBox();
        private ListView arrivalList = new ListView();
        private NumericUpDown spanBox = new NumericUpDown();
        private NumericUpDown volumeBox = new NumericUpDown();
        private Label statusLabel = new Label();

        private static string SessionFile
        {
            get { return Path.Combine(Application.StartupPath, "session.dat"); }
        }

        public MainForm()
        {
            Text = "Nico2RSSReader";
            Size = new System.Drawing.Size(800, 500);
            // Without a saved file, the session starts with an empty cookie container.
            NicoAPI.Session = File.Exists(SessionFile) ? NicoSession.LoadFrom(SessionFile) : new NicoSession(new CookieContainer());
            foreach (MylistFeed feed in reader.Feeds)
            {
                feedList.Items.Add(feed.MylistInfo.Title);
            }
            string sound = Path.Combine(Application.StartupPath, "sound.wav");
            if (File.Exists(sound))
            {
                player = new AudioPlayer(sound);
                // SoundVolume is a percent, so 40 becomes 0.4f.
                player.Volume = reader.SoundVolume / 100f;
            }

            arrivalList.Dock = DockStyle.Fill;
            arrivalList.View = View.Details;
            arrivalList.CheckBoxes = true;
            arrivalList.FullRowSelect = true;
            arrivalList.Columns.Add("タイトル", 300);
            arrivalList.Columns.Add("動画ID", 80);
            arrivalList.Columns.Add("投稿日時", 130);
            arrivalList.Columns.Add("フィード", 200);
            arrivalList.ItemChecked += OnItemChecked;
            // Each selected row's Tag is the (feed, video) pair stored when the row was added, and
            // every selected video is opened.
            arrivalList.DoubleClick += (s, e) =>
            {
                foreach (ListViewItem item in arrivalList.SelectedItems)
                {
                    ((Tuple<MylistFeed, NicoThumbData>)item.Tag).Item2.Navigate();
                }
            };
            feedList.Dock = DockStyle.Left;
            feedList.Width = 200;
            // The range is 0 to 1440 minutes (one day), because Minimum keeps its default of 0.
            spanBox.Maximum = 1440;
            // NumericUpDown throws on a Value below Minimum, so a negative stored span is raised
            // to 0.
            spanBox.Value = Math.Max(reader.Span, 0);
            // Each change is written to the reader and announced; the ChangeSpan handler below
            // saves the reader.
            spanBox.ValueChanged += (s, e) =>
            {
                reader.Span = (int)spanBox.Value;
                reader.NoticeChangeSpan();
            };
            // volumeBox keeps the default range of 0 to 100, which matches the percent scale used
            // for the player.
            volumeBox.Value = reader.SoundVolume;
            volumeBox.ValueChanged += (s, e) =>
            {
                reader.SoundVolume = (int)volumeBox.Value;
                if (player != null) player.Volume = reader.SoundVolume / 100f;
            };
            statusLabel.AutoSize = true;

            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Top;
            top.Height = 60;
            top.Controls.Add(idBox);
            // Both buttons read idBox when clicked. FeedChain is passed where a MylistFeed is
            // expected, so it derives from MylistFeed; for a chain the text is a video id such as
            // sm200.
            top.Controls.Add(NewButton("マイリスト追加", (s, e) => AddFeed(new MylistFeed { MylistId = idBox.Text })));
            top.Controls.Add(NewButton("動画チェーン追加", (s, e) => AddFeed(new FeedChain { MylistId = idBox.Text })));
            top.Controls.Add(NewButton("今すぐチェック", (s, e) => reader.Update()));
            top.Controls.Add(new Label { Text = "更新間隔(分)", AutoSize = true });
            top.Controls.Add(spanBox);
            top.Controls.Add(new Label { Text = "音量", AutoSize = true });
            top.Controls.Add(volumeBox);
            top.Controls.Add(statusLabel);
            // Docked controls are laid out in reverse of the order added, so top and feedList
            // claim their edges first and arrivalList fills the rest.
            Controls.Add(arrivalList);
            Controls.Add(feedList);
            Controls.Add(top);

            // feedList holds only titles, so its rows match feeds by title text alone.
            reader.AddFeeds += feed => feedList.Items.Add(feed.MylistInfo.Title);
            reader.ChangeEntryStatus += (videoId, status) => reader.Save();
            reader.ChangeSpan += () => reader.Save();
            // Clearing here means the list shows only the arrivals from the current check.
            reader.StartArrival += () => BeginInvoke((Action)(() =>
            {
                arrived = false;
                arrivalList.Items.Clear();
                statusLabel.Text = "チェック中...";
            }));
            reader.NewArrival += (mylistId, data) => BeginInvoke((Action)(() =>
            {
                // Arrivals carry only the mylist id, so the feed is looked up by id; if ids
                // repeat, the first matching feed is used.
                MylistFeed feed = reader.Feeds.Find(f => f.MylistId == mylistId);
                ListViewItem item = new ListViewItem(new string[] { data.Title, data.VideoId, data.Publish.ToString("yyyy/MM/dd HH:mm"), feed.MylistInfo.Title });
                item.Tag = Tuple.Create(feed, data);
                arrivalList.Items.Add(item);
                arrived = true;
            }));
            reader.EndArrival += () => BeginInvoke((Action)(() =>
            {
                statusLabel.Text = "最終更新: " + reader.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss");
                // Stop before Play makes the sound restart from the beginning even if it is still
                // playing.
                if (arrived && player != null)
                {
                    player.Stop();
                    player.Play();
                }
                // Saving after every check keeps the reader's stored state current.
                reader.Save();
            }));
            // The first check runs as soon as the window loads.
            Load += (s, e) => reader.Update();
            FormClosing += (s, e) =>
            {
                reader.Save();
                NicoAPI.Session.SaveTo(SessionFile);
                if (player != null) player.Dispose();
            };
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// FirstCheck runs before the feed is added. If it throws, for example with a WebException
        /// for an unknown mylist, the message is shown and the reader is left unchanged.
        /// </summary>
        private void AddFeed(MylistFeed feed)
        {
            try
            {
                feed.FirstCheck();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "追加できませんでした", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            reader.Feeds.Add(feed);
            reader.NoticeAddFeeds(feed);
        }

        /// <summary>
        /// The row's Tag pair gives the feed (Item1) and the video (Item2). Ticking adds the id
        /// only if it is absent, so each id is kept at most once; unticking removes it. The notice
        /// is raised on that feed in both cases.
        /// </summary>
        private void OnItemChecked(object sender, ItemCheckedEventArgs e)
        {
            Tuple<MylistFeed, NicoThumbData> row = (Tuple<MylistFeed, NicoThumbData>)e.Item.Tag;
            string videoId = row.Item2.VideoId;
            if (e.Item.Checked && !row.Item1.CheckedVideoIds.Contains(videoId))
            {
                row.Item1.CheckedVideoIds.Add(videoId);
            }
            else if (!e.Item.Checked)
            {
                row.Item1.CheckedVideoIds.Remove(videoId);
            }
            row.Item1.NoticeChangeEntryStatus(videoId, e.Item.Checked);
        }
    }
}
