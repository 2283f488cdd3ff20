// Stand-in for Nancy's HTTP types (request, response, context, dynamic values), written for this program.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO;
using System.Net;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        MethodNotAllowed = 405,
        InternalServerError = 500
    }

    public class NancyContext
    {
        public Request Request { get; set; }

        public Response Response { get; set; }
    }

    public class Request
    {
        public Request(string method, string path, string query, NameValueCollection headers, Stream body)
        {
            Method = method;
            Path = path;
            Query = DynamicDictionary.Parse(query);
            Headers = new RequestHeaders(headers);
            Body = new MemoryStream();
            body.CopyTo(Body);
            Body.Position = 0;
            var type = headers["Content-Type"] ?? "";
            Form = type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                ? DynamicDictionary.Parse(new StreamReader(Body).ReadToEnd())
                : new DynamicDictionary();
        }

        public string Method { get; }

        public string Path { get; }

        public RequestHeaders Headers { get; }

        public dynamic Query { get; }

        public dynamic Form { get; }

        /// <summary>The whole body, buffered so it can be read more than once (rewind Position first).</summary>
        public MemoryStream Body { get; }
    }

    public class RequestHeaders
    {
        private readonly NameValueCollection headers;

        public RequestHeaders(NameValueCollection headers)
        {
            this.headers = headers;
        }

        /// <summary>All values of the header (names without case), empty when absent.</summary>
        public IEnumerable<string> this[string name] => headers.GetValues(name) ?? new string[0];
    }

    /// <summary>Names without case, each giving a DynamicDictionaryValue by member access or indexer.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DynamicDictionaryValue this[string name] => new DynamicDictionaryValue(values.TryGetValue(name, out var v) ? v : null);

        public IEnumerable<string> Keys => values.Keys;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        /// <summary>Reads "a=1&amp;b=2" (a leading '?' is skipped); a repeated name keeps its last value.</summary>
        internal static DynamicDictionary Parse(string text)
        {
            var d = new DynamicDictionary();
            foreach (var pair in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                d.values[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            }
            return d;
        }
    }

    /// <summary>Not a DynamicObject, so the C# runtime binder uses the implicit operators below.</summary>
    public class DynamicDictionaryValue
    {
        private readonly string value;

        public DynamicDictionaryValue(string value)
        {
            this.value = value;
        }

        public bool HasValue => value != null;

        public static implicit operator string(DynamicDictionaryValue v) => v.value;

        public override string ToString() => value;
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>An empty or null content type sends no Content-Type header.</summary>
        public string ContentType { get; set; } = "text/html";

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Action<Stream> Contents { get; set; } = s => { };
    }

    /// <summary>What a module's Response property gives; AsJson hangs off it.</summary>
    public interface IResponseFormatter
    {
    }

    internal class ResponseFormatter : IResponseFormatter
    {
    }

    public static class FormatterExtensions
    {
        public static Response AsJson<TModel>(this IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return new Responses.JsonResponse(model, new Responses.DefaultJsonSerializer()) { StatusCode = statusCode };
        }
    }
}
