/*
 * Converts objects to and from JSON with Json.NET defaults.
 */
using Newtonsoft.Json;

namespace DataMigration.Utilities.Helper
{
    public static class JsonHelper
    {
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Malformed JSON throws rather than returning null.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
