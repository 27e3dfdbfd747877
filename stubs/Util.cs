// Stand-in for the platform's utility, JSON and HTTP libraries, over Newtonsoft.Json and HttpWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Kingdee.BOS.Util
{
    /// <summary>
    /// Imitates the platform's string, JSON, time and HTTP helpers with one-line wrappers over
    /// Newtonsoft.Json, DateTimeOffset and HttpWebRequest, so what the tests observe through them
    /// proves nothing about the real helpers.
    /// </summary>
    public static class ObjectUtils
    {
        public static string GetString(this object obj) => obj == null ? "" : obj.ToString();

        public static bool IsNullOrEmptyOrWhiteSpace(this string text) => string.IsNullOrWhiteSpace(text);

        public static bool EqualsIgnoreCase(this string text, string other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

        public static bool IsEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static string Serialize(this object obj) => JsonUtil.Serialize(obj, false);

        public static string SerializeObject(this object obj) => JsonUtil.Serialize(obj, false);

        public static T DeserializeObject<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>This build's certificate has an empty password: nothing is encoded, so nothing is decoded.</summary>
    public static class EncryptDecryptUtil
    {
        public static string Decode(string text) => text;
    }

    public static class JsonUtil
    {
        public static string Serialize(object obj, bool ignoreNull) =>
            JsonConvert.SerializeObject(obj, new JsonSerializerSettings { NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include });
    }

    public static class DateTimeFormatUtils
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Kingdee.BOS.JSON
{
    /// <summary>Nested objects and arrays stay JSON tokens, whose text GetString() gives back.</summary>
    public class JSONObject : Dictionary<string, object>
    {
        public static JSONObject Parse(string json) => JsonConvert.DeserializeObject<JSONObject>(json);
    }
}

namespace Kingdee.BOS.Http
{
    public class HttpResult
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }

    public enum HttpMethod { Get, Post }

    public static class HttpUtil
    {
        public static T Execute<T>(string url, HttpMethod method, IDictionary<string, string> headers, string contentType, int timeout, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.ToString().ToUpperInvariant();
            request.Timeout = timeout;
            request.ContentType = contentType;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            if (body != null)
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return typeof(T) == typeof(string) ? (T)(object)text : JsonConvert.DeserializeObject<T>(text);
            }
        }
    }
}
