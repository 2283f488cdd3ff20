using System;
using System.Linq;
using Nancy;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Utils
{
    /// <summary>
    /// Reads a request parameter as a typed value.
    /// </summary>
    internal static class Parameters
    {
        /// <summary>
        /// Gives the named value from the query, the route parameters or the headers, converted to T;
        /// a missing value gives default(T). An enum, nullable or not, is read by its name without case.
        /// </summary>
        internal static T ValueOf<T>(dynamic parameters, Request request, string name, ParameterType parameterType)
        {
            string value;
            switch (parameterType)
            {
                case ParameterType.Query:
                    value = request.Query[name];
                    break;
                case ParameterType.Path:
                    value = parameters[name];
                    break;
                case ParameterType.Header:
                    value = request.Headers[name].FirstOrDefault();
                    break;
                default:
                    value = null;
                    break;
            }

            if (value == null)
            {
                return default(T);
            }

            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, value, true);
            }
            return (T)Convert.ChangeType(value, type);
        }
    }
}
