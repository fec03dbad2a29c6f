// Stand-in for the maker's Futil library (not available): lenient conversions (ConvertExt,
// ConvertHelper) and JSON (JsonHelper, over Newtonsoft.Json).
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Futil
{
    public static class ConvertExt
    {
        /// <summary>
        /// The value as an int: null, DBNull and text that is no number give 0.
        /// </summary>
        public static int ToInt(this object obj)
        {
            if (obj == null || obj is DBNull)
            {
                return 0;
            }
            if (obj is int)
            {
                return (int)obj;
            }
            try
            {
                string text = obj as string;
                if (text == null)
                {
                    return Convert.ToInt32(obj, CultureInfo.InvariantCulture);
                }
                text = text.Trim();
                int number;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
                decimal dec;
                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out dec))
                {
                    return Convert.ToInt32(dec);
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The value as text: null and DBNull give "".
        /// </summary>
        public static string ToStringEx(this object obj)
        {
            if (obj == null || obj is DBNull)
            {
                return string.Empty;
            }
            return obj.ToString();
        }
    }

    public static class ConvertHelper
    {
        /// <summary>
        /// The text as an int, 0 when it is no number.
        /// </summary>
        public static int stringToInt(string s)
        {
            int number;
            if (s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return 0;
        }
    }

    public static class JsonHelper
    {
        public static string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o, Settings(null));
        }

        /// <summary>
        /// Serializes with dates written in dateTimeFormat (e.g. "yyyy-MM-dd HH:mm:ss").
        /// </summary>
        public static string SerializeObject(object o, string dateTimeFormat)
        {
            return JsonConvert.SerializeObject(o, Settings(dateTimeFormat));
        }

        /// <summary>
        /// The object the JSON describes, or default(T) for null or text that is not JSON of that shape.
        /// </summary>
        public static T DeserializeJsonToObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        private static JsonSerializerSettings Settings(string dateTimeFormat)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            if (!string.IsNullOrEmpty(dateTimeFormat))
            {
                settings.Converters.Add(new IsoDateTimeConverter { DateTimeFormat = dateTimeFormat });
            }
            return settings;
        }
    }
}
