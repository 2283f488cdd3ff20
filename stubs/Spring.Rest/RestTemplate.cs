// Stand-in for Spring.Rest's client: RestTemplate, its request factory and the JSON converter that DeviceProxy names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Spring.Http.Client;
using Spring.Http.Converters;

namespace Spring.Http.Client
{
    public class WebClientHttpRequestFactory
    {
        /// <summary>
        /// Request timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 100000;
    }
}

namespace Spring.Http.Converters
{
    public interface IHttpMessageConverter
    {
    }
}

namespace Spring.Http.Converters.Json
{
    /// <summary>
    /// Reads and writes JSON bodies for types other than string with DataContractJsonSerializer.
    /// </summary>
    public class DataContractJsonHttpMessageConverter : IHttpMessageConverter
    {
    }
}

namespace Spring.Rest.Client
{
    public class RestTemplate
    {
        private readonly Uri _baseAddress;

        public RestTemplate(string baseAddress)
        {
            _baseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
        }

        public WebClientHttpRequestFactory RequestFactory { get; set; } = new WebClientHttpRequestFactory();

        /// <summary>
        /// This stub never reads the list: it always writes and reads bodies with
        /// DataContractJsonSerializer and passes string replies through as they are. Spring.Rest's
        /// RestTemplate instead picks a converter from this list for each body.
        /// </summary>
        public IList<IHttpMessageConverter> MessageConverters { get; } = new List<IHttpMessageConverter>();

        public T GetForObject<T>(string url, params object[] uriVariables)
        {
            return Exchange<T>("GET", url, null, uriVariables);
        }

        /// <summary>
        /// Posts the request object as the body (none when null) and reads the reply.
        /// </summary>
        public T PostForObject<T>(string url, object request, params object[] uriVariables)
        {
            return Exchange<T>("POST", url, request, uriVariables);
        }

        /// <summary>
        /// Fills the {placeholders} in order, URL-encoded; a reply with a non-success status throws WebException.
        /// </summary>
        private T Exchange<T>(string method, string url, object body, object[] uriVariables)
        {
            int next = 0;
            string expanded = Regex.Replace(url, @"\{[^}]*\}", m => Uri.EscapeDataString(Convert.ToString(uriVariables[next++])));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(_baseAddress, expanded));
            request.Method = method;
            request.Timeout = RequestFactory.Timeout;
            if (method == "POST")
            {
                byte[] content = new byte[0];
                if (body != null)
                {
                    request.ContentType = "application/json";
                    using (var ms = new MemoryStream())
                    {
                        new DataContractJsonSerializer(body.GetType()).WriteObject(ms, body);
                        content = ms.ToArray();
                    }
                }
                request.ContentLength = content.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(content, 0, content.Length);
                }
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                if (typeof(T) == typeof(string))
                {
                    return (T)(object)text;
                }
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
