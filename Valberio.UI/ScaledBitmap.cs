/*
 * Produces resized copies of bitmaps; both DPI helpers derive a target size from a Graphics
 * resolution and pass it to ScaleForSize, which stretches the whole original into a new bitmap.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Valberio.UI
{
	public static class ScaledBitmap
	{
		public static Bitmap ScaleForCtrl(Bitmap original, Control ctrl)
		{
			Bitmap bmpScaled;
			using (Graphics g = ctrl.CreateGraphics())
			{
				// DpiX is a float, so the division is fractional: at 96 DPI a 64-pixel-wide image
				// becomes 32 pixels.
				int newWidth = (int)(original.Width * (g.DpiX / 192));

				int newHeight = (int)(original.Height * (g.DpiY / 192));

				bmpScaled = ScaleForSize(original, newWidth, newHeight);
			}

			return bmpScaled;
		}

		public static Bitmap ScaleForDpi(Bitmap original, int dpi)
		{
			Bitmap bmpScaled;
			using (Graphics g = Graphics.FromImage(original))
			{
				// Uses the image's own resolution: 96 against dpi 48 doubles each side.
				int newWidth = (int)(original.Width * (g.DpiX / dpi));
				int newHeight = (int)(original.Height * (g.DpiY / dpi));

				bmpScaled = ScaleForSize(original, newWidth, newHeight);
			}

			return bmpScaled;
		}

		public static Bitmap ScaleForSize(Bitmap original, int newWidth, int newHeight)
		{
			Bitmap bmpScaled = new Bitmap(newWidth, newHeight);
			Rectangle bmpOriginalRect = new Rectangle(0, 0, original.Width, original.Height);
			Rectangle bmpNewRect = new Rectangle(0, 0, newWidth, newHeight);

			using (Graphics g = Graphics.FromImage(bmpScaled))
			{
				g.DrawImage(original, bmpNewRect, bmpOriginalRect, GraphicsUnit.Pixel);
			}
			return bmpScaled;
		}
	}
}
