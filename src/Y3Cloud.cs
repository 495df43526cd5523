/*
 * Talks to the remote services behind Y3CloudHelper: it obtains a client-credentials access token,
 * looks up storage supplier schemes for a tenant, fetches call records, and submits and polls
 * recording transcription tasks. Each request calls GetToken for a bearer header, which reuses a
 * token cached in MemoryCacheHelper until shortly before it expires. The storage lookups cache
 * results without expiry and store their own expiry timestamp in each entry.
 * GetOssSupplierWriteOutput picks a write scheme id and then relies on GetOssSupplieInfo for that
 * scheme's data. The classes after the helper are the JSON shapes these requests send and parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace TelRecord
{
    /// <summary>
    /// Y3计费云的对接
    /// </summary>
    public class Y3CloudHelper
    {
        /// <summary>
        /// Oss交互对接信息
        /// </summary>
        public static string Y3CloudOssApiUrl = "https://cdn.cloud.example";
        /// <summary>
        /// 工作手机
        /// </summary>
        public static string WorkMobileUrl = ConfigHelper.Get("APP_reconciliation_URL") + "/mobilecti/api-open/Open/";

        /// <summary>
        /// 灵声API（转文字服务类）
        /// </summary>
        public static string VasUrl = "https://vas.cloud.example/vas/api/";
        /// <summary>
        /// 应用Id，根据应用的id获取token
        /// </summary>
        public static long applyId = 56;
        /// <summary>
        /// 获取token，先从缓存里取，得到过期时间提前3分钟，重新获取Token
        /// </summary>
        /// <param name="memoryCacheKey"></param>
        /// <returns></returns>
        public static string GetToken(string memoryCacheKey = "DRAVILOR.Crm_Y3CloudToken",string scope = "DRAVILOR.CloudWareHouse.WebApi DRAVILOR.Reconciliation.WebApi DRAVILOR.MobileCTI.WebApi DRAVILOR.JQ.WebApi DRAVILOR.RPA.Gateway DRAVILOR.Billing.Api DRAVILOR.Cloud.WebApi DRAVILOR.FanAssistant.WebApi")
        {
            //如果缓存里面配置访问令牌
            string token = MemoryCacheHelper.GetValue(memoryCacheKey);
            // Tokens are cached per memoryCacheKey, so the two scope sets used in this class are
            // fetched and cached separately under their two keys.
            if (!string.IsNullOrWhiteSpace(token))
            {
                return token;
            }
            else
            {
                // ConfigHelper.Get throws when a setting row is missing, so only an id or secret
                // that is present but blank reaches the empty return below.
                var id = ConfigHelper.Get("APP_reconciliation_ID");
                var secret = ConfigHelper.Get("APP_reconciliation_KEY");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(secret))
                {
                    // An empty token still leads callers to send a header of just Bearer followed
                    // by a space.
                    return "";
                }
                var baseUrl = ConfigHelper.Get("APP_reconciliation_URL");
                // Passed as a string, so Post writes it verbatim; the values are URL-encoded here.
                string result = HttpHelper.Post($"{baseUrl}/connect/token", $"client_id={HttpUtility.UrlEncode(id)}&grant_type=client_credentials&client_secret={HttpUtility.UrlEncode(secret)}&scope={HttpUtility.UrlEncode(scope)}", null, 30, "application/x-www-form-urlencoded");
                // HttpHelper.Post returns the error body on HTTP errors, so only a missing
                // response reaches this branch; an error body goes on to be parsed below.
                if (string.IsNullOrWhiteSpace(result)) {
                   LogHelper.Write(WebLogType.运行时错误, "请求计费云获取token没有返回值");
                    return "";
                }
                var token_result = Newtonsoft.Json.JsonConvert.DeserializeObject<Y3CloudToken>(result);
                // code is 0 when the reply has no code field, so a plain token reply passes this
                // check as long as it carries an access_token.
                if (token_result.code != 0 || string.IsNullOrEmpty(token_result.access_token))
                {
                    LogHelper.Write(WebLogType.运行时错误, $"请求计费云获取token返回失败，返回数据：{result}");
                    return "";
                }
                // The token is cached for 180 seconds less than its reported lifetime: with
                // expires_in 3600 it is reused for 3420 seconds and then fetched again before it
                // lapses.
                MemoryCacheHelper.SetValue(memoryCacheKey, token_result.access_token, token_result.expires_in-180);

                return token_result.access_token;
            }
        }
        /// <summary>
        /// 获取Oss计费云绑定的供应商的读取和写入列表
        /// </summary>
        /// <param name="y3cloudTenantId"></param>
        /// <returns></returns>
        public OssSupplierReadAndWrite GetOssSupplierList(string y3cloudTenantId)
        {
            // Unlike the other members, this is an instance method. Results are cached per tenant
            // for 20 minutes; an expired entry stays in the cache and is returned only when the
            // request gets no response at all.
            if (string.IsNullOrEmpty(y3cloudTenantId))
            {
                throw new Exception("客户未绑定计费云");
            }
            // Each tenant has its own entry, stored as JSON text so it can be read back through
            // the string GetValue.
            var cacheKey = $"OSS:SupplieList{y3cloudTenantId}";
            CacheOssSupplieReadAndWrite cacheData = null;
            var cacheValue = MemoryCacheHelper.GetValue(cacheKey);
            if (!string.IsNullOrEmpty(cacheValue))
                cacheData = Newtonsoft.Json.JsonConvert.DeserializeObject<CacheOssSupplieReadAndWrite>(cacheValue);
            //如果缓存中的数据可用的话
            if (cacheData != null && cacheData.SupplierExpiration > DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                return cacheData.SupplierReadAndWrite;
            }

            var header = new System.Collections.Specialized.NameValueCollection();
            // The token request uses the same key and scope as GetToken's defaults, so it shares
            // that cached token.
            header.Add("Authorization", $"Bearer {GetToken("DRAVILOR.Crm_Y3CloudToken", "DRAVILOR.CloudWareHouse.WebApi DRAVILOR.Reconciliation.WebApi DRAVILOR.MobileCTI.WebApi DRAVILOR.JQ.WebApi DRAVILOR.RPA.Gateway DRAVILOR.Billing.Api DRAVILOR.Cloud.WebApi DRAVILOR.FanAssistant.WebApi")}");

            var requestPath = $"{Y3CloudOssApiUrl}/api/SharedApi/OSS/GetOssSchemeList";
            // applyId is the static value sent with every storage scheme request.
            var reqObj = new { y3cloudTenantId = y3cloudTenantId, applyId = applyId };
            var result = HttpHelper.Post(requestPath, reqObj, header, 30, "application/json");
            //        "supportRead": [
            //    {
            //      "id": 0,
            //      "name": "string",
            //      "supplier": "string"
            //    }
            //  ],
            //  "supportWrite": [
            //    {
            //      "id": 0,
            //      "name": "string",
            //      "supplier": "string"
            //    }
            //  ]
            if (!string.IsNullOrWhiteSpace(result))
            {
                // A non-success reply is logged, and null is returned below even when an expired
                // cached entry exists.
                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<OssSupplierReadAndWrite>> (result);
                if (response.code == ResponseCode.操作成功 && response.data != null)
                {
                    cacheData = new CacheOssSupplieReadAndWrite();
                    cacheData.SupplierReadAndWrite = response.data;
                    // The entry's own expiry is stored as Unix seconds and compared against the
                    // current Unix time on the next read.
                    cacheData.SupplierExpiration = DateTimeOffset.Now.AddMinutes(20).ToUnixTimeSeconds();
                    MemoryCacheHelper.SetObjectValue(cacheKey, Newtonsoft.Json.JsonConvert.SerializeObject(cacheData));
                    return response.data;
                }
                else
                {
                    LogHelper.Write(WebLogType.请求日志, "获取计费云读取方案列表失败：" + response.message + ",提交参数：" + requestPath);
                }
            }
            else
            {
                // With no response, an expired cached list is returned if one was read above.
                if (cacheData != null)
                    return cacheData.SupplierReadAndWrite;
            }
            return null;
        }
        /// <summary>
        /// 获取写入的Oss供应商的对应方案数据
        /// </summary>
        /// <param name="y3cloudTenantId"></param>
        /// <returns></returns>
        public static OssSupplierDataOutputV2 GetOssSupplierWriteOutput(string y3cloudTenantId)
        {
            // Resolves which write scheme to use and caches only its id per tenant, for 30
            // minutes. It then hands off to GetOssSupplieInfo, which keeps the scheme data under
            // its own 20-minute entry. Unlike in GetOssSupplierList, an expired entry is never
            // used as a fallback here.
            if (string.IsNullOrEmpty(y3cloudTenantId))
            {
                throw new Exception("客户未绑定计费云");
            }
            var cacheKey = $"OSS:WriteSupplie_{y3cloudTenantId}";
            CacheOssWriteSupplie cacheData = null;
            var cacheValue = MemoryCacheHelper.GetValue(cacheKey);
            if (!string.IsNullOrEmpty(cacheValue))
                cacheData = Newtonsoft.Json.JsonConvert.DeserializeObject<CacheOssWriteSupplie>(cacheValue);
            //如果缓存中的数据可用的话
            if (cacheData != null && cacheData.SchemeExpiration > DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                // Even on a cache hit, the scheme data comes through GetOssSupplieInfo, which may
                // still make its own request if its entry has expired.
                return GetOssSupplieInfo(y3cloudTenantId, cacheData.WriteSchemeId);
            }

            var header = new System.Collections.Specialized.NameValueCollection();
            header.Add("Authorization", $"Bearer {GetToken("DRAVILOR.Crm_Y3CloudToken", "DRAVILOR.CloudWareHouse.WebApi DRAVILOR.Reconciliation.WebApi DRAVILOR.MobileCTI.WebApi DRAVILOR.JQ.WebApi DRAVILOR.RPA.Gateway DRAVILOR.Billing.Api DRAVILOR.Cloud.WebApi DRAVILOR.FanAssistant.WebApi")}");

            var requestPath = $"{Y3CloudOssApiUrl}/api/SharedApi/OSS/GetOssSchemeList";
            var reqObj = new { y3cloudTenantId = y3cloudTenantId, applyId = applyId };
            var result = HttpHelper.Post(requestPath, reqObj, header, 30, "application/json");
            //        "supportRead": [
            //    {
            //      "id": 0,
            //      "name": "string",
            //      "supplier": "string"
            //    }
            //  ],
            //  "supportWrite": [
            //    {
            //      "id": 0,
            //      "name": "string",
            //      "supplier": "string"
            //    }
            //  ]
            if (!string.IsNullOrWhiteSpace(result))
            {
                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<OssSupplierReadAndWrite>>(result);
                // Requires at least one write supplier; otherwise, and on any failure, this method
                // logs nothing and returns null.
                if (response.code == ResponseCode.操作成功 && response.data != null && response.data.supportWrite.Count > 0)
                {
                    //从写入的供应商中找到腾讯云的供应商
                    var provider = "TencentCloud";
                    // Keeps entries whose supplier string occurs within the provider name; below,
                    // the first one, in the order the service returned them, is taken.
                    var providerWriteDatas = response.data.supportWrite.Where(x => provider.Contains(x.supplier)).ToList();

                    if (providerWriteDatas.Any() == true)
                    {
                        var providerWriteData = providerWriteDatas[0];
                        cacheData = new CacheOssWriteSupplie();
                        cacheData.WriteSchemeId = providerWriteData.id;
                        // 30 minutes here against 20 for the scheme data, so the chosen id can
                        // outlive the data cached for it.
                        cacheData.SchemeExpiration = DateTimeOffset.Now.AddMinutes(30).ToUnixTimeSeconds();
                        MemoryCacheHelper.SetObjectValue(cacheKey, Newtonsoft.Json.JsonConvert.SerializeObject(cacheData));
                        return GetOssSupplieInfo(y3cloudTenantId, providerWriteData.id);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 获取Oss供应商的对应方案数据
        /// </summary>
        /// <param name="y3cloudTenantId"></param>
        /// <returns></returns>
        public static OssSupplierDataOutputV2 GetOssSupplieInfo(string y3cloudTenantId, long schemeId)
        {
            if (string.IsNullOrEmpty(y3cloudTenantId))
            {
                throw new Exception("客户未绑定计费云");
            }
            // Keyed by tenant and scheme id, so each scheme of a tenant has its own entry.
            var cacheKey = $"OSS:ReadSupplie_{y3cloudTenantId}_{schemeId}";
            CacheOssSupplieInfo cacheData = null;
            var cacheValue = MemoryCacheHelper.GetValue(cacheKey);
            if (!string.IsNullOrEmpty(cacheValue))
                cacheData = Newtonsoft.Json.JsonConvert.DeserializeObject<CacheOssSupplieInfo>(cacheValue);
            //如果缓存中的数据可用的话
            if (cacheData != null && cacheData.SchemeExpiration > DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                return cacheData.SchemeData;
            }

            var header = new System.Collections.Specialized.NameValueCollection();
            header.Add("Authorization", $"Bearer {GetToken("DRAVILOR.Crm_Y3CloudToken", "DRAVILOR.CloudWareHouse.WebApi DRAVILOR.Reconciliation.WebApi DRAVILOR.MobileCTI.WebApi DRAVILOR.JQ.WebApi DRAVILOR.RPA.Gateway DRAVILOR.Billing.Api DRAVILOR.Cloud.WebApi DRAVILOR.FanAssistant.WebApi")}");

            var requestPath = $"{Y3CloudOssApiUrl}/api/SharedApi/OSS/GetOssSchemeDataV2";
            var reqObj = new { y3cloudTenantId = y3cloudTenantId, applyId = applyId, schemeId = schemeId };
            var result = HttpHelper.Post(requestPath, reqObj, header, 30, "application/json");
            if (!string.IsNullOrWhiteSpace(result))
            {
                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<OssSupplierDataOutputV2>>(result);
                if (response.code == ResponseCode.操作成功 && response.data != null)
                {
                    cacheData = new CacheOssSupplieInfo();
                    cacheData.SchemeData = response.data;
                    // Same 20-minute lifetime as the supplier list.
                    cacheData.SchemeExpiration = DateTimeOffset.Now.AddMinutes(20).ToUnixTimeSeconds();
                    MemoryCacheHelper.SetObjectValue(cacheKey, Newtonsoft.Json.JsonConvert.SerializeObject(cacheData));
                    return cacheData.SchemeData;
                }
            }
            else
            {
                // As in GetOssSupplierList, an expired entry is returned only when no response
                // came back; a failed reply yields null.
                if (cacheData != null)
                    return cacheData.SchemeData;
            }
            return null;
        }
        /// <summary>
        /// 获取通话录音
        /// </summary>
        /// <param name="uniqueKey">通话记录的唯一主键</param>
        /// <returns></returns>
        public static ApiResponse<WorkMobilePageResponse<BaseCallRecord>> GetCallRecord(string uniqueKey)
        {
            // Asks for the first page of up to 10 records filtered by uniqueKey; only this page is
            // ever fetched.
            var requestParameters = new { page = 1, pageSize = 10, uniqueKey = uniqueKey };
            NameValueCollection header = new NameValueCollection();
            header.Add("Authorization", $"Bearer {GetToken("DRAVILOR.Crm_Y3CloudToken", "DRAVILOR.CloudWareHouse.WebApi DRAVILOR.Reconciliation.WebApi DRAVILOR.MobileCTI.WebApi DRAVILOR.JQ.WebApi DRAVILOR.RPA.Gateway DRAVILOR.Billing.Api DRAVILOR.Cloud.WebApi DRAVILOR.FanAssistant.WebApi")}");
            // WorkMobileUrl is built once, from a database setting, when the class's static fields
            // are first initialized. If ConfigHelper.Get throws there, the type fails to
            // initialize, and every later use of Y3CloudHelper throws TypeInitializationException.
            var requestUrl = $"{WorkMobileUrl}GetCallRecord";
            string result = HttpHelper.Post(requestUrl, requestParameters, header, 30, "application/json");

            if (string.IsNullOrWhiteSpace(result))
            {
                // Only an empty reply becomes this failure. An HTTP error body is parsed as an
                // envelope below, and a body that is not JSON makes DeserializeObject throw.
                return new ApiResponse<WorkMobilePageResponse<BaseCallRecord>>().Fail("请确认计费云的配置是否正确！如有疑问，请联系技术获取支持！");
            }
            // The body is returned as parsed, so callers must check code and data rather than
            // assume success.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<WorkMobilePageResponse<BaseCallRecord>>>(result);
        }

        /// <summary>
        /// 发起刷新合并录音的请求
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static ApiResponse<string> Preasrtxrec(CreateRecTaskReq request)
        {
            NameValueCollection header = new NameValueCollection();
            // Uses a separate token cache key and the single Ls.Vas.WebApi scope, distinct from
            // the token used by the storage and call-record requests.
            header.Add("Authorization", $"Bearer {GetToken("DRAVILOR.Crm_LsVasWebApi", "Ls.Vas.WebApi")}");
            var requestUrl = $"{VasUrl}txasr/preasrtxrec";
            // The request object is sent as JSON with its uniqueKey and url properties.
            string result = HttpHelper.Post(requestUrl, request, header, 30, "application/json");

            if (string.IsNullOrWhiteSpace(result))
            {
                return new ApiResponse<string>().Fail("请确认计费云的配置是否正确！如有疑问，请联系技术获取支持！");
            }
            // Same handling as GetCallRecord: an empty reply becomes a failure envelope, and
            // anything else is parsed.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<string>>(result);
        }
        /// <summary>
        /// 根据任务id获取识别情况
        /// </summary>
        /// <param name="txasrTaskId"></param>
        /// <returns></returns>
        public static ApiResponse<RecTaskResusltRep> GetPreasrresult(string txasrTaskId)
        {
            NameValueCollection header = new NameValueCollection();
            header.Add("Authorization", $"Bearer {GetToken("DRAVILOR.Crm_LsVasWebApi", "Ls.Vas.WebApi")}");
            // The task id is appended to the path unencoded, and the GET uses HttpHelper.Get's
            // default 10-second timeout.
            var requestUrl = $"{VasUrl}txasr//preasrresult/" + txasrTaskId;
            string result = HttpHelper.Get(requestUrl, header);

            if (string.IsNullOrWhiteSpace(result))
            {
                return new ApiResponse<RecTaskResusltRep>().Fail("请确认计费云的配置是否正确！如有疑问，请联系技术获取支持！");
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<RecTaskResusltRep>>(result);
        }

    }
    #region AuthService数据结构
    /// <summary>
    /// Merges the token endpoint's OAuth fields with the envelope's code and message, so one parse
    /// serves both a token reply and an error reply.
    /// </summary>
    public class Y3CloudToken
    {
        public string access_token { get; set; }
        /// <summary>
        /// Lifetime in seconds; GetToken caches the token for this value minus 180.
        /// </summary>
        public int expires_in { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }

        public int code { get; set; }
        public string message { get; set; }
    }
    #endregion

    #region Oss数据结构
    /// <summary>
    /// Oss供应商存储类型
    /// </summary>
    public class OssSupplierReadAndWrite
    {
        /// <summary>
        /// Lists the schemes a tenant can read from and write to; GetOssSupplierWriteOutput reads
        /// only supportWrite.
        /// </summary>
        public List<OssSupplierOutput> supportRead { get; set; }
        public List<OssSupplierOutput> supportWrite { get; set; }
    }
    /// <summary>
    /// 缓存Oss供应商，读取或者写入的对象的供应商方案
    /// </summary>
    public class CacheOssSupplieReadAndWrite
    {
        public OssSupplierReadAndWrite SupplierReadAndWrite { get; set; }
        /// <summary>
        /// Expiry as Unix seconds, checked by GetOssSupplierList; the cache entry holding it never
        /// expires by itself.
        /// </summary>
        public long SupplierExpiration { get; set; }
    }

    /// <summary>
    /// Oss供应商输出模型
    /// </summary>
    public class OssSupplierOutput
    {
        /// <summary>
        /// Scheme id; the write-scheme id chosen from supportWrite is passed as schemeId to
        /// GetOssSupplieInfo.
        /// </summary>
        public long id { get; set; }
        public string name { get; set; }
        public string supplier { get; set; }
    }

    public class OssSupplierDataOutputV2
    {
        public long id { get; set; }
        public string name { get; set; }
        public string supplier { get; set; }
        public List<TagRecordSdkModelV2> businessList { get; set; }
        /// <summary>
        /// Declared dynamic, so Newtonsoft.Json fills it with a JToken tree and no fixed shape is
        /// enforced.
        /// </summary>
        public dynamic config { get; set; }
    }

    /// <summary>
    /// 方案的业务标签
    /// </summary>
    public class TagRecordSdkModelV2
    {
        public string tag { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// 缓存写入的Oss供应商方案id
    /// </summary>
    public class CacheOssWriteSupplie
    {
        public long WriteSchemeId { get; set; }
        /// <summary>
        /// Unix seconds, checked by GetOssSupplierWriteOutput.
        /// </summary>
        public long SchemeExpiration { get; set; }
    }

    /// <summary>
    /// 缓存Oss供应商的方案数据
    /// </summary>
    public class CacheOssSupplieInfo
    {
        public OssSupplierDataOutputV2 SchemeData { get; set; }
        /// <summary>
        /// Unix seconds, checked by GetOssSupplieInfo.
        /// </summary>
        public long SchemeExpiration { get; set; }
    }
    #endregion

    #region 工作手机数据结构
    /// <summary>
    /// 工作手机接口的一页数据
    /// </summary>
    public class WorkMobilePageResponse<T>
    {
        public long total { get; set; }
        public List<T> list { get; set; }
    }

    /// <summary>
    /// 通话记录
    /// </summary>
    public class BaseCallRecord
    {
        public string uniqueKey { get; set; }
        public string caller { get; set; }
        public string callee { get; set; }
        public string startTime { get; set; }
        /// <summary>
        /// 通话时长(秒)
        /// </summary>
        public int duration { get; set; }
        /// <summary>
        /// 录音地址
        /// </summary>
        public string recordUrl { get; set; }
    }
    #endregion

    #region 转文字数据结构
    /// <summary>
    /// 创建录音转文字任务的请求
    /// </summary>
    public class CreateRecTaskReq
    {
        public string uniqueKey { get; set; }
        /// <summary>
        /// 录音地址
        /// </summary>
        public string url { get; set; }
    }

    /// <summary>
    /// 转文字任务的状态
    /// </summary>
    public class RecTaskResusltRep
    {
        public string taskId { get; set; }
        public int status { get; set; }
        /// <summary>
        /// 识别出的文字
        /// </summary>
        public string result { get; set; }
        public string errorMsg { get; set; }
    }
    #endregion



}
