/*
 * Wraps Json.NET so that failures are logged and come back as null or false instead of being
 * thrown. Deserializing parses text into a JToken tree, and ToObject then turns it into plain
 * Dictionary<string, object>, List<object> and raw values. T must match one of those shapes, or
 * the as-cast yields null. DeepCopy walks the same shapes to copy them.
 */
using System.Collections.Generic;
using Tornelia.Stone.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tornelia.Stone.Utils
{
    public static class JsonHelper
    {
        public static string Serialize(object value, bool format = false)
        {
            try
            {
                // format chooses indented output; on failure null is returned after an
                // exception-level log.
                return JsonConvert.SerializeObject(value, format ? Formatting.Indented : Formatting.None);
            }
            catch (System.Exception ex)
            {
                Log.Message(MessageType.Exception, "error serializing to json:\n", ex.Message, "\nobject: ", value);
                return null;
            }
        }


        public static bool TrySerialize(object value, out string result, bool format = false)
        {
            try
            {
                result = JsonConvert.SerializeObject(value, format ? Formatting.Indented : Formatting.None);
                return true;
            }
            catch (System.Exception ex)
            {
                // Unlike Serialize, this failure is logged at Info level and reported through the
                // return value.
                Log.Message(MessageType.Info, "error serializing to json:\n", ex.Message, "\nobject: ", value);
                result = null;
                return false;
            }
        }

        public static T Deserialize<T>(string json, bool logError = true) where T : class
        {
            try
            {
                // A T that does not match the parsed shape gives null without an exception, so
                // nothing is logged in that case.
                return ToObject(JToken.Parse(json)) as T;
            }
            catch (System.Exception ex)
            {
                if (logError)
                {
                    Log.Message(MessageType.Exception, "error deserializing json string:\n", ex.Message, "\ntext:\n",
                        json);
                }

                return null;
            }
        }

        public static bool TryDeserialize<T>(string json, out T result) where T : class
        {
            try
            {
                result = ToObject(JToken.Parse(json)) as T;
                // True whenever the text parses, even when the as-cast leaves result null.
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Message(MessageType.Info, "error deserializing json string:\n", ex.Message, "\ntext:\n",
                    json);
                result = null;
                return false;
            }
        }

        public static bool IsValidData(string json)
        {
            try
            {
                // The JSON literal null converts to a null value and counts as invalid. Null or
                // malformed text throws and also gives false.
                return ToObject(JToken.Parse(json)) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts recursively: objects become dictionaries, arrays become lists, and every other
        /// token gives its raw value. For example, {"a":[1,"x"]} becomes a dictionary whose key a
        /// holds a list of a long 1 and the string "x".
        /// </summary>
        private static object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var objectDict = new Dictionary<string, object>();
                    foreach (JProperty objProperty in token.Children<JProperty>())
                    {
                        objectDict.Add(objProperty.Name, ToObject(objProperty.Value));
                    }

                    return objectDict;

                case JTokenType.Array:
                    var arrayList = new List<object>();
                    foreach (JToken arrayToken in token)
                    {
                        arrayList.Add(ToObject(arrayToken));
                    }

                    return arrayList;

                default:
                    // Each remaining token is cast to JValue, whose Value is null for a JSON null.
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// Rebuilds the dictionaries and lists that ToObject produces and recurses into their
        /// values. Other values are cloned when they implement ICloneable and otherwise returned as
        /// the same instance; the depth of Clone depends on each value's type.
        /// </summary>
        public static object DeepCopy(object data)
        {
            if (data is Dictionary<string, object>)
            {
                Dictionary<string, object> newDictionary = new Dictionary<string, object>();

                foreach (var entry in (Dictionary<string, object>)data)
                {
                    newDictionary[entry.Key] = DeepCopy(entry.Value);
                }

                return newDictionary;
            }
            if (data is List<object>)
            {
                List<object> source = (List<object>)data;
                List<object> list = new List<object>();

                for (int i = 0; i < source.Count; i++)
                {
                    list.Add(DeepCopy(source[i]));
                }
                return list;
            }

            return (data as System.ICloneable)?.Clone() ?? data;
        }
    }
}
