/*
 * Stores playlists as JSON files in the application directory. Save accepts any object and
 * serializes it with Json.NET. Load reads the file back only as an ObservableCollection of
 * SongInfo and reports any problem by returning null.
 */
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Valberio.Common;
using Valberio.Common.Entities;
using Valberio.Common.Collections;

namespace Valberio.Common
{
    public class localPlaylists
    {
        public void Save(object playlist, string filename)
        {            
            JsonSerializer serializer = new JsonSerializer();
            StringBuilder sb = new StringBuilder();
            // The whole JSON text is built in memory first, so the file is opened only after
            // serialization has finished.
            using (StringWriter sw = new StringWriter(sb))
            {
                serializer.Serialize(sw, playlist);
            }
            // StreamWriter creates the file or overwrites an existing one.
            using (StreamWriter writer = new StreamWriter(Path.Combine(Utilities.GetAppPath(), filename)))
            {
                writer.Write(sb.ToString());
            }
        }

        public ObservableCollection<SongInfo> Load(string filename)
        {
            if (File.Exists(Path.Combine(Utilities.GetAppPath(), filename)))
            {
                try
                {
                    ObservableCollection<SongInfo> playlists;
                    StreamReader reader = new StreamReader(Path.Combine(Utilities.GetAppPath(), filename));
                    JsonSerializer serializer = new JsonSerializer();
                    using (StringReader sr = new StringReader(reader.ReadToEnd()))
                    {
                        reader.Close();
                        playlists = (ObservableCollection<SongInfo>)serializer.Deserialize(sr, typeof(ObservableCollection<SongInfo>));
                    }
                    return playlists;
                }
                catch
                {
                    // Read and deserialization errors both end here, so callers cannot tell a
                    // corrupt file from a missing one.
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
