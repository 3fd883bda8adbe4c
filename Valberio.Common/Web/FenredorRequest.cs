using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Valberio.Common;

namespace Valberio.Web
{
    /// <summary>
    /// One JSON call of the music service: a header with the client values and a token that signs
    /// the method with the static randomizer, the method and its parameters.
    /// </summary>
    public abstract class FenredorRequest<TParameters> where TParameters : new()
    {
        private FenredorClient client;
        private string method;

        protected FenredorRequest(FenredorClient client, string method)
        {
            this.client = client;
            this.method = method;
            this.Parameters = new TParameters();
        }

        public TParameters Parameters { get; }

        /// <summary>
        /// The answer is read into TResponse as its Content. Returns null on any failure, written
        /// to the log: no answer, an answer that is not JSON, or a fault that the service names.
        /// </summary>
        public TResponse GetJsonResponse<TResponse>() where TResponse : class
        {
            try
            {
                var request = new
                {
                    header = new
                    {
                        client = client.Client,
                        clientRevision = client.ClientRevision,
                        token = HashHelper.GetSHA1Hash(method + ":" + client.StaticRandomizer)
                    },
                    method = method,
                    parameters = Parameters
                };

                using (WebResponse response = client.Post(client.ServiceUrl, "application/json", JsonConvert.SerializeObject(request)))
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    JObject content = JObject.Parse(reader.ReadToEnd());
                    if (content["fault"] != null)
                    {
                        Log.Default.Write("{0} refused: {1}", method, content["fault"]["message"]);
                        return null;
                    }
                    return new JObject(new JProperty("Content", content)).ToObject<TResponse>();
                }
            }
            catch (Exception e)
            {
                Log.Default.Write("{0} failed: {1}", method, e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// One page of songs whose name or artist contains the query; the type "Popular" asks for the
    /// most streamed songs instead.
    /// </summary>
    public class GetNameIDRatingsArtistNameFromSearchRequest : FenredorRequest<GetNameIDRatingsArtistNameFromSearchRequest.SearchParameters>
    {
        public GetNameIDRatingsArtistNameFromSearchRequest(FenredorClient client)
            : base(client, "getNameIDRatingsArtistNameFromSearch")
        {
        }

        public class SearchParameters
        {
            public string query;
            public string type;
            public int offset;
            public int limit;
        }
    }

    /// <summary>
    /// A stream key for a song and the stream server that takes it.
    /// </summary>
    public class GetStreamKeyFromSongIDExRequest : FenredorRequest<GetStreamKeyFromSongIDExRequest.StreamKeyParameters>
    {
        public GetStreamKeyFromSongIDExRequest(FenredorClient client)
            : base(client, "getStreamKeyFromSongIDEx")
        {
        }

        public class StreamKeyParameters
        {
            public int songID;
        }
    }

    /// <summary>
    /// The song's bytes from the stream server for a stream key.
    /// </summary>
    public class GetStreamFromKeyRequest
    {
        private FenredorClient client;

        public string streamKey;
        public string streamServer;

        public GetStreamFromKeyRequest(FenredorClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The caller reads the song from the response and closes it. Returns null on failure,
        /// written to the log.
        /// </summary>
        public WebResponse GetWebResponse()
        {
            try
            {
                return client.Post("http://" + streamServer + "/stream.php", "application/x-www-form-urlencoded", "streamKey=" + Uri.EscapeDataString(streamKey));
            }
            catch (Exception e)
            {
                Log.Default.Write("Stream request failed: {0}", e.Message);
                return null;
            }
        }
    }
}
