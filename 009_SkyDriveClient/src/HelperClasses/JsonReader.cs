using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SkyDriveClient.HelperClasses
{
    /// <summary>
    /// Reads one JSON value: an object as IDictionary&lt;string, object&gt;, an array as List&lt;object&gt;,
    /// and strings (dates included), numbers and booleans as they are. Json.NET does the parsing.
    /// </summary>
    public class JsonReader
    {
        private readonly TextReader _reader;

        public JsonReader(TextReader reader)
        {
            _reader = reader;
        }

        public object ReadValue()
        {
            var json = new JsonTextReader(_reader) { DateParseHandling = DateParseHandling.None };
            return ToValue(JToken.ReadFrom(json));
        }

        private static object ToValue(JToken token)
        {
            if (token is JObject)
            {
                var dict = new Dictionary<string, object>();
                foreach (var property in (JObject)token)
                    dict[property.Key] = ToValue(property.Value);
                return dict;
            }
            if (token is JArray)
            {
                var list = new List<object>();
                foreach (var item in (JArray)token)
                    list.Add(ToValue(item));
                return list;
            }
            return ((JValue)token).Value;
        }
    }
}
