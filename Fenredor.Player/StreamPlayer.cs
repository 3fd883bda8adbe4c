/*
 * Plays audio through the BASS library from either a local file or a caller-supplied Stream. The
 * constructor registers BASS, opens the default output device and starts a poll timer. SetFile or
 * SetStream then creates a channel handle, and Play, Pause and Stop act on it and raise
 * PlayerStateChanged. For a Stream source, BASS pulls data through the read, length and close
 * callbacks, which advance inStreamPosition. The timer combines that position with the channel
 * position to publish progress through PlayerPollStateUpdate, and Dispose stops the timer before
 * freeing the channel and BASS.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Runtime.InteropServices;
using Un4seen.Bass;
using System.IO;

namespace Fenredor.Player
{
    public class StreamPlayer : IDisposable
    {
        /// <summary>
        /// BASS channel handle, where -1 means no channel; each control and getter checks for -1
        /// before calling BASS.
        /// </summary>
        private int bassStream;
        /// <summary>
        /// Holding the callbacks in a field keeps the delegates reachable for the garbage collector
        /// while BASS can still call them.
        /// </summary>
        private BASS_FILEPROCS fileProcs;
        private Stream inStream;
        /// <summary>
        /// Bytes expected from the source and bytes delivered so far; their ratio is the buffer
        /// progress the poller publishes.
        /// </summary>
        private long inStreamLength;
        private long inStreamPosition;
        private bool isPlaying;
        /// <summary>
        /// Runs PollTimer_Poll on a thread-pool thread, at once and then every 200 ms, so progress
        /// handlers run off the caller's thread.
        /// </summary>
        private Timer pollTimer;

        /// <summary>
        /// Seeded with an empty delegate so raising either event with no subscribers needs no null
        /// check.
        /// </summary>
        public event EventHandler<PlayerPollStateEventArgs> PlayerPollStateUpdate = delegate { };
        public event EventHandler<PlayerStateEventArgs> PlayerStateChanged = delegate { };

        /// <summary>
        /// Throws if BASS cannot open the default device; polling starts before any source is set,
        /// while the getters still return -1.
        /// </summary>
        public StreamPlayer(string email, string key)
        {
            // register BassNet
            BassNet.Registration(email, key);

            // initialise Bass - 44.1 khz, default device (-1), etc
            if (!Bass.BASS_Init(-1, 44100, 0, IntPtr.Zero))
                throw new Exception("BASS failed to initialise");

            // set variables to default (have to do this for some reason)
            bassStream = -1;

            // set function delegates
            fileProcs = new BASS_FILEPROCS(Bass_StreamClose, Bass_StreamLength, Bass_StreamRead, Bass_StreamSeek);

            // clear stuff
            inStream = null;
            inStreamLength = -1;
            inStreamPosition = -1;
            isPlaying = false;

            // start a polling timer
            // this will be called 5 times a second in a background thread
            // to keep the UI updated
            pollTimer = new Timer(PollTimer_Poll, null, 0, 200);
        }

        public void Dispose()
        {
            // The timer goes first so no poll runs against a channel or library that is being
            // freed.
            pollTimer.Dispose();
            ReleaseStream();
            Bass.BASS_Free();
        }

        // File Sources --------------------------

        public void SetFile(string path)
        {
            ReleaseStream();

            FileInfo fileInfo = new FileInfo(path);

            // A local file has no Stream, and its position is set to its length so the buffer
            // progress reads 1.0 from the start.
            inStream = null;
            inStreamLength = fileInfo.Length;
            inStreamPosition = fileInfo.Length;

            // BASS reads the file itself, so the read callbacks play no part for this source.
            bassStream = Bass.BASS_StreamCreateFile(path, 0, fileInfo.Length, 0);
        }

        // Internet Sources ----------------------

        public void SetStream(Stream s, long length)
        {
            ReleaseStream();

            inStream = s;
            inStreamLength = length;
            // The position starts at 0 and only Bass_StreamRead advances it, so buffer progress
            // climbs toward 1 as BASS pulls data.
            inStreamPosition = 0;

            // create the stream
            bassStream = Bass.BASS_StreamCreateFileUser(BASSStreamSystem.STREAMFILE_BUFFER, 0x0, fileProcs, IntPtr.Zero);
        }

        // Player Controls -----------------------

        public bool Play()
        {
            if (bassStream != -1)
            {
                // some streams require that you start playing them 
                // at least once to allow the data to buffer
                // (the SetStream function)
                bool ret = Bass.BASS_ChannelPlay(bassStream, false);

                // isPlaying mirrors the BASS result, so a failed start reports not playing.
                isPlaying = ret;
                OnPlayerStateChanged();

                return (ret);
            }
            return (false);
        }

        public bool Pause()
        {
            if (bassStream != -1)
            {
                bool ret = Bass.BASS_ChannelPause(bassStream);

                // BASS returns true on a successful pause, which makes isPlaying false and the
                // method return false; the return value is the new playing flag.
                isPlaying = !ret;
                OnPlayerStateChanged();

                return (!ret);
            }
            return (false);
        }

        public bool Stop()
        {
            if (bassStream != -1)
            {
                // Stop and free the channel first, so BASS no longer reads from the input source
                // when it is closed.
                bool ret = Bass.BASS_ChannelStop(bassStream);
                Bass.BASS_StreamFree(bassStream);

                // Only a Stream source has inStream to close; a file source leaves it null.
                if (inStream != null)
                    inStream.Close();

                // With the handle reset, later calls return their -1 or false defaults until
                // SetFile or SetStream runs.
                bassStream = -1;
                isPlaying = !ret;
                OnPlayerStateChanged();

                return (!ret);
            }
            return (false);
        }

        // Player Properties ---------------------

        public long GetBufferPosition()
        {
            // For a file this stays at the file length; for a stream it counts the bytes handed to
            // BASS so far.
            return (inStreamPosition);
        }

        public long GetChannelPosition()
        {
            if (bassStream != -1)
            {
                // Mode 0 asks for bytes, matching GetChannelLength, so their ratio is a fraction
                // of the track.
                return Bass.BASS_ChannelGetPosition(bassStream, 0);
            }
            return (-1);
        }

        public long GetChannelLength()
        {
            if (bassStream != -1)
            {
                return Bass.BASS_ChannelGetLength(bassStream, 0);
            }
            return (-1);
        }

        public double GetEstimatedPositionSeconds()
        {
            if (bassStream != -1)
            {
                return Bass.BASS_ChannelBytes2Seconds(bassStream, Bass.BASS_ChannelGetPosition(bassStream));
            }
            return (-1);
        }

        public double GetEstimatedDurationSeconds()
        {
            if (bassStream != -1)
            {
                return Bass.BASS_ChannelBytes2Seconds(bassStream, Bass.BASS_ChannelGetLength(bassStream));
            }
            return (-1);
        }

        private void ReleaseStream()
        {
            if (bassStream != -1)
            {
                Bass.BASS_ChannelStop(bassStream);
                Bass.BASS_StreamFree(bassStream);
            }
        }

        public void SetSeekPosition(float position)
        {
            if (bassStream != -1)
            {
                // position is a fraction of the length: 0.25 on a 4,000,000-byte channel seeks to
                // byte 1,000,000.
                long pos = (long)(position * GetChannelLength());
                Bass.BASS_ChannelSetPosition(bassStream, pos);
            }
        }

        public bool IsPlaying { get { return isPlaying; } }

        // Timer ---------------------------------

        private void PollTimer_Poll(object state)
        {
            // A stream with 500,000 of 2,000,000 bytes read gives bufferProgress 0.25.
            float bufferProgress = (float)(inStreamPosition) / inStreamLength;
            float playProgress = (float)(GetChannelPosition()) / GetChannelLength();
            // Math.Max turns the -1 returned without a channel into 0 seconds.
            float estimatedPosition = (float)Math.Max(0, GetEstimatedPositionSeconds());
            float estimatedDuration = (float)Math.Max(0, GetEstimatedDurationSeconds());

            PlayerPollStateEventArgs ev = new PlayerPollStateEventArgs(bufferProgress, playProgress, estimatedPosition, estimatedDuration);

            PlayerPollStateUpdate(this, ev);
        }

        // Event Handlers ------------------------

        private void OnPlayerStateChanged()
        {
            PlayerStateChanged(this, new PlayerStateEventArgs(isPlaying));
        }

        // Win API Callbacks ---------------------

        private int Bass_StreamSeek(long offset, IntPtr user)
        {
            // Leaves inStream where it is and returns 0.
            return 0;
        }

        private int Bass_StreamRead(IntPtr buffer, int length, IntPtr user)
        {
            // Stream.Read fills a managed array, and only the bytes actually read are then copied
            // to the unmanaged pointer BASS supplies.
            byte[] readBuffer = new byte[length];

            int readAmount = inStream.Read(readBuffer, 0, length);

            // if we can actually read some data, do so
            if (readAmount > 0)
            {
                // increment the position of the input stream
                inStreamPosition = inStreamPosition + readAmount;

                // copy the data to the bass buffer
                Marshal.Copy(readBuffer, 0, buffer, readAmount);

                // keep playback going now that more data has arrived
                if (isPlaying)
                {
                    Play();
                }
            }

            // Tells BASS how many bytes were placed in its buffer, 0 when the source gave none.
            return readAmount;
        }

        private int Bass_StreamLength(IntPtr user)
        {
            // Gives BASS the length passed to SetStream.
            return (int)inStreamLength;
        }

        private void Bass_StreamClose(IntPtr user)
        {
            // BASS calls this when it closes the user stream.
            inStream.Close();
        }
    }
}
