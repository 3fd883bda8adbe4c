/*
 * Holds the data of one song as read-only track fields, plus settable flags used while the song is
 * shown or queued in a playlist. Copy gives a separate instance whose flags and item id can change
 * without touching the source. SongInfoOld keeps only the id, name and artist.
 */
namespace Valberio.Common.Entities
{
    public class SongInfo
    {
        // Songdata
        private int id;
        private string name;
        private string artistName;
        private int artistId;
        private string albumName;
        private int albumId;
        private string trackNum;
        private string coverArtFilename;

        // custom
        private int itemId; // for playlist!
        private bool inPlaylist;
        private bool playlistItem;
        private bool isActive;
        
        /// <summary>
        /// Every new song starts outside any playlist and inactive; the flags only change later
        /// through their setters.
        /// </summary>
        public SongInfo(int id, string name, string artistName, int artistId, string albumName, int albumId, string trackNum, string coverArtFilename, int itemID)
        {
            // Songdata
            this.id = id;
            this.name = name;
            this.artistName = artistName;
            this.artistId = artistId;
            this.albumName = albumName;
            this.albumId = albumId;
            this.trackNum = trackNum;
            this.coverArtFilename = coverArtFilename;

            // Custom
            this.itemID = itemID;
            this.inPlaylist = false;
            this.playlistItem = false;
            this.isActive = false;
        }

        /// <summary>
        /// MemberwiseClone copies each field by value; all fields are ints, bools or immutable
        /// strings, so the clone shares nothing that can change under it.
        /// </summary>
        public static SongInfo Copy(SongInfo songInfo)
        {
            return (SongInfo)songInfo.MemberwiseClone();
        }
        
        public int ID { get { return id; } }
        public string Name { get { return name; } }
        public string ArtistName { get { return artistName; } }
        public int ArtistId { get { return artistId; } }
        public string AlbumName { get { return albumName; } }
        public int AlbumId { get { return albumId; } }
        public string TrackNum { get { return trackNum; } }
        public string CoverArtFilename { get { return coverArtFilename; } }
        /// <summary>
        /// Lower-case property that wraps the itemId field; the constructor writes itemId through
        /// it.
        /// </summary>
        public int itemID { get { return itemId; } set { itemId = value; } }
        public bool InPlaylist { get { return inPlaylist; } set { inPlaylist = value; } }
        public bool PlaylistItem { get { return playlistItem;} set { playlistItem=value;} }
        public bool IsActive { get { return isActive; } set { isActive= value;} }
    }
    public class SongInfoOld
    {
        private int id;
        private string name;
        private string artistName;
        
        public SongInfoOld(int id, string name, string artistName)
        {
            this.id = id;
            this.name = name;
            this.artistName = artistName;
        }
        
        public int ID { get { return id; } }
        public string Name { get { return name; } }
        public string ArtistName { get { return artistName; } }
    }
}
