// Stand-in for the music service that Valberio.Web talks to, which cannot be had here: an
// HttpListener on the service URL of GrooveFix.xml, over a catalogue of short WAV songs
// (songs/catalogue.txt: ID, name, artist, file, tab-separated). It searches the catalogue, gives
// a stream key and its own address as stream server for a song, streams the song for a known key,
// ranks songs by how often they were streamed for the popular list, and refuses a request whose
// client values or token do not match GrooveFix.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Valberio.Common;

namespace FenredorService
{
    public class FenredorService
    {
        private class Song
        {
            public int ID;
            public string Name;
            public string Artist;
            public string File;
            public int Streams;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string client;
        private readonly string clientRevision;
        private readonly string staticRandomizer;
        private readonly List<Song> songs = new List<Song>();
        private readonly Dictionary<string, Song> streamKeys = new Dictionary<string, Song>();

        public FenredorService(string serviceUrl, string client, string clientRevision, string staticRandomizer, string catalogueFile)
        {
            Uri url = new Uri(serviceUrl);
            listener.Prefixes.Add(url.GetLeftPart(UriPartial.Authority) + "/");
            this.client = client;
            this.clientRevision = clientRevision;
            this.staticRandomizer = staticRandomizer;

            foreach (string line in File.ReadAllLines(catalogueFile))
            {
                string[] fields = line.Split('\t');
                songs.Add(new Song
                {
                    ID = int.Parse(fields[0]),
                    Name = fields[1],
                    Artist = fields[2],
                    File = Path.Combine(Path.GetDirectoryName(catalogueFile), fields[3])
                });
            }
        }

        public static void Main()
        {
            GrooveSettings settings = AppSettings.GrooveFix;
            new FenredorService(settings.GrooveServiceUrl, settings.GrooveClient, settings.GrooveClientRevision, settings.GrooveStaticRandomizer,
                Path.Combine(Utilities.GetAppPath(), "songs", "catalogue.txt")).Start();
            Console.WriteLine("Listening on " + settings.GrooveServiceUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Handle(context));
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                if (context.Request.Url.AbsolutePath == "/stream.php")
                {
                    SendStream(context.Response, body);
                }
                else
                {
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Call(JObject.Parse(body), context.Request.Url.Authority)));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
            }
            catch (Exception e)
            {
                // A request that is not JSON, or a client that went away during a stream.
                Console.WriteLine(e.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private object Call(JObject request, string ownAddress)
        {
            string method = (string)request["method"];
            JToken header = request["header"];
            JToken parameters = request["parameters"];

            if ((string)header["client"] != client || (string)header["clientRevision"] != clientRevision)
                return Fault("Unknown client");
            if ((string)header["token"] != HashHelper.GetSHA1Hash(method + ":" + staticRandomizer))
                return Fault("Invalid token");

            switch (method)
            {
                case "getNameIDRatingsArtistNameFromSearch":
                    return Result(new { resultSet = Search((string)parameters["query"], (string)parameters["type"], (int)parameters["offset"], (int)parameters["limit"]) });
                case "getStreamKeyFromSongIDEx":
                    int songID = (int)parameters["songID"];
                    Song song = songs.Find(s => s.ID == songID);
                    if (song == null)
                        return Fault("Unknown song ID " + songID);
                    string streamKey = Guid.NewGuid().ToString("N");
                    lock (streamKeys)
                        streamKeys[streamKey] = song;
                    return Result(new { streamKey = streamKey, streamServer = ownAddress });
                default:
                    return Fault("Unknown method " + method);
            }
        }

        /// <summary>
        /// The type "Popular" lists the most streamed songs first; any other lists the songs whose
        /// name or artist contains the query, case-insensitive. Offset and limit give the page.
        /// </summary>
        private object[] Search(string query, string type, int offset, int limit)
        {
            IEnumerable<Song> found;
            lock (songs)
            {
                found = type == "Popular"
                    ? songs.OrderByDescending(s => s.Streams).ThenBy(s => s.ID).ToList()
                    : songs.Where(s => s.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                        || s.Artist.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            return found.Skip(offset).Take(limit).Select(s => (object)new { ID = s.ID, name = s.Name, artistName = s.Artist }).ToArray();
        }

        private void SendStream(HttpListenerResponse response, string body)
        {
            string streamKey = body.StartsWith("streamKey=") ? Uri.UnescapeDataString(body.Substring("streamKey=".Length)) : "";
            Song song;
            lock (streamKeys)
                streamKeys.TryGetValue(streamKey, out song);
            if (song == null)
            {
                response.StatusCode = 404;
                return;
            }

            lock (songs)
                song.Streams++;
            byte[] data = File.ReadAllBytes(song.File);
            response.ContentType = "audio/wav";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private static object Result(object result)
        {
            return new { header = new { }, result = result };
        }

        private static object Fault(string message)
        {
            return new { fault = new { message = message } };
        }
    }
}
