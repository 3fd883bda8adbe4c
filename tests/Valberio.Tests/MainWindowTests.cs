using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

using Valberio.Common;
using Valberio.Common.Entities;
using Valberio.UI.Controls;
using Valberio.Web;

namespace Valberio.Tests
{
    /// <summary>
    /// The main window as Program creates it, against the stand-in music service on this machine.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// Not readonly because the refused-token test stops this service and swaps in one with
        /// another randomizer; Dispose stops whichever one is current.
        /// </summary>
        private FenredorService.FenredorService service;
        private readonly MainForm form;
        private readonly ItemList list;
        private readonly ComboBox query;
        private readonly PlayerControl player;
        /// <summary>
        /// Filled by Log_Added and read by HasLogged, both under a lock on this list.
        /// </summary>
        private readonly List<string> log = new List<string>();

        public MainWindowTests()
        {
            service = StartService(AppSettings.GrooveFix.GrooveStaticRandomizer);
            Log.Default.Added += Log_Added;
            // As Program sets it before it creates the window.
            ServicePointManager.Expect100Continue = false;
            form = new MainForm();
            form.Show();
            list = Ui.Find<ItemList>(form, "ucSearchResults");
            query = Ui.Find<ComboBox>(form, "cbSearchQuery");
            player = Ui.Find<PlayerControl>(form, "ucPlayer");
            Ui.Pump(100);
        }

        public void Dispose()
        {
            form.Dispose();
            // Log.Default is reached through the class, so it outlives this instance; left
            // subscribed, it would keep this instance alive and add later tests' lines to this
            // list.
            Log.Default.Added -= Log_Added;
            // Closing the listener frees the prefix, so the next test's service can listen on the
            // same URL.
            service.Stop();
            Assert.Empty(Ui.Errors);
        }

        private void Log_Added(object sender, LogEventArgs e)
        {
            lock (log)
                log.Add(e.GetMessage());
        }

        /// <summary>
        /// Takes every value from GrooveFix.xml except the static randomizer, so a test can start a
        /// service whose expected tokens differ from those the client sends.
        /// </summary>
        private static FenredorService.FenredorService StartService(string staticRandomizer)
        {
            GrooveSettings settings = AppSettings.GrooveFix;
            FenredorService.FenredorService service = new FenredorService.FenredorService(settings.GrooveServiceUrl, settings.GrooveClient,
                settings.GrooveClientRevision, staticRandomizer, Path.Combine(Utilities.GetAppPath(), "songs", "catalogue.txt"));
            service.Start();
            return service;
        }

        private string[] Names(IList<object> items)
        {
            // An item that is not a SongInfo throws InvalidCastException and fails the test.
            return items.Cast<SongInfo>().Select(s => s.Name).ToArray();
        }

        private bool HasLogged(string text)
        {
            // Matches any part of a line: "Unknown song ID 999" finds the line GetJsonResponse
            // writes as "getStreamKeyFromSongIDEx refused: Unknown song ID 999".
            lock (log)
                return log.Any(line => line.Contains(text));
        }

        /// <summary>
        /// Searches by Enter and waits until the box and its buttons are idle again.
        /// </summary>
        private void Search(string text)
        {
            PictureBox button = Ui.Find<PictureBox>(form, "pbSearchCancel");
            Image idle = button.Image;
            query.Text = text;
            // '\r' is the character a KeyPress carries for Enter.
            Ui.Raise(query, "OnKeyPress", new KeyPressEventArgs('\r'));
            // The button's image must change while the search runs.
            Assert.NotSame(idle, button.Image);
            Assert.True(Ui.WaitFor(() => query.Enabled));
            // Same, not Equal: the very Image object from before must come back.
            Assert.Same(idle, button.Image);
        }

        private void Swipe()
        {
            // A leftward stroke from two pixels inside the right edge to x 1, at a height of 10
            // px.
            Ui.Drag(list, list.Width - 2, 10, 1, 10);
        }

        private TimeSpan Position()
        {
            // Runs queued window messages first, so a pending position update is applied before
            // the field is read.
            Application.DoEvents();
            return Ui.Field<TimeSpan>(player, "position");
        }

