/*
 * Carries one snapshot of playback progress, built by StreamPlayer's poll timer for
 * PlayerPollStateUpdate handlers. The constructor sets all values once and the properties only
 * read them.
 */
using System;

namespace Fenredor.Player
{
    public class PlayerPollStateEventArgs : EventArgs
    {
        /// <summary>
        /// BufferProgress and PlayProgress are fractions, bytes read over total and channel
        /// position over length, while the two estimates are in seconds and never below zero.
        /// </summary>
        private float bufferProgress;
        private float playProgress;
        private float estimatedPosition;
        private float estimatedDuration;

        public PlayerPollStateEventArgs(float bufferProgress, float playProgress, float estimatedPosition, float estimatedDuration)
        {
            this.bufferProgress = bufferProgress;
            this.playProgress = playProgress;
            this.estimatedPosition = estimatedPosition;
            this.estimatedDuration = estimatedDuration;
        }

        public float BufferProgress
        {
            get { return (bufferProgress); }
        }

        public float PlayProgress
        {
            get { return (playProgress); }
        }

        public float EstimatedPosition
        {
            get { return (estimatedPosition); }
        }

        public float EstimatedDuration
        {
            get { return (estimatedDuration); }
        }
    }
}
