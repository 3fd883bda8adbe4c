using System.IO;
using System.Net;

using Valberio.Common;

namespace Valberio.Web
{
    /// <summary>
    /// What every request of the music service shares: the service URL and the client values from
    /// GrooveFix.xml, and whether answers may come gzip-compressed (Settings.xml).
    /// </summary>
    public class FenredorClient
    {
        public FenredorClient()
        {
            ServiceUrl = AppSettings.GrooveFix.GrooveServiceUrl;
            Client = AppSettings.GrooveFix.GrooveClient;
            ClientRevision = AppSettings.GrooveFix.GrooveClientRevision;
            StaticRandomizer = AppSettings.GrooveFix.GrooveStaticRandomizer;
            UseGzip = AppSettings.Default.UseGzip;
        }

        internal string ServiceUrl { get; }
        internal string Client { get; }
        internal string ClientRevision { get; }
        internal string StaticRandomizer { get; }
        internal bool UseGzip { get; }

        /// <summary>
        /// Posts the body and waits for the answer; throws WebException when none comes or the
        /// server refuses.
        /// </summary>
        internal WebResponse Post(string url, string contentType, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            if (UseGzip)
            {
                request.AutomaticDecompression = DecompressionMethods.GZip;
            }

            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(body);
            }
            return request.GetResponse();
        }
    }
}
