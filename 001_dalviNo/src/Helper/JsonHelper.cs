using NLog;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalviNo.Helper
{
    public static class JsonHelper
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sort the properties of the provided <paramref name="jObj"/> alphabetically
        /// </summary>
        /// <param name="jObj">The JSON object to sort</param>
        public static void SortProperties(JsonObject jObj)
        {
            List<KeyValuePair<string, JsonNode?>> list = jObj.OrderBy(p => p.Key).ToList();

            // The nodes must be detached from their parent before being added again, since a
            // JsonNode can belong to only one parent.
            jObj.Clear();

            foreach (var elem in list)
            {
                if (elem.Value is JsonObject nestedJObject)
                {
                    SortProperties(nestedJObject);
                }
                else if (elem.Value is JsonArray jArray)
                {
                    foreach (var nestedJArray in jArray)
                    {
                        if (nestedJArray is JsonObject nestedJArrayObject)
                        {
                            SortProperties(nestedJArrayObject);
                        }
                    }
                }

                jObj.Add(elem.Key, elem.Value);
            }
        }

        /// <summary>
        /// Changes only "cookies[*].expirationDate" values that parse as a number, e.g. 1700000000
        /// becomes "1700000000 (&lt;UTC date and time&gt;)"; values that do not parse stay
        /// unchanged.
        /// </summary>
        public static void ConvertUnixTimeToDateTime(JsonObject jObj)
        {
            if (jObj["cookies"] is JsonArray cookies)
            {
                foreach (var cookie in cookies)
                {
                    if (cookie is JsonObject nestedObject)
                    {
                        if (nestedObject["expirationDate"] is JsonValue expDate)
                        {
                            try
                            {
                                if (double.TryParse(expDate.ToString(), out double expDateUnix))
                                {
                                    // Seconds * 1000 to get in milliseconds
                                    var dto = DateTimeOffset.FromUnixTimeMilliseconds((long)(expDateUnix * 1000));

                                    nestedObject["expirationDate"] = $"{expDateUnix} ({dto:yyyy-MM-dd HH:mm:ss.fff})";
                                }
                            }
                            catch (Exception ex)
                            {
                                m_logger.Error(ex, $"{nameof(JsonHelper)}.{nameof(ConvertUnixTimeToDateTime)}({expDate}): Failed to convert Unix timestamp");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invalid JSON makes JsonNode.Parse throw, and a non-object root makes AsObject throw;
        /// both reach the caller, as do file write errors.
        /// </summary>
        public static void SaveCookiesToFile(string cookies, string fullFilePath, bool convertUnixTimeToDateTime = false)
        {
            string methodName = $"{nameof(JsonHelper)}.{nameof(SaveCookiesToFile)}";

            if (string.IsNullOrEmpty(cookies))
            {
                m_logger.Error($"{methodName}: No cookies provided to save");
                return;
            }

            JsonObject? jObjCookies = JsonNode.Parse(cookies)?.AsObject();

            if (jObjCookies == null)
            {
                m_logger.Error($"{methodName}: Provided cookies are not in JSON format");
                return;
            }

            // Sorting runs before the conversion, and the conversion only replaces values, so key
            // order stays sorted.
            SortProperties(jObjCookies);

            if (convertUnixTimeToDateTime)
            {
                ConvertUnixTimeToDateTime(jObjCookies);
            }

            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            File.WriteAllText(fullFilePath, jObjCookies.ToJsonString(options));

            m_logger.Info($"{methodName}: Saved cookies to '{fullFilePath}'");
        }
    }
}
