// Stand-in for the Un4seen.Bass audio library (BASS.NET) and its output device, which no registry
// serves: only the members that Fenredor.Player.StreamPlayer calls. This machine has no sound
// device, so nothing is heard; each channel does the real work on the data all the same: it reads
// the RIFF/PCM header for the byte rate, pulls the data through the file procs on a background
// thread, and moves its position with the clock at the byte rate while it plays, never past what
// has been read. Registration unlocks nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Un4seen.Bass
{
    public delegate void FILECLOSEPROC(IntPtr user);
    public delegate int FILELENPROC(IntPtr user);
    public delegate int FILEREADPROC(IntPtr buffer, int length, IntPtr user);
    public delegate int FILESEEKPROC(long offset, IntPtr user);

    public enum BASSStreamSystem
    {
        STREAMFILE_BUFFER = 1
    }

    public class BASS_FILEPROCS
    {
        public FILECLOSEPROC close;
        public FILELENPROC length;
        public FILEREADPROC read;
        public FILESEEKPROC seek;

        public BASS_FILEPROCS(FILECLOSEPROC closeCallback, FILELENPROC lengthCallback, FILEREADPROC readCallback, FILESEEKPROC seekCallback)
        {
            close = closeCallback;
            length = lengthCallback;
            read = readCallback;
            seek = seekCallback;
        }
    }

    public static class BassNet
    {
        public static void Registration(string email, string registrationKey)
        {
        }
    }

    public static class Bass
    {
        private static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
        private static int nextHandle = 1;

        public static bool BASS_Init(int device, int freq, int flags, IntPtr win)
        {
            return true;
        }

        public static bool BASS_Free()
        {
            List<int> handles;
            lock (channels)
                handles = new List<int>(channels.Keys);
            foreach (int handle in handles)
                BASS_StreamFree(handle);
            return true;
        }

        /// <summary>
        /// A channel over length bytes of a WAV file from offset, read through file procs of its own.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, int flags)
        {
            FileStream fs = File.OpenRead(file);
            fs.Position = offset;
            return BASS_StreamCreateFileUser(BASSStreamSystem.STREAMFILE_BUFFER, flags, new BASS_FILEPROCS(
                user => fs.Close(),
                user => (int)length,
                (buffer, count, user) =>
                {
                    byte[] bytes = new byte[count];
                    int read = fs.Read(bytes, 0, count);
                    Marshal.Copy(bytes, 0, buffer, read);
                    return read;
                },
                (position, user) => 0), IntPtr.Zero);
        }

        /// <summary>
        /// Reads the header at once, as the real library does, then the rest on a background thread;
        /// returns 0 when the data is not PCM WAV.
        /// </summary>
        public static int BASS_StreamCreateFileUser(BASSStreamSystem system, int flags, BASS_FILEPROCS procs, IntPtr user)
        {
            Channel channel = Channel.Open(procs, user);
            if (channel == null)
                return 0;

            int handle;
            lock (channels)
            {
                handle = nextHandle++;
                channels[handle] = channel;
            }
            new Thread(channel.ReadData) { IsBackground = true }.Start();
            return handle;
        }

        public static bool BASS_StreamFree(int handle)
        {
            Channel channel;
            lock (channels)
            {
                if (!channels.TryGetValue(handle, out channel))
                    return false;
                channels.Remove(handle);
            }
            channel.Stop();
            channel.Procs.close(channel.User);
            return true;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            Channel channel = Find(handle);
            return channel != null && channel.Play(restart);
        }

        public static bool BASS_ChannelPause(int handle)
        {
            Channel channel = Find(handle);
            return channel != null && channel.Pause();
        }

        public static bool BASS_ChannelStop(int handle)
        {
            Channel channel = Find(handle);
            return channel != null && channel.Stop();
        }

        public static long BASS_ChannelGetPosition(int handle, int mode = 0)
        {
            Channel channel = Find(handle);
            return channel == null ? -1 : channel.GetPosition();
        }

        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            Channel channel = Find(handle);
            return channel != null && channel.SetPosition(pos);
        }

        public static long BASS_ChannelGetLength(int handle, int mode = 0)
        {
            Channel channel = Find(handle);
            return channel == null ? -1 : channel.DataLength;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            Channel channel = Find(handle);
            return channel == null ? -1 : (double)pos / channel.ByteRate;
        }

        private static Channel Find(int handle)
        {
            Channel channel;
            lock (channels)
                channels.TryGetValue(handle, out channel);
            return channel;
        }

        private class Channel
        {
            const int ChunkSize = 16384;

            public readonly BASS_FILEPROCS Procs;
            public readonly IntPtr User;
            public int ByteRate;
            public long DataLength;
            private readonly long total;
            private int blockAlign;
            private int dataOffset;
            private long bytesRead;
            private long position;
            private long lastTimestamp;
            private bool playing;
            private bool stopped;

            private Channel(BASS_FILEPROCS procs, IntPtr user)
            {
                Procs = procs;
                User = user;
                total = procs.length(user);
            }

            public static Channel Open(BASS_FILEPROCS procs, IntPtr user)
            {
                Channel channel = new Channel(procs, user);
                byte[] header = channel.ReadHeader();
                return channel.ParseHeader(header) ? channel : null;
            }

            private byte[] ReadHeader()
            {
                byte[] header = new byte[(int)Math.Min(4096, total)];
                IntPtr buffer = Marshal.AllocHGlobal(header.Length);
                try
                {
                    int read;
                    while (bytesRead < header.Length && (read = Procs.read(buffer, header.Length - (int)bytesRead, User)) > 0)
                    {
                        Marshal.Copy(buffer, header, (int)bytesRead, read);
                        bytesRead += read;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
                return header;
            }

            /// <summary>
            /// "RIFF", size, "WAVE", then chunks of id and size: "fmt " gives the format (1 is PCM),
            /// the byte rate and the block align; "data" holds the sound.
            /// </summary>
            private bool ParseHeader(byte[] header)
            {
                int read = (int)bytesRead;
                if (read < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                    return false;

                for (int pos = 12; pos + 8 <= read; )
                {
                    string id = Encoding.ASCII.GetString(header, pos, 4);
                    int size = BitConverter.ToInt32(header, pos + 4);
                    if (id == "fmt " && pos + 24 <= read)
                    {
                        if (BitConverter.ToInt16(header, pos + 8) != 1)
                            return false;
                        ByteRate = BitConverter.ToInt32(header, pos + 16);
                        blockAlign = BitConverter.ToInt16(header, pos + 20);
                    }
                    else if (id == "data")
                    {
                        dataOffset = pos + 8;
                        DataLength = Math.Min((uint)size, total - dataOffset);
                        return ByteRate > 0 && blockAlign > 0;
                    }
                    pos += 8 + size + (size & 1);
                }
                return false;
            }

            /// <summary>
            /// Pulls the rest of the data until the reported length, the end of the data or a stop;
            /// a read proc that throws ends the data.
            /// </summary>
            public void ReadData()
            {
                IntPtr buffer = Marshal.AllocHGlobal(ChunkSize);
                try
                {
                    while (true)
                    {
                        int count;
                        lock (this)
                        {
                            if (stopped || bytesRead >= total)
                                break;
                            count = (int)Math.Min(ChunkSize, total - bytesRead);
                        }
                        int read = Procs.read(buffer, count, User);
                        if (read <= 0)
                            break;
                        lock (this)
                            bytesRead += read;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            /// <summary>
            /// Sound bytes read so far.
            /// </summary>
            private long Available
            {
                get { return Math.Max(0, Math.Min(bytesRead - dataOffset, DataLength)); }
            }

            /// <summary>
            /// Moves the position on by the time since the last call while playing; called under the
            /// lock before every use of it.
            /// </summary>
            private void Advance()
            {
                long now = Stopwatch.GetTimestamp();
                if (playing)
                {
                    long played = (long)((double)(now - lastTimestamp) / Stopwatch.Frequency * ByteRate);
                    position = Math.Min(position + played, Available);
                }
                lastTimestamp = now;
            }

            public bool Play(bool restart)
            {
                lock (this)
                {
                    Advance();
                    if (restart)
                        position = 0;
                    playing = true;
                    return true;
                }
            }

            /// <summary>
            /// Fails when the channel is not playing.
            /// </summary>
            public bool Pause()
            {
                lock (this)
                {
                    Advance();
                    if (!playing)
                        return false;
                    playing = false;
                    return true;
                }
            }

            /// <summary>
            /// Stops playing and reading; the position stays.
            /// </summary>
            public bool Stop()
            {
                lock (this)
                {
                    Advance();
                    playing = false;
                    stopped = true;
                    return true;
                }
            }

            public long GetPosition()
            {
                lock (this)
                {
                    Advance();
                    return position;
                }
            }

            /// <summary>
            /// Only within the data read so far, at the start of a sample frame.
            /// </summary>
            public bool SetPosition(long pos)
            {
                lock (this)
                {
                    Advance();
                    if (pos < 0 || pos > Available)
                        return false;
                    position = pos - pos % blockAlign;
                    return true;
                }
            }
        }
    }
}
