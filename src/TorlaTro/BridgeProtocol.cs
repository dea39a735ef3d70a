/*
 * Defines the JSON messages exchanged with bridge clients, one per line. A request carries an id,
 * a command name and a loosely typed payload, and a response echoes that id with a success flag
 * and either error text or data. JsonHelper converts between text and these objects, so callers
 * never see serializer exceptions: an unparsable request comes back as null, and a failed
 * serialization comes back as an error-shaped JSON object.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TorlaTro
{
    public class BridgeRequest
    {
        public string id { get; set; }
        public string cmd { get; set; }
        public Dictionary<string, object> payload { get; set; }

        /// <summary>
        /// The serializer builds requests through this constructor and then overwrites only the
        /// properties present in the JSON, so a request sent without an id still gets a fresh GUID
        /// to echo back.
        /// </summary>
        public BridgeRequest()
        {
            id = Guid.NewGuid().ToString();
            cmd = string.Empty;
            payload = new Dictionary<string, object>();
        }

        /// <summary>
        /// Helper to retrieve type-safe payload parameters from the JSON dictionary.
        /// </summary>
        public T GetPayloadValue<T>(string key, T defaultValue = default)
        {
            if (payload == null || !payload.ContainsKey(key)) return defaultValue;
            object val = payload[key];
            if (val == null) return defaultValue;

            try
            {
                // ChangeType converts between numeric types, so an int 5 read as long returns 5L.
                // A string "abc" read as int throws FormatException and yields defaultValue
                // instead.
                return (T)Convert.ChangeType(val, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
    }

    public class BridgeResponse
    {
        public string id { get; set; }
        public bool success { get; set; }
        public string error { get; set; }
        public object data { get; set; }

        public static BridgeResponse Ok(string id, object data = null)
        {
            return new BridgeResponse { id = id, success = true, error = null, data = data };
        }

        public static BridgeResponse Fail(string id, string errorMessage)
        {
            return new BridgeResponse { id = id, success = false, error = errorMessage, data = null };
        }
    }

    public static class JsonHelper
    {
        /// <summary>
        /// The limit is raised to int.MaxValue so that large response data is not rejected by the
        /// serializer's smaller default maximum length.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };

        public static string Serialize(object obj)
        {
            try
            {
                return Serializer.Serialize(obj);
            }
            catch (Exception ex)
            {
                // The message is serialized as a JSON string so that quotes or backslashes in
                // ex.Message are escaped and the fallback stays valid JSON.
                return "{\"success\":false,\"error\":" + Serializer.Serialize("JSON serialization failed: " + ex.Message) + "}";
            }
        }

        public static BridgeRequest DeserializeRequest(string json)
        {
            try
            {
                return Serializer.Deserialize<BridgeRequest>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