        /// <summary>
        /// Puts the first result of a search into the playlist.
        /// </summary>
        private void AddFirstResult(string text)
        {
            Search(text);
            Ui.Tap(list, 5, 2);
        }

        private void PlayFirstPlaylistEntry()
        {
            // "lanterns" matches "Paper Lanterns", which the playback tests then expect in the
            // player.
            AddFirstResult("lanterns");
            Swipe();
            Ui.Tap(list, 5, 2);
            // At least 1 s played shows the song was streamed and playback is running.
            Assert.True(Ui.WaitFor(() => Position() >= TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void Start_PaintsEveryControlAndOutlivesTheIdleTick()
        {
            // Breadth-first walk over every control of the window.
            Queue<Control> controls = new Queue<Control>(new[] { form });
            while (controls.Count > 0)
            {
                Control control = controls.Dequeue();
                // Bitmap throws on a width or height of 0, so a collapsed control is drawn into a
                // 1-pixel bitmap instead.
                using (Bitmap bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
                    control.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                foreach (Control child in control.Controls)
                    controls.Enqueue(child);
            }

            // The first idle timer reset comes 10 s after the start.
            Ui.Pump(10500);
            Assert.True(form.Visible);
            // No search has run, so the list must still be empty after the idle tick.
            Assert.Empty(list.Items);
        }

        [Fact]
        public void Search_ByEnterAndButton_ListsNumberedMatches_AndHistorySearchesAgain()
        {
            // The upper-case query still finds the artist "Mira Okafor" because the service
            // compares with OrdinalIgnoreCase.
            Search("OKAFOR");
            Assert.Equal(new[] { "Northbound Night Train", "Paper Lanterns" }, Names(list.Items));
            // Item IDs follow list order from 0.
            Assert.Equal(new[] { 0, 1 }, list.Items.Cast<SongInfo>().Select(s => s.itemID));
            Assert.Equal("Mira Okafor", ((SongInfo)list.Items[0]).ArtistName);

            query.Text = "brass";
            // While no search runs, the same picture box starts a search with the current text.
            Ui.Raise(Ui.Find<PictureBox>(form, "pbSearchCancel"), "OnClick", EventArgs.Empty);
            Assert.True(Ui.WaitFor(() => query.Enabled));
            Assert.Equal(new[] { "Copper Sky", "Evening on the Pier" }, Names(list.Items));

            // History lists the newest query first.
            Assert.Equal(new object[] { "brass", "OKAFOR" }, query.Items.Cast<object>());
            query.SelectedIndex = 1;
            Assert.True(Ui.WaitFor(() => query.Enabled && list.Items.Count == 2 && Names(list.Items)[0] == "Northbound Night Train"));
            // Searching again from history must not add a second copy of the query.
            Assert.Equal(2, query.Items.Count);
        }

        [Fact]
        public void Search_EmptyQuery_ListsTheWholeCatalogue()
        {
            Search("");
            // IndexOf with an empty string gives 0 for every name, so every catalogue song
            // matches: six rows.
            Assert.Equal(6, list.Items.Count);
        }

        [Fact]
        public void PopularSearch_ListsTheMostStreamedSongFirst()
        {
            // Streams song 5 once through the web classes directly. The service counts the stream
            // before it writes any byte, so closing the response unread still raises the count to
            // 1.
            FenredorClient client = new FenredorClient();
            GetStreamKeyFromSongIDExRequest keyRequest = new GetStreamKeyFromSongIDExRequest(client);
            keyRequest.Parameters.songID = 5;
            GetStreamKeyFromSongIDExResponse key = keyRequest.GetJsonResponse<GetStreamKeyFromSongIDExResponse>();
            GetStreamFromKeyRequest streamRequest = new GetStreamFromKeyRequest(client);
            streamRequest.streamKey = key.Content.result.streamKey;
            streamRequest.streamServer = key.Content.result.streamServer;
            streamRequest.GetWebResponse().Close();

            // The right button cancels a running popular search as a popular search.
            SearchBox searchBox = Ui.Find<SearchBox>(form, "ucSearchBox");
            int cancelled = 0;
            searchBox.PopularSearchCancelled += (sender, e) => cancelled++;
            Ui.Raise(Ui.Find<PictureBox>(form, "pbPopularSearch"), "OnClick", EventArgs.Empty);
            Ui.Raise(Ui.Find<PictureBox>(form, "pbSearchCancel"), "OnClick", EventArgs.Empty);
            Assert.Equal(1, cancelled);
            Ui.Pump(1000);

            Ui.Raise(Ui.Find<PictureBox>(form, "pbPopularSearch"), "OnClick", EventArgs.Empty);
            // The popular search ignores the query text: all six songs come back, ordered by
            // Streams, then by ID.
            Assert.True(Ui.WaitFor(() => query.Enabled && list.Items.Count == 6));
            // Song 5, with one stream, ranks ahead of the songs never streamed.
            Assert.Equal("Copper Sky", Names(list.Items)[0]);
        }

        [Fact]
        public void TapResult_CopiesItIntoThePlaylist_SwipeSwitchesViews_DragScrolls()
        {
            List<int> views = new List<int>();
            list.ChangedView += (sender, e) => views.Add(e.ID);

            AddFirstResult("cedar");
            SongInfo result = (SongInfo)list.Items[0];
            // The result row is only marked; the playlist gets a separate SongInfo with
            // PlaylistItem set and InPlaylist clear.
            Assert.True(result.InPlaylist);
            SongInfo entry = (SongInfo)Assert.Single(list.PlaylistItems);
            Assert.Equal("Salt and Cedar", entry.Name);
            Assert.True(entry.PlaylistItem);
            Assert.False(entry.InPlaylist);

            Swipe();
            Swipe();
            // The first swipe reports view 1 and the second goes back to view 0.
            Assert.Equal(new[] { 1, 0 }, views);

            // In a window made lower than its six rows, a drag up past the list's end scrolls to its
            // last row.
            form.Height /= 2;
            // The empty query gives all six rows, more than the halved window shows at once.
            Search("");
            Ui.Drag(list, 5, list.Height - 2, 5, -300);
            Ui.Pump(300);
            Ui.Tap(list, 5, list.Height - 2);
            Assert.Equal("Evening on the Pier", ((SongInfo)list.PlaylistItems.Last()).Name);
        }

        [Fact]
        public void TapPlaylistEntry_StreamsAndPlaysIt()
        {
            PlayFirstPlaylistEntry();

            Assert.Equal("Paper Lanterns", player.SongInfo.Name);
            // The duration must equal 9.6 s to two decimal places.
            Assert.Equal(9.6, Ui.Field<TimeSpan>(player, "duration").TotalSeconds, 2);
            TimeSpan position = Position();
            // The position must grow between two reads, so the song keeps playing.
            Assert.True(Ui.WaitFor(() => Position() > position));
            Assert.True(HasLogged("Requesting song..."));
            Assert.True(HasLogged("Starting song..."));
        }

        [Fact]
        public void PlayPauseButton_PausesAndResumes_SeekBarMovesThePosition()
        {
            PlayFirstPlaylistEntry();
            PictureBox playPause = Ui.Find<PictureBox>(form, "pbPlayPause");
            Image playImage = playPause.Image;

            Ui.Raise(playPause, "OnClick", EventArgs.Empty);
            // A click while playing pauses and swaps the button's image.
            Assert.NotSame(playImage, playPause.Image);
            // A poll taken before the pause may still be on its way.
            Ui.Pump(300);
            TimeSpan paused = Position();
            Ui.Pump(600);
            // The position must not move while paused.
            Assert.Equal(paused, Position());

            Ui.Raise(playPause, "OnClick", EventArgs.Empty);
            Assert.Same(playImage, playPause.Image);
            Assert.True(Ui.WaitFor(() => Position() > paused));

            // The bar's track starts 11 px in and ends 11 px before its right edge.
            Control seekBar = Ui.Find<Control>(player, "ucPlayback");
            // Three quarters along the track: for a 222 px bar, 11 + 200 * 3 / 4 = 161 px.
            Ui.Tap(seekBar, 11 + (seekBar.Width - 22) * 3 / 4, 5);
            // Three quarters of the 9.6 s song is 7.2 s, so the wait is for 7 s.
            Assert.True(Ui.WaitFor(() => Position() >= TimeSpan.FromSeconds(7)));
        }

        [Fact]
        public void TapSquareAtRowEnd_RemovesThePlaylistEntry_AndRenumbersTheRest()
        {
            AddFirstResult("harbour");
            AddFirstResult("copper");
            Swipe();

            // Right end of the first playlist row, which holds the harbour song.
            Ui.Tap(list, list.Width - 2, 2);

            SongInfo rest = (SongInfo)Assert.Single(list.PlaylistItems);
            Assert.Equal("Copper Sky", rest.Name);
            // Copper Sky was added second; once the first entry is gone, it must carry itemID 0.
            Assert.Equal(0, rest.itemID);
        }

        [Fact]
        public void TapSquareAtASearchResultsRowEnd_LeavesThePlaylistAsItWas()
        {
            AddFirstResult("lanterns");
            // The window now shows search results, so the tap below lands on a result row, not a
            // playlist row.
            Search("o");

            Ui.Tap(list, list.Width - 2, 2);

            // The playlist keeps exactly the entry it had.
            Assert.Equal(new[] { "Paper Lanterns" }, Names(list.PlaylistItems));
        }

        [Fact]
        public void ViewLog_ShowsTheLogInPlaceOfTheSearchBox_AndExitCloses()
        {
            Search("tides");
            TextBox tbLog = Ui.Find<TextBox>(form, "tbLog");
            Control searchBox = Ui.Find<Control>(form, "ucSearchBox");
            // The first item of the second top menu toggles the log; the first top menu item
            // closes the window.
            MenuItem viewLog = form.Menu.MenuItems[1].MenuItems[0];

            viewLog.PerformClick();
            Assert.True(tbLog.Visible);
            Assert.False(searchBox.Visible);
            // The log box holds the line the earlier search wrote.
            Assert.Contains("Searching...", tbLog.Text);

            viewLog.PerformClick();
            Assert.False(tbLog.Visible);
            Assert.True(searchBox.Visible);

            form.Menu.MenuItems[0].PerformClick();
            Assert.True(Ui.WaitFor(() => !form.Visible));
        }

        [Fact]
        public void UnknownSongID_GivesNull_AndTheLogSaysWhy()
        {
            GetStreamKeyFromSongIDExRequest request = new GetStreamKeyFromSongIDExRequest(new FenredorClient());
            // No catalogue song has ID 999. The service answers with the fault "Unknown song ID
            // 999", which GetJsonResponse logs as refused before it returns null.
            request.Parameters.songID = 999;

            Assert.Null(request.GetJsonResponse<GetStreamKeyFromSongIDExResponse>());
            Assert.True(HasLogged("Unknown song ID 999"));
        }

        [Fact]
        public void RefusedToken_LeavesTheListEmpty_TheLogSaysWhy_AndTheBoxSearchesAgain()
        {
            // Stopped first because the new service registers the same prefix, which HttpListener
            // refuses while another running listener holds it.
            service.Stop();
            service = StartService("another randomizer");

            // Tokens hashed with the client's randomizer no longer match. The service answers
            // "Invalid token", GetJsonResponse gives null, and the list stays empty.
            Search("tides");
            Assert.True(HasLogged("Invalid token"));
            Assert.Empty(list.Items);

            service.Stop();
            service = StartService(AppSettings.GrooveFix.GrooveStaticRandomizer);
            Search("o");
            // "o" matches five of the six songs by name or artist.
            Assert.Equal(5, list.Items.Count);
        }

        [Fact]
        public void UnknownStreamKey_GivesNull_AndTheLogSaysWhy()
        {
            GetStreamFromKeyRequest request = new GetStreamFromKeyRequest(new FenredorClient());
            request.streamKey = "nokey";
            // This is the same authority the service names as its stream server. The unknown key
            // gets a 404, GetResponse throws a WebException, and GetWebResponse logs it and
            // returns null.
            request.streamServer = new Uri(AppSettings.GrooveFix.GrooveServiceUrl).Authority;

            Assert.Null(request.GetWebResponse());
            Assert.True(HasLogged("Stream request failed"));
        }
    }
}
