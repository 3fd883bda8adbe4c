/*
 * Base for renderers attached to an ItemList; SetOwner records the owner, then runs the subclass's
 * height measurement, and Width is read live from the owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valberio.UI.Controls
{
	public abstract class ListItemTemplate : IDisposable
	{
		ItemList owner;

		// Remaining methods/properties should not be used outside of the namespace
		internal ListItemTemplate()
		{
			this.owner = null;
		}

		internal void SetOwner(ItemList owner, Graphics g)
		{
			this.owner = owner;
			this.MeasureItemHeight(g);
		}

		protected ItemList Owner
		{
			get
			{
				return this.owner;
			}
		}

		/// <summary>
		/// Reading this before SetOwner dereferences a null owner.
		/// </summary>
		internal Int32 Width
		{
			get
			{
				return owner.GetItemWidth();
			}
		}

		public abstract void Dispose();
		internal abstract void DrawItem(Graphics g, Object item, Rectangle clipRegion);
		protected abstract void MeasureItemHeight(Graphics g);

		internal abstract Int32 Height
		{
			get;
		}
	}
}
