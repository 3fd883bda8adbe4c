/*
 * An empty user control that only sets its 400x80 size and 96 DPI auto-scaling; it draws nothing
 * itself and adds no child controls.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace Valberio.UI.Controls
{
    public class TabControl : UserControl
    {
        # region Designer stuff
        private IContainer components = null;

        // Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TabControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Name = "TabControl";
            this.Size = new System.Drawing.Size(400, 80);
            this.ResumeLayout(false);

        }
        #endregion

        public TabControl()
        {
            InitializeComponent();
        }
    }
}
