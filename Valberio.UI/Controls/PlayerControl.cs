/*
 * Shows the current song's art, name, artist and a status line, with a play/pause image button and
 * a nested PlaybackControl for progress and seeking. Text and background are drawn into an
 * off-screen bitmap, rebuilt on each resize, then copied to the screen in OnPaint, and background
 * erasing is suppressed. Callers push state in through SongInfo, SetPrePlaybackStatus and
 * SetPlaybackStatus, and each of these invalidates to force a redraw. User input goes back out as
 * two events: SeekChanged, relayed from the playback control, and PlayPauseToggled, raised by the
 * button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

using Valberio.Common;
using Valberio.Common.Entities;
using Valberio.UI.Properties;


namespace Valberio.UI.Controls
{
    public class PlayerControl : UserControl
    {
        /// <summary>
        /// Tiled over the whole client area as the background; it comes from an image file when one
        /// exists, otherwise from an embedded resource.
        /// </summary>
        private TextureBrush bgBrush;
        private Brush songNameBrush;
        private Brush artistNameBrush;
        private Brush statusBrush;

        private Font songNameFont;
        private Font artistNameFont;
        private Font statusFont;

        /// <summary>
        /// Line heights in pixels, measured once in the constructor and rounded up; they size the
        /// text rows in UpdateBackBuffer.
        /// </summary>
        private int songNameHeight;
        private int artistNameHeight;
        private int statusHeight;

        private StringFormat stringFormat;

        private SongInfo songInfo;
        private TimeSpan position;
        private TimeSpan duration;
        /// <summary>
        /// When non-null, this text replaces the position/duration readout in the status row;
        /// SetPlaybackStatus sets it back to null.
        /// </summary>
        private string prePlayStatus;

        /// <summary>
        /// Off-screen canvas the size of the control, replaced in OnResize.
        /// </summary>
        private Bitmap bmpBackBuffer;
        private Bitmap bmpSongArt;
        private Bitmap bmpPlayButton;
        private Bitmap bmpPauseButton;

        private WebRequest SongArtRequest;
        private AsyncCallback SongArtCallback;

        #region Designer stuff
        private IContainer components = null;
        private PictureBox pbSongArt;
        private PictureBox pbPlayPause;
        private PlaybackControl ucPlayback;

        /// <summary>
        /// The art box sits at the left and the button is anchored top-right, so the text gap
        /// between them widens with the control; the playback bar stretches across the full width
        /// below both.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbSongArt = new System.Windows.Forms.PictureBox();
            this.pbPlayPause = new System.Windows.Forms.PictureBox();
            this.ucPlayback = new PlaybackControl();
            this.SuspendLayout();
            // 
            // pbSongArt
            // 
            this.pbSongArt.Location = new System.Drawing.Point(4, 4);
            this.pbSongArt.Name = "pbSongArt";
            this.pbSongArt.Size = new System.Drawing.Size(100, 100);
            // 
            // pbPlayPause
            // 
            this.pbPlayPause.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbPlayPause.Location = new System.Drawing.Point(376, 4);
            this.pbPlayPause.Name = "pbPlayPause";
            this.pbPlayPause.Size = new System.Drawing.Size(100, 100);
            this.pbPlayPause.Click += new System.EventHandler(this.pbPlayPause_Click);
            // 
            // ucPlayback
            // 
            this.ucPlayback.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ucPlayback.BackColor = System.Drawing.Color.White;
            this.ucPlayback.Location = new System.Drawing.Point(4, 107);
            this.ucPlayback.Name = "ucPlayback";
            this.ucPlayback.Size = new System.Drawing.Size(472, 40);
            this.ucPlayback.TabIndex = 3;
            this.ucPlayback.SeekChanged += new System.EventHandler<SeekEventArgs>(this.ucPlayback_SeekChanged);
            // 
            // PlayerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.ucPlayback);
            this.Controls.Add(this.pbPlayPause);
            this.Controls.Add(this.pbSongArt);
            this.Name = "PlayerControl";
            this.Size = new System.Drawing.Size(480, 150);
            this.ResumeLayout(false);

        }
        #endregion

        public PlayerControl()
        {
            InitializeComponent();

            // Each image is looked up the same way: a file with a fixed name in the image folder
            // overrides the built-in resource.
            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "playerbg.png")))
            {
                // The loaded bitmap is disposed at the end of the using block; only the brush made
                // from it is kept.
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "playerbg.png")))
                    bgBrush = new TextureBrush(bmp);
            }
            else
            {
                bgBrush = new TextureBrush(Resources.player_bg02);
            }

            songNameBrush = new SolidBrush(Color.Black);
            artistNameBrush = new SolidBrush(Color.Black);
            statusBrush = new SolidBrush(Color.Black);

            songNameFont = new Font("Tahoma", 10, FontStyle.Regular);
            artistNameFont = new Font("Tahoma", 8, FontStyle.Regular);
            statusFont = new Font("Tahoma", 8, FontStyle.Regular);

            // This needs bmpBackBuffer to exist already; OnResize creates it when
            // InitializeComponent assigns the control's Size.
            using (Graphics g = Graphics.FromImage(this.bmpBackBuffer))
            {
                // Measuring a single tall glyph gives one line height per font; Math.Ceiling turns
                // a fractional height such as 13.2 into 14 rather than 13.
                songNameHeight = (int)Math.Ceiling(g.MeasureString("|", songNameFont).Height);
                artistNameHeight = (int)Math.Ceiling(g.MeasureString("|", artistNameFont).Height);
                statusHeight = (int)Math.Ceiling(g.MeasureString("|", statusFont).Height);
            }

            // NoWrap keeps long names on one line inside their row rectangles, so they don't spill
            // into the next row.
            stringFormat = new StringFormat(StringFormatFlags.NoWrap);
            stringFormat.LineAlignment = StringAlignment.Near;

            songInfo = null;
            position = TimeSpan.Zero;
            duration = TimeSpan.Zero;

            // Art and button images are scaled for 192 DPI, matching the 192 DPI
            // AutoScaleDimensions set in InitializeComponent.
            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "artwork_default.png")))
            {
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "artwork_default.png")))
                    bmpSongArt = ScaledBitmap.ScaleForDpi(bmp, 192);
            }
            else
            {
                bmpSongArt = ScaledBitmap.ScaleForDpi(Resources.art_default, 192);
            }

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "playbutton.png")))
            {
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "playbutton.png")))
                    bmpPlayButton = ScaledBitmap.ScaleForDpi(bmp, 192);
            }
            else
            {
                bmpPlayButton = ScaledBitmap.ScaleForDpi(Resources.play_bt02, 192);
            }

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "pausebutton.png")))
            {
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "pausebutton.png")))
                    bmpPauseButton = ScaledBitmap.ScaleForDpi(bmp, 192);

            }
            else
            {
                bmpPauseButton = ScaledBitmap.ScaleForDpi(Resources.pause_bt02, 192);
            }

            // The button starts on the play image until a Playing state is reported.
            pbPlayPause.Image = bmpPlayButton;
        }

        protected override void Dispose(bool disposing)
        {
            // Drawing objects are released whatever the disposing flag is, before the designer
            // container and the base control.
            Utilities.SafeDispose(ref bmpSongArt);
            Utilities.SafeDispose(ref bmpPlayButton);
            Utilities.SafeDispose(ref bmpPauseButton);
            Utilities.SafeDispose(ref bmpBackBuffer);

            Utilities.SafeDispose(ref bgBrush);
            Utilities.SafeDispose(ref songNameBrush);
            Utilities.SafeDispose(ref artistNameBrush);
            Utilities.SafeDispose(ref statusBrush);

            Utilities.SafeDispose(ref songNameFont);
            Utilities.SafeDispose(ref artistNameFont);
            Utilities.SafeDispose(ref statusFont);

            Utilities.SafeDispose(ref stringFormat);

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            Utilities.SafeDispose(ref bmpBackBuffer);

            // Math.Max guards a zero width or height: for example, a 0x150 control gets a 1x150
            // buffer, which is still a valid bitmap.
            bmpBackBuffer = new Bitmap(Math.Max(1, this.Width), Math.Max(1, this.Height));

            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The whole frame is redrawn into the back buffer and copied to the screen in one
            // DrawImage call.
            using (Graphics g = Graphics.FromImage(this.bmpBackBuffer))
            {
                UpdateBackBuffer(g);
            }

            e.Graphics.DrawImage(this.bmpBackBuffer, 0, 0);

            base.OnPaint(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Override OnPaintBackground so we don't get extra drawing/flicker
            // in the 192DPI environment        
        }

        /// <summary>
        /// Assigning a song, or null, triggers a redraw; with null, only the background and the
        /// divider line are drawn.
        /// </summary>
        public SongInfo SongInfo
        {
            get { return this.songInfo; }
            set { this.songInfo = value; Invalidate(); }
        }

        private void UpdateBackBuffer(Graphics g)
        {
            g.FillRectangle(bgBrush, ClientRectangle);

            using (Pen p = new Pen(Color.Gray))
            {
                // A one-pixel gray line runs along the top edge.
                g.DrawLine(p, 0, 0, Width, 0);
            }

            {
                // Text fills the gap between the art box and the button, with 4 px margins; with
                // the art ending at x=104 and the button at x=376, that gives left 108 and width
                // 264.
                int textAreaLeft = pbSongArt.Right + 4;
                int textAreaWidth = pbPlayPause.Left - textAreaLeft - 4;

                RectangleF songNameArea = new RectangleF(textAreaLeft, 4, textAreaWidth, this.songNameHeight);
                RectangleF artistNameArea = new RectangleF(textAreaLeft, songNameArea.Bottom, textAreaWidth, this.artistNameHeight);
                // The status row is bottom-aligned with the art box, so it sits at 104 minus its
                // height, independent of the name rows.
                RectangleF statusArea = new RectangleF(textAreaLeft, pbSongArt.Bottom - this.statusHeight, textAreaWidth, this.statusHeight);

                if (this.songInfo != null)
                {
                    g.DrawString(songInfo.Name, songNameFont, songNameBrush, songNameArea, stringFormat);
                    g.DrawString(songInfo.ArtistName, artistNameFont, artistNameBrush, artistNameArea, stringFormat);

                    string displayString;

                    // A pre-playback message takes priority over the time readout.
                    if (this.prePlayStatus != null)
                    {
                        displayString = this.prePlayStatus;
                    }
                    else
                    {
                        // Only Minutes and Seconds are shown, so hours drop out: 1:05:07 reads
                        // 05:07. For example, 83 s of 200 s gives 01:23 / 03:20.
                        displayString = string.Format("{0:00}:{1:00} / {2:00}:{3:00}", position.Minutes, position.Seconds, duration.Minutes, duration.Seconds);
                    }

                    g.DrawString(displayString, statusFont, statusBrush, statusArea, stringFormat);
                }
            }
        }

        /// <summary>
        /// The message is also written to the default log before the repaint.
        /// </summary>
        public void SetPrePlaybackStatus(string status)
        {
            this.prePlayStatus = status;
            Log.Default.Write(status);
            this.Invalidate();
        }

        public void SetPlaybackStatus(float bufferProgress, float playProgress, TimeSpan position, TimeSpan duration, Player.PlayState playState)
        {
            // Progress goes to the nested playback control; the last argument says whether the
            // player state is Terminated.
            this.ucPlayback.SetPlayStatus(bufferProgress, playProgress, playState == Player.PlayState.Terminated);

            this.position = position;
            this.duration = duration;

            // Clearing the pre-play message switches the status row to the time readout on the
            // next paint.
            this.prePlayStatus = null;

            // The button shows what a tap does: Paused and Terminated show the play image, Playing
            // the pause image.
            SetPlayStatus(playState == Player.PlayState.Playing);

            this.Invalidate();
        }

        /// <summary>
        /// Sets the button image, for SetPlaybackStatus too: playing shows the pause image, anything
        /// else the play image.
        /// </summary>
        public void SetPlayStatus(bool isPlaying)
        {
            this.pbPlayPause.Image = isPlaying ? bmpPauseButton : bmpPlayButton;
        }

        public void SetArt(string filename)
        {
            this.pbSongArt.Image = bmpSongArt;
        }

        private void setAlbumArt(IAsyncResult result)
        {

        }

        /// <summary>
        /// Starting from an empty delegate lets the raise site call it without a null check when
        /// nobody has subscribed.
        /// </summary>
        private EventHandler<SeekEventArgs> SeekChangedEvent = delegate { };
        /// <summary>
        /// The playback position was changed by the user
        /// </summary>
        public event EventHandler<SeekEventArgs> SeekChanged
        {
            add { SeekChangedEvent += value; }
            remove { SeekChangedEvent -= value; }
        }

        private void ucPlayback_SeekChanged(object sender, SeekEventArgs e)
        {
            // The child's seek is re-raised with this control as sender and the same event args.
            this.SeekChangedEvent(this, e);
        }

        private EventHandler PlayPauseToggledEvent = delegate { };
        /// <summary>
        /// The play/pause button was hit
        /// </summary>
        public event EventHandler PlayPauseToggled
        {
            add { PlayPauseToggledEvent += value; }
            remove { PlayPauseToggledEvent -= value; }
        }

        private void pbPlayPause_Click(object sender, EventArgs e)
        {
            // This only reports the tap; the image changes only when the owner calls SetPlayStatus
            // or SetPlaybackStatus.
            this.PlayPauseToggledEvent(this, EventArgs.Empty);
        }
    }
}
