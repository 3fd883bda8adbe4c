/*
 * Typed shapes for the service's JSON answers. GetJsonResponse wraps the parsed answer as a
 * "Content" property and lets Json.NET fill these classes, so Content.result takes the answer's
 * "result" field. Each subclass fixes TResult to the result of one method, with field names that
 * match the JSON keys.
 */
using System.Collections.Generic;

namespace Valberio.Web
{
    /// <summary>
    /// An answer of the music service: Content is its JSON object, whose result the method fills.
    /// </summary>
    public class FenredorResponse<TResult>
    {
        public FenredorContent<TResult> Content { get; set; }
    }

    public class FenredorContent<TResult>
    {
        public TResult result;
    }

    public class GetNameIDRatingsArtistNameFromSearchResponse : FenredorResponse<GetNameIDRatingsArtistNameFromSearchResponse.SearchResult>
    {
        public class SearchResult
        {
            public List<SongResult> resultSet;
        }

        public class SongResult
        {
            public int ID;
            public string name;
            public string artistName;
        }
    }

    public class GetStreamKeyFromSongIDExResponse : FenredorResponse<GetStreamKeyFromSongIDExResponse.StreamKeyResult>
    {
        public class StreamKeyResult
        {
            public string streamKey;
            public string streamServer;
        }
    }
}
