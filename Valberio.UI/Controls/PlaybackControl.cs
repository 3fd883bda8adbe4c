/*
 * Draws a horizontal seek bar made of two end caps and four textured layers: the empty track, a
 * moving buffering stripe, the buffered fill and the play position. Everything is drawn into an
 * off-screen bitmap, which OnPaint then copies to the screen in one step. OnPaint depends on
 * OnResize having created that bitmap first. Images come from files in the image path when they
 * exist, and otherwise from embedded resources. SetPlayStatus feeds in progress values, while
 * mouse down and drag set a temporary seek position that mouse up reports through SeekChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Valberio.Common;
using System.IO;
using System.Windows.Forms;

namespace Valberio.UI.Controls
{
    class PlaybackControl : UserControl
    {
        private Bitmap bmpPlaybackL;
        private Bitmap bmpPlaybackR;
        private TextureBrush bufferBrush;
        private TextureBrush playPosBrush;
        private TextureBrush playbackBrush;
        private TextureBrush bufferingBrush;
        private Bitmap bmpBackBuffer;

        private float bufferProgress;
        private float playbackProgress;
        /// <summary>
        /// Non-null only between mouse down and mouse up, and always clamped to a fraction from 0
        /// to 1.
        /// </summary>
        private float? seekPosition;
        private int bufferingAnimationFrame;

        public PlaybackControl()
        {
            this.AutoScaleMode = AutoScaleMode.Dpi;

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "playbackleft.png")))
                this.bmpPlaybackL = new Bitmap(Path.Combine(Utilities.GetImagePath(), "playbackleft.png"));
            else
                this.bmpPlaybackL = Valberio.UI.Properties.Resources.playback_l_bg01;
            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "playbackright.png")))
                this.bmpPlaybackR = new Bitmap(Path.Combine(Utilities.GetImagePath(), "playbackright.png"));
            else
                this.bmpPlaybackR = Valberio.UI.Properties.Resources.playback_r_bg01;

            // The loaded bitmap is disposed as soon as its brush is built, unlike the two cap
            // bitmaps, which are kept for drawing.
            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "buffer.png")))
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "buffer.png")))
                    this.bufferBrush = new TextureBrush(bmp);
            else
                this.bufferBrush = new TextureBrush(Valberio.UI.Properties.Resources.buffer_bg01);

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "playpos.png")))
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "playpos.png")))
                    this.playPosBrush = new TextureBrush(bmp);
            else
                this.playPosBrush = new TextureBrush(Valberio.UI.Properties.Resources.playpos_bg01);

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "playbackmiddle.png")))
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "playbackmiddle.png")))
                    this.playbackBrush = new TextureBrush(bmp);
            else
                this.playbackBrush = new TextureBrush(Valberio.UI.Properties.Resources.playback_bg01);

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "buffering.png")))
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "buffering.png")))
                    this.bufferingBrush = new TextureBrush(bmp);
            else
                this.bufferingBrush = new TextureBrush(Valberio.UI.Properties.Resources.buffering_bg01);

            this.bmpBackBuffer = null;

            this.bufferProgress = 0;
            this.playbackProgress = 0;
            this.seekPosition = null;
            // A value of -1 means not buffering, and in that state no buffering stripe is drawn.
            this.bufferingAnimationFrame = -1;
        }

        /// <summary>
        /// Releases every bitmap and brush created by the constructor and OnResize before the base
        /// control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Utilities.SafeDispose(ref this.bmpPlaybackL);
            Utilities.SafeDispose(ref this.bmpPlaybackR);
            Utilities.SafeDispose(ref this.bufferBrush);
            Utilities.SafeDispose(ref this.playPosBrush);
            Utilities.SafeDispose(ref this.playbackBrush);
            Utilities.SafeDispose(ref this.bufferingBrush);
            Utilities.SafeDispose(ref this.bmpBackBuffer);

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The full frame is composed off-screen first, so the screen receives a single
            // finished image.
            using (Graphics g = Graphics.FromImage(this.bmpBackBuffer))
                this.UpdateBackBuffer(g);

            e.Graphics.DrawImage(this.bmpBackBuffer, 0, 0);

            base.OnPaint(e);
        }

        /// <summary>
        /// UpdateBackBuffer already clears to BackColor, so skipping the default erase avoids
        /// painting twice and flickering.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // do nothing
        }

        /// <summary>
        /// The back buffer must match the control size, so it is recreated on every resize; a
        /// collapsed control gets a one-pixel buffer.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            Utilities.SafeDispose(ref this.bmpBackBuffer);
            this.bmpBackBuffer = new Bitmap(Math.Max(1, this.Width), Math.Max(1, this.Height));

            base.OnResize(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            this.UpdateSeekPosition(e.X);
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Only a drag moves the seek position: a pointer that merely passes over the bar does not.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.None)
                this.UpdateSeekPosition(e.X);
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Maps the pointer to a fraction of the bar, which is inset 11 px on each side. For Width
        /// 222 the span is 200, so x = 111 gives 100/200 = 0.5, x = 5 gives 0, and x = 211 gives 1.
        /// Division only happens when 0 &lt;= x2 &lt; width, so width is then positive.
        /// </summary>
        private void UpdateSeekPosition(int x)
        {
            int x2 = x - 11;
            int width = this.Width - 22;
            float newSeekPosition;

            if (x2 < 0)
                newSeekPosition = 0;
            else if (x2 >= width)
                newSeekPosition = 1;
            else
                newSeekPosition = (float)x2 / width;

            this.seekPosition = newSeekPosition;
            this.Invalidate();
        }

        /// <summary>
        /// A position exists only if a press or drag set one. Clearing it afterwards makes drawing
        /// fall back to the reported playback progress.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (this.seekPosition.HasValue)
                this.SeekChanged(this, new SeekEventArgs(this.seekPosition.Value));

            this.seekPosition = null;
            base.OnMouseUp(e);
        }

        private void UpdateBackBuffer(Graphics g)
        {
            g.Clear(this.BackColor);

            // calculate coordinates
            int playbackY = (this.ClientSize.Height - this.bmpPlaybackL.Height) / 2;
            int drawLeft = 11;
            // The inner bars sit 3 px below the track top and are 18 px tall, while the track
            // itself is 24 px tall.
            int drawTop = playbackY + 3;
            int drawWidth = this.Width - 22;
            int drawHeight = 18;

            // start drawing

            g.DrawImage(this.bmpPlaybackL, 8, playbackY);
            g.DrawImage(this.bmpPlaybackR, this.Width - 11, playbackY);

            // Each brush's origin is set through its transform so its texture lines up with its bar
            // instead of the control origin.

            // empty progress bar
            this.playbackBrush.Transform = new Matrix(1, 0, 0, 1, 0, playbackY);
            Rectangle emptyRect = new Rectangle(drawLeft, playbackY, drawWidth, 24);
            g.FillRectangle(this.playbackBrush, emptyRect);
            
            // buffering
            if (this.bufferingAnimationFrame >= 0)
            {
                // The frame number shifts the texture to the right, so each new frame set by
                // SetPlayStatus makes the stripe appear to move.
                this.bufferingBrush.Transform = new Matrix(1, 0, 0, 1, this.bufferingAnimationFrame, drawTop);
                Rectangle bufferingRect = new Rectangle(drawLeft, drawTop, drawWidth, drawHeight);
                g.FillRectangle(this.bufferingBrush, bufferingRect);
            }

            // buffer progress bar
            this.bufferBrush.Transform = new Matrix(1, 0, 0, 1, 0, drawTop);
            // The width scales with the fraction and is truncated by the cast. For example, 0.25
            // of 200 gives 50 px.
            Rectangle bufferRect = new Rectangle(drawLeft, drawTop, (int)(this.bufferProgress * drawWidth), drawHeight);
            g.FillRectangle(this.bufferBrush, bufferRect);

            // play progress bar
            float progress = this.seekPosition.HasValue ? this.seekPosition.Value : this.playbackProgress;

            this.playPosBrush.Transform = new Matrix(1, 0, 0, 1, 0, drawTop);
            Rectangle progressRect = new Rectangle(drawLeft, drawTop, (int)(progress * drawWidth), drawHeight);
            g.FillRectangle(this.playPosBrush, progressRect);
        }

        /// <summary>
        /// Stores the progress fractions as given, without clamping. While buffering, each call
        /// advances the frame through 0, 5, … 35, 40, then wraps back to 0, because only values of
        /// 36 and above reset it. The -1 state also restarts the cycle at 0.
        /// </summary>
        internal void SetPlayStatus(float bufferProgress, float playProgress, bool isBuffering)
        {
            this.bufferProgress = bufferProgress;
            this.playbackProgress = playProgress;

            if (isBuffering)
            {
                int value = this.bufferingAnimationFrame;
                if (value == -1 || value >= 36)
                    this.bufferingAnimationFrame = 0;
                else
                    this.bufferingAnimationFrame += 5;
            }
            else
                this.bufferingAnimationFrame = -1;

            this.Invalidate();
        }

        /// <summary>
        /// The no-op delegate lets OnMouseUp raise the event without a null check.
        /// </summary>
        public event EventHandler<SeekEventArgs> SeekChanged = delegate { };
    }

    /// <summary>
    /// Carries the seek fraction, from 0 to 1, that UpdateSeekPosition computed when the mouse
    /// button is released.
    /// </summary>
    public class SeekEventArgs : EventArgs
    {
        private float seekPosition;

        public SeekEventArgs(float seekPosition)
        {
            this.seekPosition = seekPosition;
        }

        public float SeekPosition
        {
            get
            {
                return this.seekPosition;
            }
        }
    }
}
