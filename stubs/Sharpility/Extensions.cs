// Stand-in for Sharpility's object extensions that the generated models use for ToString, Equals and GetHashCode.
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Sharpility.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// "TypeName(Name=value, ...)" over the public instance properties.
        /// </summary>
        public static string PropertiesToString(this object obj)
        {
            var values = Properties(obj).Select(p => p.Name + "=" + Format(p.GetValue(obj, null)));
            return obj.GetType().Name + "(" + string.Join(", ", values) + ")";
        }

        /// <summary>
        /// True when the other object has the same type and equal property values; lists compare element by element.
        /// </summary>
        public static bool EqualsByProperties(this object obj, object other)
        {
            if (ReferenceEquals(obj, other))
            {
                return true;
            }
            if (other == null || other.GetType() != obj.GetType())
            {
                return false;
            }
            return Properties(obj).All(p => ValueEquals(p.GetValue(obj, null), p.GetValue(other, null)));
        }

        public static int PropertiesHash(this object obj)
        {
            int hash = 17;
            foreach (var property in Properties(obj))
            {
                object value = property.GetValue(obj, null);
                int valueHash = value is IEnumerable items && !(value is string)
                    ? items.Cast<object>().Aggregate(19, (h, item) => h * 31 + (item == null ? 0 : item.GetHashCode()))
                    : (value == null ? 0 : value.GetHashCode());
                hash = hash * 31 + valueHash;
            }
            return hash;
        }

        private static PropertyInfo[] Properties(object obj)
        {
            return obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0).ToArray();
        }

        private static bool ValueEquals(object left, object right)
        {
            if (left is IEnumerable leftItems && right is IEnumerable rightItems && !(left is string))
            {
                return leftItems.Cast<object>().SequenceEqual(rightItems.Cast<object>());
            }
            return Equals(left, right);
        }

        private static string Format(object value)
        {
            if (value is IEnumerable items && !(value is string))
            {
                return "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]";
            }
            return value == null ? "null" : value.ToString();
        }
    }
}
