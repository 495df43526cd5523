/*
 * Sends blocking HTTP GET and POST requests with HttpWebRequest and returns the response body as a
 * string. Each public method creates the request, applies the static UserAgent and then the
 * caller's headers through SetHeaders, and sets the timeout. It reads the body through
 * GetResponseStream, so gzip or deflate replies are decompressed. POST bodies are written from raw
 * bytes, a string, form fields built by JsonUrlEncode and GetFormDataContent, or JSON. HTTP error
 * responses come back as their body text, and failures with no response at all come back as an
 * empty string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;

namespace TelRecord
{
    /// <summary>
    /// HTTP帮助类
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// Applied to every request when not blank; a User-Agent entry in the headers passed to a
        /// call is applied later and overrides it.
        /// </summary>
        public static string UserAgent { get; set; }

        #region 私有方法
        /// <summary>
        /// Set-RequestHeaders
        /// </summary>
        /// <param name="request">HTTP请求报文</param>
        /// <param name="headers">HTTP请求头部</param>
        private static void SetHeaders(HttpWebRequest request, NameValueCollection headers)
        {
            if (headers == null || headers.Count == 0) return;

            // Keys are matched case-insensitively. HttpWebRequest rejects these restricted headers
            // in its Headers collection, so each is set through its dedicated property, and any
            // other name goes into Headers. Blank values are skipped and leave the request
            // unchanged.
            foreach (var key in headers.AllKeys)
            {
                switch (key.ToLower())
                {
                    case "accept":
                        var accept = headers[key];
                        if (!string.IsNullOrWhiteSpace(accept))
                            request.Accept = accept.Trim();
                        break;
                    case "connection":
                        var connection = headers[key];
                        if (!string.IsNullOrWhiteSpace(connection))
                            request.Connection = connection.Trim();
                        break;
                    case "content-type":
                        var contentType = headers[key];
                        if (!string.IsNullOrWhiteSpace(contentType))
                            request.ContentType = contentType.Trim();
                        break;
                    case "expect":
                        var expect = headers[key];
                        if (!string.IsNullOrWhiteSpace(expect))
                            request.Expect = expect.Trim();
                        break;
                    case "host":
                        var host = headers[key];
                        if (!string.IsNullOrWhiteSpace(host))
                            request.Host = host.Trim();
                        break;
                    case "referer":
                        var referer = headers[key];
                        if (!string.IsNullOrWhiteSpace(referer))
                            request.Referer = referer.Trim();
                        break;
                    case "user-agent":
                        var userAgent = headers[key];
                        if (!string.IsNullOrWhiteSpace(userAgent))
                            request.UserAgent = userAgent.Trim();
                        break;
                    default:
                        var value = headers[key];
                        if (!string.IsNullOrWhiteSpace(value))
                            request.Headers[key] = value.Trim();
                        else
                            continue;
                        break;
                }
            }
        }
        #endregion

        #region 辅助方法
        /// <summary>
        /// Get-ResponseStream
        /// </summary>
        private static Stream GetResponseStream(HttpWebResponse response)
        {
            // gzip is checked before deflate, so a header listing both gets a GZipStream; any
            // other encoding is passed through undecoded.
            if (response.ContentEncoding != null)
            {
                if (response.ContentEncoding.ToLower().Contains("gzip")) return new GZipStream(response.GetResponseStream(), CompressionMode.Decompress);
                if (response.ContentEncoding.ToLower().Contains("deflate")) return new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress);
            }
            return response.GetResponseStream();
        }
        /// <summary>
        /// Json to url formencoding
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        private static string JsonUrlEncode(string json)
        {
            // The JSON must be an object at the top level, since it is read as a dictionary. Each
            // entry adds its own trailing '&', and the final one is trimmed. Example:
            // {"a":1,"b":{"c":2},"d":[3,{"e":4}]} becomes a=1&b[c]=2&d[0]=3&d[1][e]=4.
            Dictionary<string, object> parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            var stringBuilder = new StringBuilder();
            foreach (var item in parameters)
            {
                stringBuilder.Append(GetFormDataContent(item, ""));
            }
            return stringBuilder.ToString().TrimEnd('&');
        }

        /// <summary>
        /// Flattens one entry into key=value&amp; pairs, using bracketed paths for nesting. preStr
        /// is the path built so far, and a non-empty preStr turns the key into preStr[key]. Only
        /// values are URL-encoded; keys and brackets are written as they are.
        /// </summary>
        private static string GetFormDataContent(KeyValuePair<string, object> item, string preStr)
        {
            var stringBuilder = new StringBuilder();
            // A null or empty value still emits the key with an empty value, e.g. name=&.
            if (string.IsNullOrEmpty(item.Value?.ToString()))
            {

                stringBuilder.AppendFormat("{0}={1}", string.IsNullOrEmpty(preStr) ? item.Key : preStr + "[" + item.Key + "]", HttpUtility.UrlEncode(item.Value == null ? "" : item.Value.ToString()));
                stringBuilder.Append("&");
            }
            else
            {
                // When reading into object, Newtonsoft.Json yields JArray and JObject for nested
                // arrays and objects, so the runtime type name picks the branch. Plain values
                // arrive as long, double, string, bool and similar types and fall to the final
                // branch.
                if (item.Value.GetType().Name.Equals("JArray"))
                {
                    // An object element is re-read as a dictionary; any other element is sent
                    // as key[i].
                    var childList = JsonConvert.DeserializeObject<List<object>>(item.Value.ToString());
                    for (int i = 0; i < childList.Count; i++)
                    {
                        if (!(childList[i] is JObject))
                        {
                            // A nested array inside an array is not a JObject, so it recurses with
                            // key i and keeps nesting: d:[[5]] gives d[0][0]=5.
                            stringBuilder.Append(GetFormDataContent(new KeyValuePair<string, object>(i.ToString(), childList[i]), string.IsNullOrEmpty(preStr) ? item.Key : preStr + "[" + item.Key + "]"));
                            continue;
                        }
                        var value = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(childList[i]));
                        foreach (KeyValuePair<string, object> keyValue in value)
                        {
                            stringBuilder.Append(GetFormDataContent(keyValue, string.IsNullOrEmpty(preStr) ? item.Key + "[" + i.ToString() + "]" : preStr + "[" + item.Key + "][" + i.ToString() + "]"));
                        }
                    }
                }
                else if (item.Value.GetType().Name.Equals("JObject"))
                {
                    // An object's members are recursed with this entry's path as the prefix, so
                    // {"b":{"c":2}} becomes b[c]=2.
                    var obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(item.Value.ToString());
                    foreach (KeyValuePair<string, object> keyValue in obj)
                    {
                        stringBuilder.Append(GetFormDataContent(keyValue, string.IsNullOrEmpty(preStr) ? item.Key : preStr + "[" + item.Key + "]"));
                    }
                }
                else
                {
                    // Scalars use ToString, so booleans appear as True or False and numbers follow
                    // the current culture's formatting.
                    stringBuilder.AppendFormat("{0}={1}", string.IsNullOrEmpty(preStr) ? item.Key : preStr + "[" + item.Key + "]", HttpUtility.UrlEncode(item.Value == null ? "" : item.Value.ToString()));
                    stringBuilder.Append("&");
                }
            }
            return stringBuilder.ToString();
        }
        #endregion
        #region 公共方法
        /// <summary>
        /// HTTP GET请求
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="headers">HTTP请求头部</param>
        /// <param name="timeout">超时(单位：秒)</param>
        public static string Get(string url, NameValueCollection headers = null, int timeout = 10)
        {
            // Blocking call. timeout is in seconds and multiplied by 1000 for HttpWebRequest's
            // milliseconds, so the default 10 means 10000 ms; zero or negative keeps the framework
            // default.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            if (!string.IsNullOrWhiteSpace(UserAgent)) request.UserAgent = UserAgent;

            if (headers != null && headers.Count > 0) SetHeaders(request, headers);

            if (timeout > 0) request.Timeout = timeout * 1000;
            try
            {
                // The body is decoded as UTF-8 regardless of the response charset.
                using (StreamReader reader = new StreamReader(GetResponseStream((HttpWebResponse)request.GetResponse()), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response, such as a timeout or a failed name lookup,
                // yields an empty string; other exception types propagate.
                if (ex.Response == null) return string.Empty;

                // HTTP error statuses such as 404 or 500 land here with a response. Its body is
                // returned like a success body, read from the raw stream without decompression.
                using (WebResponse response = ex.Response)
                {
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// HTTP POST请求
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="data">数据实体</param>
        /// <param name="headers">HTTP请求头部</param>
        /// <param name="timeout">超时(单位：秒)</param>
        // <param name="contentType">ContentType可选为</param>
        // <param name="application/json">application/json</param>
        // <param name="application/x-www-form-urlencoded">application/x-www-form-urlencoded</param>
        public static string Post(string url, object data, NameValueCollection headers = null, int timeout = 30, string contentType = "application/json")
        {
            // The default timeout is 30 seconds, against 10 for Get.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            if (!string.IsNullOrWhiteSpace(UserAgent)) request.UserAgent = UserAgent;

            if (headers != null && headers.Count > 0) SetHeaders(request, headers);

            if (timeout > 0) request.Timeout = timeout * 1000;

            // A null payload becomes an empty string, so the request goes out with an empty body.
            if (data == null) data = string.Empty;
            // The body is written before the response is requested. Errors while opening or
            // writing this stream occur outside the try below and propagate to the caller.
            using (Stream stream = request.GetRequestStream())
            {
                if (data is byte[])
                {
                    var buffer = data as byte[];
                    stream.Write(buffer, 0, buffer.Length);
                }
                else if (data is string)
                {
                    var buffer = Encoding.UTF8.GetBytes(data as string);
                    stream.Write(buffer, 0, buffer.Length);
                }
                else if (contentType == "application/x-www-form-urlencoded")
                {
                    // Only an exact, case-sensitive match of the content type selects form
                    // encoding. The object is first serialized to JSON and then flattened, so it
                    // must serialize to a JSON object.
                    var buffer = Encoding.UTF8.GetBytes(JsonUrlEncode(JsonConvert.SerializeObject(data)));
                    stream.Write(buffer, 0, buffer.Length);
                }
                else
                {
                    // Any other content type, including the default application/json, sends the
                    // object as JSON.
                    var buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                    stream.Write(buffer, 0, buffer.Length);
                }
            }

            try
            {
                using (StreamReader reader = new StreamReader(GetResponseStream((HttpWebResponse)request.GetResponse()), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Same error handling as Get: empty on no response, otherwise the error body.
                if (ex.Response == null) return string.Empty;

                using (WebResponse response = ex.Response)
                {
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        #endregion
    }
}
