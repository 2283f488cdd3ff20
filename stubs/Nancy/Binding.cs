// Stand-in for Nancy's model binding, written for this program on Newtonsoft.Json.
using System.IO;
using Nancy.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// Query values, then form fields, then a JSON object body (later sources win) onto T's public fields and
        /// properties, names without case; private setters are written and T is made by its parameterless constructor.
        /// </summary>
        public static T Bind<T>(this NancyModule module)
        {
            var request = module.Request;
            var values = new JObject();
            foreach (var source in new DynamicDictionary[] { request.Query, request.Form })
            {
                foreach (var key in source.Keys)
                {
                    values[key] = (string)source[key];
                }
            }
            request.Body.Position = 0;
            var body = new StreamReader(request.Body).ReadToEnd();
            if (body.TrimStart().StartsWith("{"))
            {
                values.Merge(JObject.Parse(body));
            }
            return values.ToObject<T>(JsonSerializer.Create(ModelContractResolver.Settings(true, true)));
        }
    }
}
