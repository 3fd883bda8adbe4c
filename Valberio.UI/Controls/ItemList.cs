/*
 * A touch-driven list control that draws a search list and a playlist through a ListItemTemplate,
 * showing one at a time. Each paint renders the background, scroll bar and visible rows into an
 * off-screen bitmap and copies it to the screen. A press, drag and release scrolls by the finger's
 * travel, and a timer carries the motion on after release. A tap in the search view copies the
 * song into the playlist, and a tap in the playlist raises ItemClicked. A horizontal swipe
 * switches views, and each view keeps its own scroll offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using Valberio.Common;
using Valberio.Common.Collections;
using Valberio.Common.Entities;

namespace Valberio.UI.Controls
{
	public class ItemList : Control
	{
		const int scrollBarWidth = 8;
		const int scrollBarHPadding = 1;
		const int itemHPadding = 4;
		const int vPadding = 1;
		const float scrollDecelerationRate = 1.2f;
		/// <summary>
		/// At 192 dpi a drag must travel more than 0.2 × 192 = 38.4 pixels from the press point
		/// before it counts as scrolling rather than a tap.
		/// </summary>
		const float scrollStartDistanceInches = 0.2f;

		IContainer components = new Container();

		Bitmap bmpBackBuffer;
		Bitmap bmpBackground;
		Bitmap bmpScaledBackground;
		System.Drawing.Brush brushScrollPosition;

		ListItemTemplate itemTemplate;
		ObservableCollection<object> items;
		ObservableCollection<object> playlistItems;

		int totalListHeight;
		/// <summary>
		/// Offset of the first row from the top edge: 0 at the top and negative once scrolled down,
		/// kept by CapScrollPosition between Height - totalListHeight and 0.
		/// </summary>
		int scrollPosition;
		/// <summary>
		/// Holds the offset of whichever view is hidden; ShowPlaylist and ShowSearch swap it with
		/// scrollPosition.
		/// </summary>
		int scrollPositionTemp;

		Point lastMousePosition = new Point();
		Point mouseDownPosition = new Point();
		float dpiY;

		bool isScrolling = false;
		float kineticScrollRate;
		Timer kineticScrollAnimation;

		InputPanel inputPanel = new InputPanel();
		bool showPlaylist = false;

	#region Events
		/// <summary>
		/// The empty delegates let the events be raised without a null check.
		/// </summary>
		public event EventHandler<ItemClickedEventArgs> ItemClicked = delegate { };
		public event EventHandler<RemovedPlaylistItemEventArgs> RemovedPlaylistItem = delegate { };
		public event EventHandler<ChangedViewEventArgs> ChangedView = delegate { };
	#endregion

		public ItemList()
		{
			this.bmpBackBuffer = null;
			this.bmpBackground = null;
			this.bmpScaledBackground = null;
			this.brushScrollPosition = new SolidBrush(Color.Black);
			this.itemTemplate = null;

			this.items = new ObservableCollection<object>();
			this.items.CollectionChanged += ItemsCollectionChanged;

			this.playlistItems = new ObservableCollection<object>() { };

			this.scrollPosition = 0;
			this.totalListHeight = 0;

			this.kineticScrollAnimation = new Timer();
			this.kineticScrollAnimation.Tick += KineticScrollAnimationTick;

			using (Graphics g = this.CreateGraphics())
			{
				this.dpiY = g.DpiY;
			}
		}

		/// <summary>
		/// Owned resources are released whatever the value of disposing, including the template and
		/// the background bitmap handed over through SetBackground.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			Utilities.SafeDispose<Timer>(ref kineticScrollAnimation);
			Utilities.SafeDispose<System.Drawing.Brush>(ref brushScrollPosition);
			Utilities.SafeDispose<Bitmap>(ref bmpBackBuffer);
			Utilities.SafeDispose<Bitmap>(ref bmpBackground);
			Utilities.SafeDispose<Bitmap>(ref bmpScaledBackground);
			Utilities.SafeDispose<ListItemTemplate>(ref itemTemplate);
			Utilities.SafeDispose<InputPanel>(ref inputPanel);

			if (disposing)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override void OnResize(EventArgs e)
		{
			UpdateScaledBackground();
			UpdateBackBuffer();

			base.OnResize(e);
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// bmpBackBuffer is created only in OnResize, so the control must have been sized
			// before it paints.
			using (Graphics g = Graphics.FromImage(bmpBackBuffer))
			{
				DrawBackground(g);
				DrawScrollPosition(g);
				DrawItems(g);
			}

			e.Graphics.DrawImage(bmpBackBuffer, 0, 0);
			base.OnPaint(e);
		}

		/// <summary>
		/// No need to paint the control's background since we'll do it in OnPaint()
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Any pointer movement hides the soft input panel and takes focus from other controls.
			inputPanel.Enabled = false;
			this.Focus();
			
			Point me = new Point(e.X, e.Y);
			if (e.Button != MouseButtons.None)
			{
				if (!isScrolling)
				{
					int dx = mouseDownPosition.X - me.X;
					int dy = mouseDownPosition.Y - me.Y;
					int d = (int)Math.Sqrt((dx * dx) + (dy * dy));
					if (d > (scrollStartDistanceInches * dpiY))
					{
						isScrolling = true;
						kineticScrollRate = d;
						me = mouseDownPosition;
					}
				}

				if (isScrolling)
				{
					// mouseMove - lastMouseMove
					int dy = e.Y - lastMousePosition.Y;
					// The last move's vertical delta becomes the speed handed to the kinetic timer
					// on release.
					kineticScrollRate = dy;
					scrollPosition += dy;
					this.Invalidate();
					CapScrollPosition();
				}
			}
			lastMousePosition = me;

			base.OnMouseMove(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			kineticScrollAnimation.Enabled = false;

			mouseDownPosition = new Point(e.X, e.Y);
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (!isScrolling)
			{
				// A null result means a blank area, a missing SongInfo, or the removal square
				// handled inside GetItemAt.
				SongInfo si = GetItemAt(e.X, e.Y) as SongInfo;
				if (si != null)
				{
					if (!showPlaylist)
					{
						// The shown entry is only marked; a copy goes into the playlist, so both
						// entries can carry different flags.
						si.InPlaylist = true;
						AddToPlaylist(SongInfo.Copy(si));
						
					}
					else
					{
						si.IsActive = true;
						ItemClicked(this, new ItemClickedEventArgs(si));
					}
				}
			}
			else
			{
				kineticScrollAnimation.Enabled = true;// kinetic scrolling

				isScrolling = false;

				//Show playlist and search on scroll
				lastMousePosition = new Point(e.X, e.Y);
				// A release whose horizontal travel exceeds half the width or half the height
				// counts as a swipe: it switches views and stops the kinetic scroll just started.
				if (Math.Abs(lastMousePosition.X - mouseDownPosition.X) > Width / 2 ||
					Math.Abs(lastMousePosition.X - mouseDownPosition.X) > Height / 2)
				{
					if (!showPlaylist)
					{
						ShowPlaylist();
					}
					else
					{
						ShowSearch();
					}
					kineticScrollAnimation.Enabled = false;
				}
				mouseDownPosition = new Point(-1, -1);
			}

			base.OnMouseUp(e);
		}

		public ListItemTemplate GetItemTemplate()
		{
			return itemTemplate;
		}

		/// <summary>
		/// The old template is disposed before the new one is built, and SetOwner needs the back
		/// buffer, so this must follow the first resize.
		/// </summary>
		public void SetItemTemplate<TItemTemplate>() where TItemTemplate : ListItemTemplate, new()
		{
			Utilities.SafeDispose<ListItemTemplate>(ref itemTemplate);

			ListItemTemplate itemtmp = new TItemTemplate();

			using (Graphics g = Graphics.FromImage(bmpBackBuffer))
			{
				itemtmp.SetOwner(this, g);
			}

			this.itemTemplate = itemtmp;

			UpdateTotalListHeight();
			this.Invalidate();
		}

		#region Drawing

		private void DrawBackground(Graphics g)
		{
			g.Clear(BackColor);

			if (bmpScaledBackground != null)
			{
				int size = bmpScaledBackground.Width;
				// The scaled bitmap's width is used for both offsets to centre it.
				int x = (Width - size) / 2;
				int y = (Height - size) / 2;

				g.DrawImage(bmpScaledBackground, x, y);

				string s;
				SizeF textSize;
				SolidBrush b = new SolidBrush(Color.LightBlue);
				System.Drawing.Font fnt = this.Font;

				if (!showPlaylist)
				{
					if (items.Count == 0)
					{
						s = "Tip:\r\nSwipe your finger\r\nleft and right!\r\n\r\nwww.player.example";
						b.Color = Color.Black;
						textSize = g.MeasureString(s, fnt);
					}
					else
					{
						s = "S";
						textSize = g.MeasureString(s, fnt);
						// The font grows by the smaller of the width and height ratios so the
						// letter fits both ways; at size 9 with a 10×15 letter in a 240×300
						// control that is min(216, 180) = 180.
						float fntSize = Math.Min(((fnt.Size) * (Width / textSize.Width)), ((fnt.Size) * (Height / textSize.Height)));
						fnt = new System.Drawing.Font(fnt.Name, fntSize, fnt.Style);
						textSize = g.MeasureString(s, fnt);
					}
				}
				else
				{
					if (playlistItems.Count == 0)
					{
						s = "This is the Playlist";
						b.Color = Color.Black;
						textSize = g.MeasureString(s, fnt);
					}
					else
					{
						s = "P";
						textSize = g.MeasureString(s, fnt);
						float fntSize = Math.Min(((fnt.Size) * (Width / textSize.Width)), ((fnt.Size) * (Height / textSize.Height)));
						fnt = new System.Drawing.Font(fnt.Name, fntSize, fnt.Style);
						textSize = g.MeasureString(s, fnt);
					}
				}

				g.DrawString(s, fnt, b, new RectangleF(Width / 2 - textSize.Width / 2, Height / 2 - textSize.Height / 2, textSize.Width, textSize.Height));
				b.Dispose();
				// Only fonts made here are disposed; the control's own Font stays alive.
				if (fnt != this.Font)
					fnt.Dispose();
			}
		}
		private void DrawScrollPosition(Graphics g)
		{
			int h = Height - 2;
			// p is the scrolled fraction and s the visible fraction; with Height 302, a 600-pixel
			// list and offset -150, h = 300, p = 0.25, s = 0.5, so the thumb starts at y 76 and is
			// 150 pixels tall.
			float p = totalListHeight == 0 ? 0 : Math.Min(1.0f, (float)(-scrollPosition) / totalListHeight);
			float s = totalListHeight == 0 ? 1 : Math.Min(1.0f, (float)h / totalListHeight);

			int y = 1 + (int)(Math.Round(h * p));
			int sh = (int)Math.Round(h * s);

			g.FillRectangle(brushScrollPosition, new Rectangle(Width - scrollBarWidth - scrollBarHPadding, y, scrollBarWidth, sh));
		}
		private void DrawItems(Graphics g)
		{
			if (itemTemplate != null)
			{
				int w = GetItemWidth();
				int h = itemTemplate.Height;
				int y = scrollPosition;

				IList<object> col;

				if (!showPlaylist)
					col = items;
				else
					col = playlistItems;

				// Rows outside the view are not drawn but still advance y, so the layout matches
				// GetItemAt and UpdateTotalListHeight.
				foreach (object o in col)
				{
					if (y + itemTemplate.Height > 0 && y < Height)
					{
						Rectangle rc = new Rectangle(itemHPadding, y, w, h);
						g.SetClip(rc);
						itemTemplate.DrawItem(g, o, rc);
						g.ResetClip();
					}

					y += h;

					using (Pen p = new Pen(System.Drawing.Color.Gray))
						g.DrawLine(p, itemHPadding, y, w, y);
					y++;
				}
			}
		}

		/// <summary>
		/// Rebuilds the background copy to fit a square the size of the control's shorter side.
		/// </summary>
		private void UpdateScaledBackground()
		{
			Utilities.SafeDispose<Bitmap>(ref bmpScaledBackground);

			if (bmpBackground != null)
			{
				// A collapsed control still gets a one-pixel bitmap.
				int maxSize = Math.Max(1, Math.Min(this.Width, this.Height));
				this.bmpScaledBackground = ScaledBitmap.ScaleForSize(bmpBackground, maxSize, maxSize);
			}
		}
		private void UpdateBackBuffer()
		{
			Utilities.SafeDispose<Bitmap>(ref bmpBackBuffer);
			bmpBackBuffer = new Bitmap(Math.Max(1, this.Width), Math.Max(1, this.Height));
		}
		private void UpdateTotalListHeight()
		{
			int size;

			if (itemTemplate == null)
			{
				size = 0;
			}
			else
			{
				if (!showPlaylist)
					size = (items.Count * itemTemplate.Height) + (items.Count - 1);
				else
					size = (PlaylistItems.Count * itemTemplate.Height) + (PlaylistItems.Count - 1);
			}

			this.totalListHeight = size;
		}
		private void CapScrollPosition()
		{
			// With Height 300 and a 500-pixel list the lowest offset is -200; a shorter list gives
			// a positive bound, which the second check turns into 0.
			int minScroll = Height - totalListHeight;
			if (scrollPosition <= minScroll)
			{
				scrollPosition = minScroll;
			}
			if (scrollPosition > 0)
			{
				scrollPosition = 0;
			}
		}

		internal int GetItemWidth()
		{
			// A 240-pixel control leaves 240 - (8 + 8 + 2) = 222 pixels per row.
			return this.Width - ((itemHPadding * 2) + scrollBarWidth + (scrollBarHPadding * 2));
		}

		public Bitmap GetBackground()
		{
			return bmpBackground;
		}
		public void SetBackground(Bitmap bg)
		{
			// The control takes ownership of this bitmap, and disposes the one it replaces.
			if (bg != bmpBackground)
				Utilities.SafeDispose<Bitmap>(ref bmpBackground);
			this.bmpBackground = bg;
			UpdateScaledBackground();
			this.Invalidate();
		}

		#endregion

		/// <summary>
		/// Walks rows with the same top-to-bottom arithmetic as DrawItems and needs a template
		/// whenever the shown list has entries.
		/// </summary>
		private object GetItemAt(int x, int y)
		{
			int itemY = this.scrollPosition;

			IList<object> col;

			if (!showPlaylist)
				col = items;
			else
				col = playlistItems;

			foreach (object o in col)
			{
				int itemY2 = itemY + itemTemplate.Height;
				if (y >= itemY && y < itemY2)
				{
					// A square at the row's right end, as wide as the row is tall, removes the
					// entry where the playlist is shown. The loop then carries on and returns null,
					// so that tap neither adds nor plays.
					if (x < Width - itemTemplate.Height)
						return o;
					else if (showPlaylist)
					{
						SongInfo sInfo = o as SongInfo;
						RemoveFromPlaylist(sInfo.itemID);
					}
				}

				itemY = itemY2 + 1;

			}
			return null;
		}

		public IList<object> Items
		{
			get { return items; }
		}

		public IList<object> PlaylistItems
		{
			get { return playlistItems; }
		}

		private void AddToPlaylist(SongInfo newPlaylistItem)
		{
			// itemID equals the entry's index, which RemoveFromPlaylist keeps true.
			newPlaylistItem.itemID = playlistItems.Count;
			newPlaylistItem.InPlaylist = false;
			newPlaylistItem.PlaylistItem = true;
			playlistItems.Add(newPlaylistItem);
			this.Invalidate();
		} 
		/// <summary>
		/// Survivors are renumbered so itemID matches their new index: removing 1 from ids 0–3
		/// turns 2 and 3 into 1 and 2. A new collection replaces the old one, so a list taken
		/// earlier from PlaylistItems keeps the old contents.
		/// </summary>
		private void RemoveFromPlaylist(int id)
		{
			SongInfo si;
			ObservableCollection<object> temp = new ObservableCollection<object>();

			for (int x = 0; x < playlistItems.Count; x++)
			{
				if (x < id)
				{
					si = PlaylistItems[x] as SongInfo;
					si.itemID = x;
					temp.Add(si);
				}
				else if (x > id)
				{
					si = PlaylistItems[x] as SongInfo;
					si.itemID = x - 1;
					temp.Add(si);
				}
			}
			playlistItems = temp;

			RemovedPlaylistItem(this, new RemovedPlaylistItemEventArgs(id));
			// Recomputes height and clamps the offset after the list shrank.
			this.ItemsCollectionChanged(null, new EventArgs());
		}
		private void ClearPlaylist()
		{
			playlistItems.Clear();
		}
		private bool playlistActive()
		{
			return showPlaylist;
		}

		/// <summary>
		/// Raises ChangedView again for the current view: 1 for the playlist, 0 for the search
		/// list.
		/// </summary>
		public void SetSearchBox()
		{
			if (showPlaylist)
				ChangedView(this, new ChangedViewEventArgs(1));
			else
				ChangedView(this, new ChangedViewEventArgs(0));
		}
		/// <summary>
		/// Swapping before recomputing restores the playlist's own offset, then clamps it to the
		/// playlist's length.
		/// </summary>
		public void ShowPlaylist()
		{
			showPlaylist = true;
			int tmpScroll = scrollPosition;
			scrollPosition = scrollPositionTemp;
			scrollPositionTemp = tmpScroll;
			this.ItemsCollectionChanged(null, new EventArgs());

			ChangedView(this, new ChangedViewEventArgs(1));
		}
		public void ShowSearch()
		{
			showPlaylist = false;

			int tmpScroll = scrollPosition;
			scrollPosition = scrollPositionTemp;
			scrollPositionTemp = tmpScroll;

			ChangedView(this, new ChangedViewEventArgs(0));
			this.ItemsCollectionChanged(null, new EventArgs());
		}


		void ItemsCollectionChanged(object sender, EventArgs e)
		{
			UpdateTotalListHeight();
			CapScrollPosition();
			this.Invalidate();
		}

		/// <summary>
		/// Each tick divides the speed by 1.2 and stops once it is at most 1 pixel: 12 becomes 10,
		/// 8.3, 6.9 and so on.
		/// </summary>
		void KineticScrollAnimationTick(object sender, EventArgs e)
		{
			kineticScrollRate /= scrollDecelerationRate;
			scrollPosition += (int)kineticScrollRate;

			CapScrollPosition();
			this.Invalidate();

			if (Math.Abs(kineticScrollRate) <= 1)
			{
				kineticScrollAnimation.Enabled = false;
			}
		}

		#region Component Designer support

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.ResumeLayout(false);
		}

		#endregion
	}
	public class ItemClickedEventArgs : EventArgs
	{
		Object item;

		public ItemClickedEventArgs(Object item)
		{
			this.item = item;
		}
	
		public Object Item
		{
			get
			{
				return item;
			}
		}
	}
	/// <summary>
	/// ID is the removed entry's playlist index before renumbering.
	/// </summary>
	public class RemovedPlaylistItemEventArgs : EventArgs
	{
		private int id;

		public RemovedPlaylistItemEventArgs(int id)
		{
			this.id = id;
		}
		public int ID
		{
			get { return id; }
		}
	} 
	/// <summary>
	/// ID is 1 when the playlist is shown and 0 for the search list.
	/// </summary>
	public class ChangedViewEventArgs : EventArgs
	{
		private int id;

		public ChangedViewEventArgs(int id)
		{
			this.id = id;
		}
		public int ID
		{
			get { return id; }
		}
	} 
}
