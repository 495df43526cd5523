// Stand-in for the servers that TelRecord's Y3CloudHelper calls and that can't be had here: the
// billing cloud's sign-in and OSS scheme API, the work-mobile API and the speech-to-text API.
// Its data is data.json. Sign-in is a stand-in and no more, and speech recognition is not
// rebuilt: a task's text is the one data.json holds for its recording.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Y3CloudStub
{
    /// <summary>
    /// Serves every route of the stand-in on one prefix.
    /// </summary>
    public class Y3CloudServer
    {
        /// <summary>
        /// The task result route, with the double slash as the client sends it.
        /// </summary>
        private const string TaskResultPath = "/vas/api/txasr//preasrresult/";

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, string> tasks = new ConcurrentDictionary<string, string>();
        private string basePath;

        /// <summary>
        /// Reads the data file, by default data.json beside the program.
        /// </summary>
        public Y3CloudServer(string dataFile = null)
        {
            data = JObject.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
        }

        /// <summary>
        /// Starts serving on the prefix, e.g. http://127.0.0.1:5080/.
        /// </summary>
        public void Start(string prefix)
        {
            basePath = new Uri(prefix).AbsolutePath.TrimEnd('/');
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Stops serving.
        /// </summary>
        public void Stop()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            (int status, JObject reply) = Route(request, request.RawUrl.Split('?')[0].Substring(basePath.Length), body);
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, JObject) Route(HttpListenerRequest request, string path, string body)
        {
            if (request.HttpMethod == "POST" && path == "/connect/token")
            {
                return Token(HttpUtility.ParseQueryString(body));
            }
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization.Substring(7), out var expires) || expires < DateTime.UtcNow)
            {
                return Error(401, "未授权：令牌缺失、无效或已过期");
            }
            if (request.HttpMethod == "GET" && path.StartsWith(TaskResultPath))
            {
                return TaskResult(path.Substring(TaskResultPath.Length));
            }
            if (request.HttpMethod != "POST")
            {
                return Error(404, "接口不存在");
            }
            var input = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            switch (path)
            {
                case "/api/SharedApi/OSS/GetOssSchemeList":
                    return SchemeList((string)input["y3cloudTenantId"]);
                case "/api/SharedApi/OSS/GetOssSchemeDataV2":
                    return SchemeData((string)input["y3cloudTenantId"], (long?)input["schemeId"]);
                case "/mobilecti/api-open/Open/GetCallRecord":
                    return CallRecords((int?)input["page"] ?? 1, (int?)input["pageSize"] ?? 10, (string)input["uniqueKey"]);
                case "/vas/api/txasr/preasrtxrec":
                    return CreateTask((string)input["url"]);
                default:
                    return Error(404, "接口不存在");
            }
        }

        private (int, JObject) Token(System.Collections.Specialized.NameValueCollection form)
        {
            var known = data["clients"].Any(c => (string)c["id"] == form["client_id"] && (string)c["secret"] == form["client_secret"]);
            if (!known)
            {
                return Error(400, "invalid_client：客户端id或密钥错误");
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = DateTime.UtcNow.AddSeconds(7200);
            return (200, new JObject { ["access_token"] = token, ["expires_in"] = 7200, ["token_type"] = "Bearer", ["scope"] = form["scope"] });
        }

        private (int, JObject) SchemeList(string tenantId)
        {
            var tenant = Tenant(tenantId);
            if (tenant == null)
            {
                return Error(200, 404, "租户不存在");
            }
            Func<string, JArray> brief = list => new JArray(tenant[list].Select(s => new JObject { ["id"] = s["id"], ["name"] = s["name"], ["supplier"] = s["supplier"] }));
            return Success(new JObject { ["supportRead"] = brief("supportRead"), ["supportWrite"] = brief("supportWrite") });
        }

        private (int, JObject) SchemeData(string tenantId, long? schemeId)
        {
            var tenant = Tenant(tenantId);
            var scheme = tenant?["supportRead"].Concat(tenant["supportWrite"]).FirstOrDefault(s => (long)s["id"] == schemeId);
            return scheme == null ? Error(200, 404, "方案不存在") : Success(scheme.DeepClone());
        }

        private (int, JObject) CallRecords(int page, int pageSize, string uniqueKey)
        {
            var records = data["callRecords"].Where(r => string.IsNullOrEmpty(uniqueKey) || (string)r["uniqueKey"] == uniqueKey).ToList();
            var list = new JArray(records.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).Select(r => r.DeepClone()));
            return Success(new JObject { ["total"] = records.Count, ["list"] = list });
        }

        private (int, JObject) CreateTask(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return Error(200, 400, "录音地址不能为空");
            }
            var taskId = Guid.NewGuid().ToString("N");
            tasks[taskId] = url;
            return Success(taskId);
        }

        private (int, JObject) TaskResult(string taskId)
        {
            if (!tasks.TryGetValue(taskId, out var url))
            {
                return Error(200, 404, "任务不存在");
            }
            // Status 2 is done, 3 failed.
            var text = (string)data["transcripts"][url];
            return Success(new JObject
            {
                ["taskId"] = taskId,
                ["status"] = text == null ? 3 : 2,
                ["result"] = text ?? "",
                ["errorMsg"] = text == null ? "录音无法识别" : ""
            });
        }

        private JToken Tenant(string tenantId)
        {
            return data["tenants"].FirstOrDefault(t => (string)t["id"] == tenantId);
        }

        private static (int, JObject) Success(JToken value)
        {
            return (200, new JObject { ["code"] = 0, ["message"] = "操作成功", ["data"] = value });
        }

        private static (int, JObject) Error(int status, string message)
        {
            return Error(status, status, message);
        }

        private static (int, JObject) Error(int status, int code, string message)
        {
            return (status, new JObject { ["code"] = code, ["message"] = message });
        }
    }
}
