/*
 * Searches a remote music service from the search box and streams the song the user picks. A
 * search runs AsyncSearch on a new worker thread, and the results are filled into the result list
 * on the UI thread. Clicking a result runs AsyncSongRequest on another worker thread: it fetches a
 * stream key, opens the stream and hands it to the shared StreamPlayer. One search thread and one
 * song-request thread are tracked at a time, and starting a new one aborts the one before. Events
 * from the player and the log arrive off the UI thread and are marshalled onto it with Invoke.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Valberio.Common;
using Valberio.UI.Controls;
using Valberio.Web;
using Fenredor.Player;
using Valberio.Common.Entities;

namespace Valberio
{
    public class MainForm : Form
    {
        private IContainer components;
        private MainMenu mnuMain;
        private MenuItem mnuExit;
        private MenuItem mnuOptions;
        private ItemList ucSearchResults;
        private SearchBox ucSearchBox;
        private PlayerControl ucPlayer;
        private MenuItem mnuViewLog;
        private TextBox tbLog;

        /// <summary>
        /// Both worker methods use this one client to build every request.
        /// </summary>
        private FenredorClient client;
        /// <summary>
        /// Holds the latest search worker. AbortSearch clears it; a thread that finishes by itself
        /// stays referenced until the next search or Dispose.
        /// </summary>
        private Thread searchThread;
        private Thread songRequestThread;
        /// <summary>
        /// One player is reused for every song. Each click stops it, and the next successful
        /// request gives it a new stream.
        /// </summary>
        private StreamPlayer player;

        #region Initialisation

        private void InitializeComponent()
        {
            this.mnuMain = new System.Windows.Forms.MainMenu();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.mnuOptions = new System.Windows.Forms.MenuItem();
            this.mnuViewLog = new System.Windows.Forms.MenuItem();
            this.tbLog = new System.Windows.Forms.TextBox();
            this.ucSearchResults = new Valberio.UI.Controls.ItemList();
            this.ucPlayer = new Valberio.UI.Controls.PlayerControl();
            this.ucSearchBox = new Valberio.UI.Controls.SearchBox();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.MenuItems.Add(this.mnuExit);
            this.mnuMain.MenuItems.Add(this.mnuOptions);
            // 
            // mnuExit
            // 
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // mnuOptions
            // 
            this.mnuOptions.MenuItems.Add(this.mnuViewLog);
            this.mnuOptions.Text = "Options";
            // 
            // mnuViewLog
            // 
            this.mnuViewLog.Text = "View Log";
            this.mnuViewLog.Click += new System.EventHandler(this.mnuViewLog_Click);
            // 
            // tbLog
            // 
            this.tbLog.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular);
            this.tbLog.Location = new System.Drawing.Point(320, 151);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.Size = new System.Drawing.Size(73, 41);
            this.tbLog.TabIndex = 3;
            this.tbLog.Visible = false;
            // 
            // ucSearchResults
            // 
            this.ucSearchResults.BackColor = System.Drawing.Color.White;
            this.ucSearchResults.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ucSearchResults.Location = new System.Drawing.Point(0, 70);
            this.ucSearchResults.Name = "ucSearchResults";
            this.ucSearchResults.Size = new System.Drawing.Size(480, 316);
            this.ucSearchResults.TabIndex = 1;
            this.ucSearchResults.Text = "itemList1";
            this.ucSearchResults.ItemClicked += new System.EventHandler<Valberio.UI.Controls.ItemClickedEventArgs>(this.ucSearchResults_ItemClicked);
            // 
            // ucPlayer
            // 
            this.ucPlayer.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ucPlayer.Location = new System.Drawing.Point(0, 386);
            this.ucPlayer.Name = "ucPlayer";
            this.ucPlayer.Size = new System.Drawing.Size(480, 150);
            this.ucPlayer.TabIndex = 2;
            // 
            // ucSearchBox
            // 
            this.ucSearchBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.ucSearchBox.Location = new System.Drawing.Point(0, 0);
            this.ucSearchBox.Name = "ucSearchBox";
            this.ucSearchBox.Size = new System.Drawing.Size(480, 70);
            this.ucSearchBox.TabIndex = 0;
            this.ucSearchBox.Search += new System.EventHandler<Valberio.UI.Controls.SearchEventArgs>(this.ucSearchBox_Search);
            this.ucSearchBox.PopularSearch += new System.EventHandler<System.EventArgs>(this.ucSearchBox_PopularSearch);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(480, 536);
            this.Controls.Add(this.tbLog);
            this.Controls.Add(this.ucSearchResults);
            this.Controls.Add(this.ucPlayer);
            this.Controls.Add(this.ucSearchBox);
            this.KeyPreview = true;
            this.Location = new System.Drawing.Point(0, 52);
            this.Menu = this.mnuMain;
            this.Name = "MainForm";
            this.Text = "Valberio";
            this.ResumeLayout(false);

        }

        public MainForm()
        {
            this.InitializeComponent();
            this.ucSearchResults.SetBackground(Valberio.Properties.Resources.shark_bg_480x480);
            this.client = new FenredorClient();
            this.searchThread = null;
            this.songRequestThread = null;

            this.player = new StreamPlayer("listener@mail.example", "YOUR_PASSWORD");
            this.player.PlayerStateChanged += Player_PlayerStateChanged;
            this.player.PlayerPollStateUpdate += Player_PlayerPollStateChanged;

            this.ucPlayer.SeekChanged += PlayerControl_SeekChanged;
            this.ucPlayer.PlayPauseToggled += PlayerControl_PlayPauseToggled;

            Log.Default.Added += Log_Added;

            // Dispose stops this again.
            SystemIdlePrevention.Start();
        }

        #endregion

        #region Background Worker Tasks

        /// <summary>
        /// Runs on searchThread and asks for up to limit results starting at offset. The only
        /// caller here passes 0 and 50.
        /// </summary>
        private void AsyncSearch(string query, string type, int offset, int limit)
        {
            GetNameIDRatingsArtistNameFromSearchRequest req = new GetNameIDRatingsArtistNameFromSearchRequest(client);

            req.Parameters.query = query;
            req.Parameters.type = type;
            req.Parameters.offset = offset;
            req.Parameters.limit = limit;

            var searchResp = req.GetJsonResponse<GetNameIDRatingsArtistNameFromSearchResponse>();

            // Runs on a worker thread, so the search box is given back on the UI thread; a null
            // response leaves the list as it was.
            if (searchResp == null)
            {
                ucSearchBox.Invoke(new Action(() =>
                    {
                        this.ucSearchBox.Enabled = true;
                        this.ucSearchBox.SearchComplete();
                    }));
                return;
            }

            // List updates are marshalled to the UI thread too, and the box is given back after.
            ucSearchResults.Invoke(new Action(() =>
                {
                    ucSearchResults.SuspendLayout();
                    ucSearchResults.Items.Clear();

                    foreach (var res in searchResp.Content.result.resultSet)
                    {
                        // The result's place in the list numbers it.
                        SongInfo info = new SongInfo(res.ID, res.name, res.artistName, 0, null, 0, null, null, ucSearchResults.Items.Count);
                        ucSearchResults.Items.Add(info);
                    }

                    ucSearchResults.SetItemTemplate<SongInfoItemTemplate>();
                    ucSearchResults.ResumeLayout();

                    this.ucSearchBox.Enabled = true;
                    this.ucSearchBox.SearchComplete();
                }));
        }

        /// <summary>
        /// Runs on songRequestThread and makes two requests: the song ID gives a stream key and
        /// server, and those give the audio response. If either response is null, it returns
        /// without logging or touching the player, so the player stays stopped from the click.
        /// </summary>
        private void AsyncSongRequest(int songID)
        {
            GetStreamKeyFromSongIDExRequest getStreamKeyReq = new GetStreamKeyFromSongIDExRequest(client);
            getStreamKeyReq.Parameters.songID = songID;

            GetStreamKeyFromSongIDExResponse streamKeyResp = getStreamKeyReq.GetJsonResponse<GetStreamKeyFromSongIDExResponse>();

            if (streamKeyResp == null)
            {
                return;
            }

            GetStreamFromKeyRequest streamReq = new GetStreamFromKeyRequest(client);
            streamReq.streamKey = streamKeyResp.Content.result.streamKey;
            streamReq.streamServer = streamKeyResp.Content.result.streamServer;
            var streamResp = streamReq.GetWebResponse();

            if (streamResp == null)
            {
                return;
            }

            Log.Default.Write("Starting song...");
            // The player gets the open response stream together with its ContentLength as the
            // length.
            player.SetStream(streamResp.GetResponseStream(), streamResp.ContentLength);
            player.Play();
        }

        #endregion

        #region Abort Actions

        /// <summary>
        /// Called before each new search, so an earlier search cannot overwrite newer results when
        /// it finishes.
        /// </summary>
        private void AbortSearch()
        {
            if (searchThread != null)
            {
                searchThread.Abort();
                searchThread = null;
            }
        }

        /// <summary>
        /// Called before each new click, so an earlier request cannot hand its stream to the player
        /// after a newer one.
        /// </summary>
        private void AbortSongRequest()
        {
            if (songRequestThread != null)
            {
                songRequestThread.Abort();
                songRequestThread = null;
            }
        }

        #endregion

        #region Disposal Actions

        /// <summary>
        /// Idle prevention stops and the player is disposed before the worker threads are aborted;
        /// the log, which outlives the window, stops writing to it first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Log.Default.Added -= Log_Added;
            SystemIdlePrevention.Stop();

            player.Dispose();

            AbortSongRequest();
            AbortSearch();

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Event Handlers

        private void mnuExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void ucSearchBox_Search(object sender, SearchEventArgs e)
        {
            // The old search is aborted first, so searchThread always tracks the newest search.
            AbortSearch();

            // AsyncSearch enables the box again on the UI thread, whether or not a response came
            // back.
            ucSearchBox.Enabled = false;

            Log.Default.Write("Searching...");

            // The lambda captures e, so Query and Type are read on the worker thread.
            searchThread = new Thread(() => { AsyncSearch(e.Query, e.Type, 0, 50); });
            searchThread.Start();
        }

        /// <summary>
        /// The popular search is the same search with no query and the type "Popular".
        /// </summary>
        private void ucSearchBox_PopularSearch(object sender, EventArgs e)
        {
            ucSearchBox_Search(sender, new SearchEventArgs("", "Popular"));
        }

        private void ucSearchResults_ItemClicked(object sender, ItemClickedEventArgs e)
        {
            // Only SongInfo items start playback; any other item is ignored.
            if (e.Item is SongInfo songInfo)
            {
                AbortSongRequest();

                // The control shows the new song, and the old stream stops at once, before the new
                // one is fetched.
                ucPlayer.SongInfo = songInfo;
                player.Stop();

                Log.Default.Write("Requesting song...");
                // The captured songInfo.ID keeps this request on the song that was clicked,
                // whatever later clicks do.
                songRequestThread = new Thread(() => { AsyncSongRequest(songInfo.ID); });
                songRequestThread.Start();
            }
        }

        /// <summary>
        /// The log is written from worker threads too, such as in AsyncSongRequest, so each message
        /// is appended on the UI thread, followed by a CRLF line break.
        /// </summary>
        private void Log_Added(object sender, LogEventArgs e)
        {
            tbLog.Invoke(new Action(() =>
                {
                    tbLog.Text += e.GetMessage() + "\r\n";
                }));
        }

        /// <summary>
        /// Player events come from its timer and reader threads, from before the window has a
        /// handle until after it is gone: they are marshalled like the log, and dropped while there
        /// is no handle to marshal to.
        /// </summary>
        private void InvokePlayer(Action action)
        {
            // Invoke can still throw InvalidOperationException if the handle goes away between the
            // check and the call. It is swallowed so the player's thread does not fail.
            try
            {
                if (ucPlayer.IsHandleCreated)
                {
                    ucPlayer.Invoke(action);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Player_PlayerStateChanged(object sender, PlayerStateEventArgs e)
        {
            InvokePlayer(() => ucPlayer.SetPlayStatus(e.IsPlaying));
        }

        private void Player_PlayerPollStateChanged(object sender, PlayerPollStateEventArgs e)
        {
            // The play state is read from the player on the calling thread before marshalling.
            // Positions and durations arrive in seconds and are turned into TimeSpan values.
            UI.Player.PlayState playState = player.IsPlaying ? UI.Player.PlayState.Playing : UI.Player.PlayState.Paused;
            InvokePlayer(() => ucPlayer.SetPlaybackStatus(e.BufferProgress, e.PlayProgress, TimeSpan.FromSeconds(e.EstimatedPosition), TimeSpan.FromSeconds(e.EstimatedDuration), playState));
        }

        private void PlayerControl_SeekChanged(object sender, SeekEventArgs e)
        {
            player.SetSeekPosition(e.SeekPosition);
        }

        private void PlayerControl_PlayPauseToggled(object sender, EventArgs e)
        {
            // The toggle follows the player's own IsPlaying, not the status the control shows.
            if (player.IsPlaying)
            {
                player.Pause();
            }
            else
            {
                player.Play();
            }
        }

        private void mnuViewLog_Click(object sender, EventArgs e)
        {
            // Each click swaps the log and the search box, showing one and hiding the other; the
            // result list and the player control stay in place.
            tbLog.Dock = DockStyle.Fill;

            if (!tbLog.Visible)
            {
                ucSearchBox.Visible = false;
                tbLog.Visible = true;
            }
            else
            {
                ucSearchBox.Visible = true;
                tbLog.Visible = false;
            }
        }

        #endregion
    }
}
