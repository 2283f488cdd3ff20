// Stand-in for the JWT sign-in check: it holds no key and checks NO signature, only the token's shape and its "exp".
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Calbevex.BELVIZA.Utilities.JWT
{
    public static class JwtHelper
    {
        /// <summary>
        /// True for "Bearer header.payload.signature" whose payload is base64url JSON with a numeric
        /// "exp" (Unix seconds) later than now; false for anything else, null included.
        /// </summary>
        public static bool ValidateAuthorizationHeader(string header)
        {
            const string Scheme = "Bearer ";
            if (header == null || !header.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string[] parts = header.Substring(Scheme.Length).Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                JToken exp = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
                return exp != null
                    && (exp.Type == JTokenType.Integer || exp.Type == JTokenType.Float)
                    && (double)exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            catch (Exception)
            {
                // Not base64url, or not a JSON object.
                return false;
            }
        }
    }
}
