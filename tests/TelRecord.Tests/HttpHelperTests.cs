/*
 * Tests HttpHelper's Get and Post against a loopback HttpListener started for each test. The
 * listener either echoes the request's method, content type, user agent, custom header and body as
 * JSON, or sends a gzipped or a 500 reply. The assertions then read back what HttpHelper sent and
 * how it decoded each kind of reply.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TelRecord.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and disposes it afterwards, so each test gets its
    /// own listener on a fresh port. This class is in no collection, so it may run alongside other
    /// test classes.
    /// </summary>
    public class HttpHelperTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url = $"http://127.0.0.1:{TestSupport.FreePort()}/";

        /// <summary>
        /// A loopback server: /gzip answers gzipped, /error answers 500 with a body, any other
        /// path echoes the request as JSON.
        /// </summary>
        public HttpHelperTests()
        {
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var request = context.Request;
                    byte[] body;
                    if (request.Url.AbsolutePath == "/gzip")
                    {
                        var zipped = new MemoryStream();
                        // The GZipStream must be disposed before ToArray, because disposing writes
                        // the final block and the gzip footer. MemoryStream.ToArray still works
                        // after the stream is closed.
                        using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
                        {
                            gzip.Write(Encoding.UTF8.GetBytes("zipped reply"));
                        }
                        body = zipped.ToArray();
                        context.Response.AddHeader("Content-Encoding", "gzip");
                    }
                    else if (request.Url.AbsolutePath == "/error")
                    {
                        body = Encoding.UTF8.GetBytes("error body");
                        context.Response.StatusCode = 500;
                    }
                    else
                    {
                        var echo = new JObject
                        {
                            ["method"] = request.HttpMethod,
                            ["contentType"] = request.ContentType,
                            ["userAgent"] = request.UserAgent,
                            ["custom"] = request.Headers["X-Custom"],
                            ["body"] = new StreamReader(request.InputStream).ReadToEnd()
                        };
                        body = Encoding.UTF8.GetBytes(echo.ToString());
                    }
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void Get_SendsHeadersAndReadsGzipErrorAndMissingReplies()
        {
            // The User-Agent given in the collection must arrive as the request's user agent. The
            // header with a blank value is sent only to show that it does not break the call.
            var echo = JObject.Parse(HttpHelper.Get(url + "echo", new NameValueCollection { { "User-Agent", "tests" }, { "X-Custom", "yes" }, { "X-Blank", " " } }));

            Assert.Equal("GET", (string)echo["method"]);
            Assert.Equal("tests", (string)echo["userAgent"]);
            Assert.Equal("yes", (string)echo["custom"]);
            Assert.Equal("zipped reply", HttpHelper.Get(url + "gzip"));
            // A 500 reply still yields its body instead of an exception.
            Assert.Equal("error body", HttpHelper.Get(url + "error"));
            // Nothing listens on this second free port, so the failed connection must come back as
            // an empty string.
            Assert.Equal("", HttpHelper.Get($"http://127.0.0.1:{TestSupport.FreePort()}/"));
        }

        [Fact]
        public void Post_SendsJsonNestedFormAndRawBodies()
        {
            var json = JObject.Parse(HttpHelper.Post(url, new { a = 1, b = "two" }));
            // With the form content type, nesting is flattened into bracketed keys. For example b
            // = { c = "x y" } becomes b[c]=x+y, and d = [{ e = 3 }] becomes d[0][e]=3. Brackets
            // stay unescaped and a space becomes "+".
            var form = JObject.Parse(HttpHelper.Post(url, new { a = 1, b = new { c = "x y" }, d = new[] { new { e = 3 } }, ids = new[] { 4, 5 } }, null, 30, "application/x-www-form-urlencoded"));
            // A string body is sent as it is, and a Content-Type header in the collection replaces
            // the JSON default.
            var raw = JObject.Parse(HttpHelper.Post(url, "raw=1", new NameValueCollection { { "Content-Type", "text/plain" } }));

            Assert.Equal("POST", (string)json["method"]);
            Assert.Equal("application/json", (string)json["contentType"]);
            Assert.Equal("{\"a\":1,\"b\":\"two\"}", (string)json["body"]);
            Assert.Equal("a=1&b[c]=x+y&d[0][e]=3&ids[0]=4&ids[1]=5", (string)form["body"]);
            Assert.Equal("text/plain", (string)raw["contentType"]);
            Assert.Equal("raw=1", (string)raw["body"]);
        }
    }
}
