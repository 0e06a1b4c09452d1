/*
 * Reads database mapping attributes off objects and members, converts loosely typed database
 * values, and replaces text case-insensitively. The object overloads read the runtime type with
 * inherited attributes included, so a subclass with no DBClass of its own still yields its base
 * class's.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EllaTix
{
    public static class Extensions
    {
        #region attributes
        public static T GetAttribute<T>(this object obj) where T : Attribute
        {
            return obj.GetType().GetAttribute<T>();
        }

        /// <summary>
        /// For a Type this reads the type's own attributes, for a PropertyInfo the property's.
        /// </summary>
        public static T GetAttribute<T>(this MemberInfo member) where T : Attribute
        {
            // Null when the member has none. For attributes allowed many times, such as
            // DBMethodBody, only the first comes back.
            return member.GetAttributes<T>().FirstOrDefault();
        }

        public static T[] GetAttributes<T>(this object obj) where T : Attribute
        {
            return obj.GetType().GetAttributes<T>();
        }

        public static T[] GetAttributes<T>(this MemberInfo member) where T : Attribute
        {
            return member.GetCustomAttributes(typeof(T), true).Cast<T>().ToArray();
        }
        #endregion

        #region conversions
        public static string ToStringSafe(this object obj)
        {
            return (obj == null) ? string.Empty : obj.ToString();
        }

        public static int ToInt(this object obj)
        {
            // Convert gives 0 for null but throws for DBNull.Value, and rounds a fractional double
            // to even: 2.5 gives 2.
            return Convert.ToInt32(obj);
        }

        public static long ToLong(this object obj)
        {
            return Convert.ToInt64(obj);
        }

        public static double ToDouble(this object obj)
        {
            return Convert.ToDouble(obj);
        }

        public static decimal ToDecimal(this object obj)
        {
            return Convert.ToDecimal(obj);
        }

        public static DateTime ToDateTime(this object obj)
        {
            return Convert.ToDateTime(obj);
        }

        public static bool ToBool(this object obj)
        {
            // Only "1" and "true" in any case are true; every other string, "0" or "yes" included,
            // is false rather than an error.
            string s = obj as string;
            if (s != null)
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToBoolean(obj);
        }

        public static Guid ToGuid(this object obj)
        {
            if (obj is Guid)
                return (Guid)obj;
            byte[] bytes = obj as byte[];
            return (bytes != null) ? new Guid(bytes) : new Guid(obj.ToStringSafe());
        }
        #endregion

        public static string ReplaceCaseInsensitive(this string text, string oldValue, string newValue)
        {
            // Doubling $ keeps newValue literal, since $ begins a group reference in a Regex
            // replacement string.
            return Regex.Replace(text, Regex.Escape(oldValue), newValue.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
