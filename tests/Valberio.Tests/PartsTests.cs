/*
 * Exercises the settings, playlist, hashing, logging, audio player, animation, scaling and
 * skinning classes through their public calls, with Ui supplying reflection access and message
 * pumping. xUnit builds a new instance for each test, so each test gets its own temporary folder
 * from the constructor and loses it in Dispose. All test files go in that folder except the skin
 * test's image, which goes in the shared image path and is deleted in a finally block. Tests that
 * wait on timers or worker threads poll through Ui.WaitFor and Ui.Pump so window messages keep
 * flowing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using Fenredor.Player;
using Valberio.Common;
using Valberio.Common.Collections;
using Valberio.Common.Entities;
using Valberio.UI;
using Valberio.UI.Controls;

namespace Valberio.Tests
{
    /// <summary>
    /// The parts that other code calls, each through its real classes.
    /// </summary>
    public class PartsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so separate runs never share a
        /// folder.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public PartsTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            // The recursive flag removes whatever files the test left behind; a file still held
            // open would make this delete throw.
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// The order here is fixed, and both asserts in the settings test list their expected flags
        /// in this order.
        /// </summary>
        private static bool[] Values(AppSettings settings)
        {
            return new[] { settings.PauseOnIncomingCall, settings.PauseOnHeadsetDisconnect, settings.PlayNextSong,
                settings.UseGzip, settings.RepeatPlaylist, settings.RandomPlay };
        }

        [Fact]
        public void AppSettings_DefaultsWithoutAFile_SaveThenLoadGivesTheValuesBack()
        {
            string file = Path.Combine(directory, "Settings.xml");
            // The folder is new, so File.Exists is false and the defaults apply: incoming-call
            // pause on, headset pause off, play next on, gzip off, repeat on, random off.
            AppSettings settings = new AppSettings(file, File.Exists(file));
            Assert.Equal(new[] { true, false, true, false, true, false }, Values(settings));

            settings.PauseOnIncomingCall = false;
            settings.PauseOnHeadsetDisconnect = true;
            settings.UseGzip = true;
            settings.RandomPlay = true;
            settings.Save();

            // A second instance reads back what Save wrote: the four changed flags come back
            // flipped, while PlayNextSong and RepeatPlaylist keep their defaults.
            Assert.Equal(new[] { false, true, true, true, true, true }, Values(new AppSettings(file, true)));
        }

        [Fact]
        public void LocalPlaylists_SaveThenLoadGivesTheSongsBack_AMissingFileGivesNull()
        {
            ObservableCollection<SongInfo> playlist = new ObservableCollection<SongInfo>();
            playlist.Add(new SongInfo(3, "Northbound Night Train", "Mira Okafor", 7, "Rails", 11, "2", "rails.jpg", 0));
            SongInfo second = new SongInfo(5, "Copper Sky", "Lowland Brass", 8, "Skies", 12, "1", null, 1);
            // Setting flags beyond the constructor arguments lets the load check cover properties
            // that are assigned after construction.
            second.PlaylistItem = true;
            second.IsActive = true;
            playlist.Add(second);
            string file = Path.Combine(directory, "playlist.json");

            new localPlaylists().Save(playlist, file);
            ObservableCollection<SongInfo> loaded = new localPlaylists().Load(file);

            Assert.Equal(2, loaded.Count);
            SongInfo first = loaded[0];
            // The expected values are the first song's constructor arguments in order, plus
            // PlaylistItem, which was never set and stays false.
            Assert.Equal(new object[] { 3, "Northbound Night Train", "Mira Okafor", 7, "Rails", 11, "2", "rails.jpg", 0, false },
                new object[] { first.ID, first.Name, first.ArtistName, first.ArtistId, first.AlbumName, first.AlbumId, first.TrackNum, first.CoverArtFilename, first.itemID, first.PlaylistItem });
            Assert.Equal(new object[] { 5, 1, true, true, false },
                new object[] { loaded[1].ID, loaded[1].itemID, loaded[1].PlaylistItem, loaded[1].IsActive, loaded[1].InPlaylist });

            // A missing file yields null, not an empty collection.
            Assert.Null(new localPlaylists().Load(Path.Combine(directory, "missing.json")));
        }

        [Fact]
        public void HashHelper_GivesKnownHex_LogRaisesAddedWithTheFormattedMessage()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HashHelper.GetMD5Hash("abc"));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", HashHelper.GetSHA1Hash("abc"));

            List<string> messages = new List<string>();
            // The handler reads GetMessage, so the check sees the format applied: "{0} of {1}
            // songs" with 2 and "six" becomes "2 of six songs".
            EventHandler<LogEventArgs> added = (sender, e) => messages.Add(e.GetMessage());
            Log.Default.Added += added;
            Log.Default.Write("{0} of {1} songs", 2, "six");
            // Log.Default is shared, so the handler is detached and stops collecting messages from
            // later tests.
            Log.Default.Added -= added;

            Assert.Equal(new[] { "2 of six songs" }, messages);
        }

        [Fact]
        public void StreamPlayer_PlaysALocalWavFile_PausesAndSeeks()
        {
            List<PlayerPollStateEventArgs> polls = new List<PlayerPollStateEventArgs>();
            using (StreamPlayer player = new StreamPlayer("listener@mail.example", "YOUR_PASSWORD"))
            {
                // With no file set yet, Play reports failure.
                Assert.False(player.Play());

                // Poll events may arrive off the test thread, so the list is locked both here and
                // where the last entry is read.
                player.PlayerPollStateUpdate += (sender, e) => { lock (polls) polls.Add(e); };
                string file = Path.Combine(directory, "song.wav");
                File.Copy(Path.Combine(Utilities.GetAppPath(), "songs", "northbound_night_train.wav"), file);
                player.SetFile(file);
                Assert.True(player.Play());
                Assert.True(player.IsPlaying);

                Assert.True(Ui.WaitFor(() => player.GetEstimatedPositionSeconds() >= 1));
                PlayerPollStateEventArgs last;
                lock (polls)
                    last = polls.Last();
                // The copied song is expected to last 12 seconds, and a local file reports a
                // BufferProgress of 1.
                Assert.Equal(12.0, last.EstimatedDuration, 2);
                Assert.Equal(1, last.BufferProgress);
                Assert.True(last.PlayProgress > 0 && last.EstimatedPosition > 0);
                // An earlier poll with smaller progress shows that the position advanced between
                // polls.
                Assert.Contains(polls, p => p.PlayProgress < last.PlayProgress);

                player.Pause();
                Assert.False(player.IsPlaying);
                double paused = player.GetEstimatedPositionSeconds();
                // The position must stay the same across 400 ms of pumping while paused.
                Ui.Pump(400);
                Assert.Equal(paused, player.GetEstimatedPositionSeconds());

                player.SetSeekPosition(0.5f);
                // A fraction of 0.5 of the 12 second duration gives 6.0 seconds, compared to two
                // decimal places.
                Assert.Equal(6.0, player.GetEstimatedPositionSeconds(), 2);

                // Stop frees the channel, which lets the file go.
                player.Stop();
                // FileShare.None makes this open throw if any handle to the file is left.
                File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            }
        }

        [Fact]
        public void AnimatedPictureBox_CyclesTheFramesOfAVerticalStrip_AndWraps()
        {
            Color[] colours = { Color.Red, Color.Lime, Color.Blue };
            // Three 4x4 frames are stacked vertically: red at y 0, lime at y 4 and blue at y 8.
            Bitmap strip = new Bitmap(4, 12);
            using (Graphics g = Graphics.FromImage(strip))
                for (int frame = 0; frame < 3; frame++)
                    g.FillRectangle(new SolidBrush(colours[frame]), 0, frame * 4, 4, 4);

            using (Form form = new Form())
            using (AnimatedPictureBox box = new AnimatedPictureBox())
            using (Bitmap screen = new Bitmap(8, 8))
            {
                form.Controls.Add(box);
                form.Show();
                // The last argument is the tick interval in milliseconds, as the 60000 call below
                // shows.
                box.SetFrames(strip, 3, 4, 60);

                List<int> shown = new List<int>();
                // Each poll paints into the 8x8 bitmap and identifies the frame from its centre
                // pixel; only changes are recorded, so no two neighbouring entries in the list are
                // equal.
                Ui.WaitFor(() =>
                {
                    using (Graphics g = Graphics.FromImage(screen))
                        Ui.Raise(box, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 8, 8)));
                    // FindIndex gives -1 when the pixel matches none of the three colours.
                    int frame = Array.FindIndex(colours, c => c.ToArgb() == screen.GetPixel(4, 4).ToArgb());
                    if (shown.Count == 0 || shown.Last() != frame)
                        shown.Add(frame);
                    return shown.Count >= 5;
                }, 5000);

                Assert.True(shown.Count >= 5);
                // Each frame must follow the one before it modulo 3, so a 2 must be followed by a
                // 0, which proves the wrap.
                for (int i = 1; i < shown.Count; i++)
                    Assert.Equal((shown[i - 1] + 1) % 3, shown[i]);

                // A strip set again replaces the running timer: at most the first tick of each
                // timer comes within a second when the new one waits a minute.
                int ticks = 0;
                box.Invalidated += (sender, e) => ticks++;
                box.SetFrames(strip, 3, 4, 60000);
                Ui.Pump(1000);
                Assert.InRange(ticks, 1, 2);
            }
        }

        [Fact]
        public void Animator_RaisesAnimateWhileAHandlerIsAttached_AndStopsWithTheLast()
        {
            Animator animator = new Animator();
            // The private timer is read so the test can check that it runs only while a handler is
            // attached.
            Timer timer = Ui.Field<Timer>(animator, "tmrAnimation");
            int first = 0;
            int second = 0;
            EventHandler firstHandler = (sender, e) => first++;
            EventHandler secondHandler = (sender, e) => second++;

            animator.Animate += firstHandler;
            animator.Animate += secondHandler;
            Assert.True(Ui.WaitFor(() => first >= 2 && second >= 2, 3000));

            animator.Animate -= firstHandler;
            // Removing one of two handlers must leave the timer running.
            Assert.True(timer.Enabled);
            int counted = first;
            Assert.True(Ui.WaitFor(() => second >= counted + 3, 3000));
            // The detached handler's count stays where it was while the other keeps counting.
            Assert.Equal(counted, first);

            animator.Animate -= secondHandler;
            // Removing the last handler turns the timer off.
            Assert.False(timer.Enabled);
        }

        [Fact]
        public void ScaledBitmap_ScaleForCtrl_ScalesByTheControlsDpi()
        {
            using (Form form = new Form())
            using (Graphics g = form.CreateGraphics())
            using (Bitmap original = new Bitmap(64, 32))
            {
                // The image's resolution is set to half the screen's; at 96 dpi the original is 48
                // dpi and the expected size is 64*96/192 by 32*96/192, that is 32x16.
                original.SetResolution(g.DpiX / 2, g.DpiY / 2);
                using (Bitmap scaled = ScaledBitmap.ScaleForCtrl(original, form))
                    Assert.Equal(new Size((int)(64 * g.DpiX / 192), (int)(32 * g.DpiY / 192)), scaled.Size);
            }
        }

        [Fact]
        public void Skin_APngOfAKnownNameInImgReplacesTheBuiltInBitmap()
        {
            // The new SearchBox is expected to load this file for pbSearchCancel, and the 12x10
            // size is what the check looks for.
            string file = Path.Combine(Utilities.GetImagePath(), "searchbutton.png");
            Directory.CreateDirectory(Utilities.GetImagePath());
            using (Bitmap skin = new Bitmap(12, 10))
                skin.Save(file);
            try
            {
                using (SearchBox searchBox = new SearchBox())
                    Assert.Equal(new Size(12, 10), Ui.Find<PictureBox>(searchBox, "pbSearchCancel").Image.Size);
            }
            finally
            {
                // The finally block deletes the image even when the assert fails, so it does not
                // stay in the shared image folder.
                File.Delete(file);
            }
        }
    }
}
