/*
 * Raises a shared Animate event every 100 ms while any handler is attached. Adding a handler
 * starts the timer, and removing handlers stops it once none are left. Each tick forwards to the
 * private InnerAnimate event.
 */
using System;
using System.Windows.Forms;

namespace Valberio.UI
{
    public class Animator
    {
        private Timer tmrAnimation;

        public Animator()
        {
            this.tmrAnimation = new Timer();
            this.tmrAnimation.Interval = 100;
            this.tmrAnimation.Tick += new EventHandler(TmrAnimation_Tick);
        }

        void TmrAnimation_Tick(object sender, EventArgs e)
        {
            this.InnerAnimate(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starting with a no-op delegate means raising the event needs no null check. The
        /// invocation list therefore always holds at least this entry.
        /// </summary>
        event EventHandler InnerAnimate = delegate { };

        public event EventHandler Animate
        {
            add
            {
                this.InnerAnimate += value;
                if (!this.tmrAnimation.Enabled)
                    this.tmrAnimation.Enabled = true;
            }
            remove
            {
                this.InnerAnimate -= value;
                // A length of one means only the no-op delegate remains, so no real subscriber is
                // left.
                if (this.InnerAnimate.GetInvocationList().Length <= 1)
                    this.tmrAnimation.Enabled = false;
            }
        }
    }
}
