/*
 * Tells PlayerStateChanged handlers the playing flag StreamPlayer holds after a Play, Pause or
 * Stop call.
 */
using System;

namespace Fenredor.Player
{
    public class PlayerStateEventArgs : EventArgs
    {
        private bool isPlaying;
        
        public PlayerStateEventArgs(bool isPlaying)
        {
            this.isPlaying = isPlaying;
        }

        #region Properties

        public bool IsPlaying
        {
            get { return (isPlaying); }
        }

        #endregion
    }
}
