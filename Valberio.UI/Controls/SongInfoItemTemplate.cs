/*
 * Draws one song per list row: a numbered song name above the artist name, and gray markers in a
 * square at the row's right end for songs in the playlist, the active song and playlist entries.
 * Row height comes from font heights measured in MeasureItemHeight, so Height only has a
 * meaningful value after that method has run.
 */
using System.Drawing;

using Valberio.Common;
using Valberio.Common.Entities;

namespace Valberio.UI.Controls
{
    public class SongInfoItemTemplate : ListItemTemplate
    {
        Font fontSongName;
        Font fontArtistName;
        Brush brushSongName;
        Brush brushArtistName;
        /// <summary>
        /// Set by MeasureItemHeight; DrawItem uses the song-name height to place the artist line.
        /// </summary>
        int fontSongNameHeight;
        int fontArtistNameHeight;

        public SongInfoItemTemplate()
            : base()
        {
            fontSongName = new Font("Tahoma", 11, FontStyle.Regular);
            fontArtistName = new Font("Tahoma", 9, FontStyle.Regular);
            brushSongName = new SolidBrush(Color.Black);
            brushArtistName = new SolidBrush(Color.Gray);
        }

        public override void Dispose()
        {
            Utilities.SafeDispose(ref brushArtistName);
            Utilities.SafeDispose(ref brushSongName);
            Utilities.SafeDispose(ref fontArtistName);
            Utilities.SafeDispose(ref fontSongName);
        }

        internal override void DrawItem(Graphics g, object item, Rectangle clipRegion)
        {
            // Items that are not SongInfo are skipped and nothing is drawn.
            SongInfo si = item as SongInfo;

            if (si != null)
            {
                // All markers share one square with side Height - 8, inset 4 px at the row's right
                // end; for example, a row at x=0 with width 300 and height 40 gets (264, 4, 32,
                // 32). When several flags are set, their markers overlap in that square.
                if (si.InPlaylist)
                {
                    using (Pen p = new Pen(Color.Gray, 4))
                        g.DrawRectangle(p,
                            new Rectangle(clipRegion.Left + clipRegion.Width - clipRegion.Height + 4, clipRegion.Top + 4,
                            clipRegion.Height - 8, clipRegion.Height - 8));
                }

                if (si.IsActive)
                {
                    using (Pen p = new Pen(Color.Gray, 4))
                        g.DrawEllipse(p,
                            new Rectangle(clipRegion.Left + clipRegion.Width - clipRegion.Height + 4, clipRegion.Top + 4,
                            clipRegion.Height - 8, clipRegion.Height - 8));
                }

                if (si.PlaylistItem)
                {
                    using (Pen p = new Pen(Color.Gray, 4))
                    {
                        // Two diagonals across that same square form an X.
                        g.DrawLine(p,
                            clipRegion.Left + clipRegion.Width - clipRegion.Height + 4, clipRegion.Top + 4,
                            clipRegion.Left + clipRegion.Width - 4, clipRegion.Top + clipRegion.Height - 4);

                        g.DrawLine(p,
                            clipRegion.Left + clipRegion.Width - 4, clipRegion.Top + 4,
                            clipRegion.Left + clipRegion.Width - clipRegion.Height + 4, clipRegion.Top + clipRegion.Height - 4);
                    }


                }

                // itemID is shown one-based, so item 0 reads "1. Name".
                g.DrawString((si.itemID + 1) + ". " + si.Name, fontSongName, brushSongName, clipRegion.Left, clipRegion.Top);
                g.DrawString(si.ArtistName, fontArtistName, brushArtistName, clipRegion.Left, clipRegion.Top + fontSongNameHeight);
            }
        }

        protected override void MeasureItemHeight(Graphics g)
        {
            // Heights are truncated to whole pixels, not rounded up.
            fontSongNameHeight = (int)g.MeasureString("|", fontSongName).Height;
            fontArtistNameHeight = (int)g.MeasureString("|", fontArtistName).Height;
        }

        internal override int Height
        {
            // Two text lines plus one pixel; for example, heights of 17 and 14 give a row height
            // of 32.
            get { return fontSongNameHeight + fontArtistNameHeight + 1; }
        }
    }
}
