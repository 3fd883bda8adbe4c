/*
 * A search bar with a drop-down query box, a search/cancel button and a popular-search/cancel
 * button over a tiled background. Pressing Enter, picking a history entry or tapping the right
 * button raises Search, and the left button raises PopularSearch. While a search runs, the query
 * box is disabled and both buttons show the cancel image; the box's Enabled state is the flag both
 * button handlers test. The idle state returns when the owner calls SearchComplete, or when a tap
 * on either button raises the cancel event chosen by popularSearchRunning. Focus on the query box
 * turns the soft input panel on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;

using Valberio.Common;
using Valberio.UI.Properties;

namespace Valberio.UI.Controls
{
    public class SearchBox : UserControl
    {
        #region Designer stuff
        private IContainer components = null;
        private ComboBox cbSearchQuery;
        private InputPanel inputPanel;
        private PictureBox pbSearchCancel;
        private PictureBox pbPopularSearch;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cbSearchQuery = new System.Windows.Forms.ComboBox();
            this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel(this.components);
            this.pbSearchCancel = new System.Windows.Forms.PictureBox();
            this.pbPopularSearch = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // cbSearchQuery
            // 
            this.cbSearchQuery.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cbSearchQuery.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cbSearchQuery.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Regular);
            this.cbSearchQuery.Location = new System.Drawing.Point(73, 9);
            this.cbSearchQuery.Name = "cbSearchQuery";
            this.cbSearchQuery.Size = new System.Drawing.Size(215, 58);
            this.cbSearchQuery.TabIndex = 2;
            this.cbSearchQuery.LostFocus += new System.EventHandler(this.cbSearchQuery_LostFocus);
            this.cbSearchQuery.SelectedIndexChanged += new System.EventHandler(this.cbSearchQuery_SelectedIndexChanged);
            this.cbSearchQuery.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cbSearchQuery_KeyPress);
            this.cbSearchQuery.GotFocus += new System.EventHandler(this.cbSearchQuery_GotFocus);
            // 
            // pbSearchCancel
            // 
            this.pbSearchCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbSearchCancel.Location = new System.Drawing.Point(294, 6);
            this.pbSearchCancel.Name = "pbSearchCancel";
            this.pbSearchCancel.Size = new System.Drawing.Size(56, 56);
            this.pbSearchCancel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbSearchCancel.Click += new System.EventHandler(this.pbSearchCancel_Click);
            // 
            // pbPopularSearch
            // 
            this.pbPopularSearch.Location = new System.Drawing.Point(11, 6);
            this.pbPopularSearch.Name = "pbPopularSearch";
            this.pbPopularSearch.Size = new System.Drawing.Size(56, 56);
            this.pbPopularSearch.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbPopularSearch.Click += new System.EventHandler(this.pbPopularSearchCancel_Click);
            // 
            // SearchBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.pbPopularSearch);
            this.Controls.Add(this.pbSearchCancel);
            this.Controls.Add(this.cbSearchQuery);
            this.Name = "SearchBox";
            this.Size = new System.Drawing.Size(358, 70);
            this.ResumeLayout(false);

        }
        #endregion

        private TextureBrush bgBrush;
        private Bitmap bmpSearchButton;
        private Bitmap bmpPopularSearchButton;
        private Bitmap bmpCancelButton;
        /// <summary>
        /// Set each time a search starts, so that a later cancel tap knows which cancel event to
        /// raise.
        /// </summary>
        private bool popularSearchRunning;

        public SearchBox()
        {
            InitializeComponent();

            // Image files in the image folder override the built-in resources, and here they are
            // kept as loaded, without DPI scaling.
            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "searchbg.png")))
            {
                using (Bitmap bmp = new Bitmap(Path.Combine(Utilities.GetImagePath(), "searchbg.png")))
                    bgBrush = new TextureBrush(bmp);
            }
            else
            {
                bgBrush = new TextureBrush(Resources.search_bg03);
            }

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "searchbutton.png")))
            {
                // The 56x56 picture boxes stretch the image to fit, whatever its size.
                bmpSearchButton = new Bitmap(Path.Combine(Utilities.GetImagePath(), "searchbutton.png"));
            }
            else
            {
                bmpSearchButton = Resources.search_bt01;
            }

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "popularsearchbutton.png")))
            {
                bmpPopularSearchButton = new Bitmap(Path.Combine(Utilities.GetImagePath(), "popularsearchbutton.png"));
            }
            else
            {
                bmpPopularSearchButton = Resources.cancel_bt01;
            }

            if (File.Exists(Path.Combine(Utilities.GetImagePath(), "cancelbutton.png")))
            {
                bmpCancelButton = new Bitmap(Path.Combine(Utilities.GetImagePath(), "cancelbutton.png"));
            }
            else 
            {
                bmpCancelButton = Resources.cancel_bt01;    
            }

            // Idle look: the right button shows search and the left one shows popular search.
            this.pbSearchCancel.Image = bmpSearchButton;
            this.pbPopularSearch.Image = bmpPopularSearchButton;
        }

        protected override void Dispose(bool disposing)
        {
            // Bitmaps and the brush are released whatever the disposing flag is, before the
            // designer container and the base control.
            Utilities.SafeDispose(ref bmpSearchButton);
            Utilities.SafeDispose(ref bmpPopularSearchButton);
            Utilities.SafeDispose(ref bmpCancelButton);

            Utilities.SafeDispose(ref bgBrush);

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(bgBrush, ClientRectangle);

            using (Pen p = new Pen(Color.Gray))
            {
                // The gray divider is drawn on the last visible pixel row, Height - 1.
                e.Graphics.DrawLine(p, 0, this.Height - 1, this.Width, this.Height - 1);
            }

            base.OnPaint(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Override OnPaintBackground so we don't get extra drawing/flicker
            // in the 192DPI environment        
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            // The query box follows the control's own Enabled state.
            this.cbSearchQuery.Enabled = Enabled;
            base.OnEnabledChanged(e);
        }

        /// <summary>
        /// addToHistory is false when the query comes from choosing an existing history entry, so
        /// that entry is not inserted a second time.
        /// </summary>
        private void InitiateSearch(bool addToHistory)
        {
            if (addToHistory)
            {
                // The newest query goes first and at most ten are kept: inserting an eleventh
                // pushes the oldest to index 10, which is then removed.
                this.cbSearchQuery.Items.Insert(0, this.cbSearchQuery.Text);

                if (cbSearchQuery.Items.Count > 10)
                {
                    this.cbSearchQuery.Items.RemoveAt(10);
                }
            }

            // Disabling the box marks the busy state and turns off the soft keyboard, and both
            // buttons become cancel buttons.
            this.cbSearchQuery.Enabled = false;
            this.pbSearchCancel.Image = this.bmpCancelButton;
            this.pbPopularSearch.Image = this.bmpCancelButton;
            this.inputPanel.Enabled = false;
            // A plain search clears the flag, so a later cancel raises SearchCancelled.
            this.popularSearchRunning = false;

            // The query text is sent with the fixed type "Songs".
            this.SearchEvent(this, new SearchEventArgs(this.cbSearchQuery.Text, "Songs"));
        }

        private void InitiatePopularSearch()
        {
            this.cbSearchQuery.Enabled = false;
            this.pbSearchCancel.Image = this.bmpCancelButton;
            this.pbPopularSearch.Image = this.bmpCancelButton;
            this.inputPanel.Enabled = false;
            // Marks the run as popular, so a later cancel raises PopularSearchCancelled.
            this.popularSearchRunning = true;

            this.PopularSearchEvent(this, new EventArgs());
        }

        /// <summary>
        /// The owner calls this when the search ends; it restores the idle images and re-enables
        /// the box without raising any event.
        /// </summary>
        public void SearchComplete()
        {
            this.cbSearchQuery.Enabled = true;
            this.pbSearchCancel.Image = this.bmpSearchButton;
            this.pbPopularSearch.Image = this.bmpPopularSearchButton;
        }

        /// <summary>
        /// Starting from an empty delegate lets the raise sites call it without a null check when
        /// nobody has subscribed.
        /// </summary>
        private EventHandler<SearchEventArgs> SearchEvent = delegate { };
        /// <summary>
        /// Request made to perform a search
        /// </summary>
        public event EventHandler<SearchEventArgs> Search
        {
            add { SearchEvent += value; }
            remove { SearchEvent -= value; }
        }

        private EventHandler SearchCancelledEvent = delegate { };
        /// <summary>
        /// Request made by user to cancel a search
        /// </summary>
        public event EventHandler SearchCancelled
        {
            add { SearchCancelledEvent += value; }
            remove { SearchCancelledEvent -= value; }
        }

        private EventHandler<EventArgs> PopularSearchEvent = delegate { };
        /// <summary>
        /// Request made to perform a popular search
        /// </summary>
        public event EventHandler<EventArgs> PopularSearch
        {
            add { PopularSearchEvent += value; }
            remove { PopularSearchEvent -= value; }
        }

        private EventHandler PopularSearchCancelledEvent = delegate { };
        /// <summary>
        /// Request made by user to cancel a popular search
        /// </summary>
        public event EventHandler PopularSearchCancelled
        {
            add { PopularSearchCancelledEvent += value; }
            remove { PopularSearchCancelledEvent -= value; }
        }

        private void cbSearchQuery_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only Enter starts a search; marking the key handled stops the combo box from
            // processing it further.
            if (e.KeyChar == '\r')
            {
                InitiateSearch(true);
                e.Handled = true;
            }
        }

        private void cbSearchQuery_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing a history entry searches again without adding it to the history a second
            // time.
            InitiateSearch(false);
        }

        private void cbSearchQuery_GotFocus(object sender, EventArgs e)
        {
            // The soft input panel is shown only while the query box has focus.
            this.inputPanel.Enabled = true;
        }

        private void cbSearchQuery_LostFocus(object sender, EventArgs e)
        {
            this.inputPanel.Enabled = false;
        }

        /// <summary>
        /// With the query box enabled this starts a search; otherwise it cancels the running one,
        /// plain or popular, and restores the idle state right away.
        /// </summary>
        private void pbSearchCancel_Click(object sender, EventArgs e)
        {
            if (this.cbSearchQuery.Enabled)
            {
                InitiateSearch(true);
            }
            else
            {
                // Cancelling restores the idle look first, then raises the cancel event that
                // matches the kind of search that was started.
                this.cbSearchQuery.Enabled = true;
                this.pbSearchCancel.Image = this.bmpSearchButton;
                this.pbPopularSearch.Image = this.bmpPopularSearchButton;
                (this.popularSearchRunning ? this.PopularSearchCancelledEvent : this.SearchCancelledEvent)(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Same start/cancel toggle as the search button, but it starts the popular search.
        /// </summary>
        private void pbPopularSearchCancel_Click(object sender, EventArgs e)
        {
            if (this.cbSearchQuery.Enabled)
            {
                InitiatePopularSearch();
            }
            else
            {
                // Same cancel path as the search button: restore the idle look, then raise the
                // cancel event for the running kind.
                this.cbSearchQuery.Enabled = true;
                this.pbSearchCancel.Image = this.bmpSearchButton;
                this.pbPopularSearch.Image = this.bmpPopularSearchButton;
                (this.popularSearchRunning ? this.PopularSearchCancelledEvent : this.SearchCancelledEvent)(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Carries the query text and a search type string to Search subscribers; both are fixed at
    /// construction.
    /// </summary>
    public class SearchEventArgs : EventArgs
    {
        private string query;
        private string type;

        public SearchEventArgs(string query, string type)
        {
            this.query = query;
            this.type = type;
        }

        public string Query { get { return this.query; } }
        public string Type { get { return this.type; } }
    }
}
