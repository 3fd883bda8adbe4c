using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Valberio.Common;

namespace Valberio.UI.Controls
{
	public class AnimatedPictureBox : UserControl
	{		
		System.ComponentModel.IContainer components;
		Bitmap bmpFrames;
		int numFrames;
		int frameHeight;
		Color transparentColour;
		System.Threading.Timer animationTimer;
		int frameNumber;

		/// <summary>
		/// Initialize all the component variables
		/// </summary>
		private void InitializeComponent()
		{
			//
			// AnimatedPictureBox
			//
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
		}

		/// <summary>
		/// Public constructor
		/// </summary>

		public AnimatedPictureBox()
		{
			InitializeComponent();
			bmpFrames = null;
			numFrames = 0;
			frameHeight = 0;
			transparentColour = Color.Magenta;
			animationTimer = null;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (animationTimer != null)
				animationTimer.Dispose();
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (bmpFrames != null)
			{
				// Frames are stacked vertically in the strip; frame 2 of 20-pixel frames starts at
				// y 40.
				int yFrameStart = frameNumber * frameHeight;

				Rectangle bmpOriginalRect = new Rectangle(0, yFrameStart, bmpFrames.Width, frameHeight);
				// Each frame is drawn at double width and height.
				Rectangle bmpNewRect = new Rectangle(0, 0, bmpFrames.Width * 2, frameHeight * 2);

				// Create image attributes
				ImageAttributes imageAttributes = new ImageAttributes();
				// Pixels exactly matching the key colour are skipped, showing the cleared
				// background through.
				imageAttributes.SetColorKey(transparentColour, transparentColour);

				e.Graphics.Clear(this.BackColor);

				// Draw the specified section of the source bitmap to the screen
				// using the image attributes to hide with our transparent colour key
				//
				// Draw(Image, Rectangle, x, y, width, height, GraphicsUnit, ImageAttributes)
				e.Graphics.DrawImage(
					bmpFrames,
					bmpNewRect,
					bmpOriginalRect.Left,
					bmpOriginalRect.Top,
					bmpOriginalRect.Width,
					bmpOriginalRect.Height,
					GraphicsUnit.Pixel,
					imageAttributes);
				imageAttributes.Dispose();
			}
		}

		/// <summary>
		/// Left empty because OnPaint clears the whole surface itself, avoiding flicker from a
		/// separate erase.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		public void SetFrames(Bitmap frames, int numFrames, int frameHeight, int frameDuration)
		{
			bmpFrames = frames;
			this.numFrames = numFrames;
			this.frameHeight = frameHeight;
			// A strip set again replaces the running timer.
			Utilities.SafeDispose(ref animationTimer);
			// Starts immediately and repeats every frameDuration milliseconds on a thread-pool
			// thread.
			animationTimer = new System.Threading.Timer(AsyncAnimate, null, 0, frameDuration);
		}

		/// <summary>
		/// Runs off the UI thread, so repainting is marshalled back through Invoke; a tick before the
		/// handle exists or after it is gone only moves the frame on.
		/// </summary>
		private void AsyncAnimate(object state)
		{
			int newNum = frameNumber + 1;
			
			// Wraps to the first frame after the last.
			if (newNum >= numFrames)
				newNum = 0;
			
			frameNumber = newNum;

			try
			{
				if (base.IsHandleCreated)
					base.Invoke(new Action(() => { base.Invalidate(); return; }));
			}
			catch (InvalidOperationException)
			{
			}
		}

		public Color TransparentColour
		{
			get
			{
				return this.transparentColour;
			}
			set
			{
				this.transparentColour = value;
				base.Invalidate();
			}
		}
	}
}
