/*
 * Runs Y3CloudHelper against the Y3CloudStub server on loopback. The fixture starts the server,
 * writes the reconciliation settings and sets the static URLs once for all tests in the class.
 * Tests that point a URL or a setting elsewhere restore it in a finally block, because the
 * helper's statics and the cached settings outlive each test. Unreachable cases use a second port
 * on which nothing was started.
 */
using System;
using System.Linq;
using Xunit;
using Y3CloudStub;

namespace TelRecord.Tests
{
    /// <summary>
    /// Starts the cloud stand-in on a free loopback port and points the settings at it, the rows
    /// first, since Y3CloudHelper's static fields read them.
    /// </summary>
    public class Y3CloudFixture : IDisposable
    {
        /// <summary>
        /// ServerUrl has no trailing slash; the prefix given to Start adds one.
        /// </summary>
        public readonly string ServerUrl = $"http://127.0.0.1:{TestSupport.FreePort()}";
        /// <summary>
        /// No server is started on this port, so calls sent to it fail to connect.
        /// </summary>
        public readonly string ClosedUrl = $"http://127.0.0.1:{TestSupport.FreePort()}";
        private readonly Y3CloudServer server = new Y3CloudServer();

        public Y3CloudFixture()
        {
            server.Start(ServerUrl + "/");
            TestSupport.AddConfig("APP_reconciliation_URL", ServerUrl);
            TestSupport.AddConfig("APP_reconciliation_ID", "crm");
            TestSupport.AddConfig("APP_reconciliation_KEY", "crm-secret");
            Y3CloudHelper.Y3CloudOssApiUrl = ServerUrl;
            Y3CloudHelper.VasUrl = ServerUrl + "/vas/api/";
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    [Collection("shared state")]
    public class Y3CloudTests : IClassFixture<Y3CloudFixture>
    {
        private readonly Y3CloudFixture cloud;

        public Y3CloudTests(Y3CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// Changes a setting as a host does: the row, then its cached copy dropped.
        /// </summary>
        private static void ChangeConfig(string name, string value)
        {
            TestSupport.UpdateConfig(name, value);
            // Settings are cached under this key, so without the removal the helper would keep
            // reading the old value.
            MemoryCacheHelper.RemoveCache("DRAVILOR.Crm_Config_" + name);
        }

        [Fact]
        public void GetToken_SignsInOnceThenServesTheCacheAndLogsAWrongSecret()
        {
            var token = Y3CloudHelper.GetToken("tests:token");

            Assert.False(string.IsNullOrEmpty(token));
            // The second call under the same key must return the same token from the cache without
            // signing in again.
            Assert.Equal(token, Y3CloudHelper.GetToken("tests:token"));
            ChangeConfig("APP_reconciliation_KEY", "wrong-secret");
            try
            {
                Assert.Equal("", Y3CloudHelper.GetToken("tests:wrong-token"));
                Assert.StartsWith("请求计费云获取token返回失败", TestSupport.LastLogRemarks());
                Assert.Contains("invalid_client", TestSupport.LastLogRemarks());
            }
            finally
            {
                // The right secret is restored so that later tests can still sign in.
                ChangeConfig("APP_reconciliation_KEY", "crm-secret");
            }
        }

        [Fact]
        public void GetOssSupplierList_ReturnsTheListsAndTheExpiredCacheWhenUnreachable()
        {
            var lists = new Y3CloudHelper().GetOssSupplierList("1001");

            Assert.Equal(new long[] { 11 }, lists.supportRead.Select(s => s.id));
            Assert.Equal(new[] { "AliyunOss", "TencentCloud" }, lists.supportWrite.Select(s => s.supplier));
            Assert.Null(new Y3CloudHelper().GetOssSupplierList("no-such-tenant"));

            var cached = Newtonsoft.Json.JsonConvert.DeserializeObject<CacheOssSupplieReadAndWrite>(MemoryCacheHelper.GetValue("OSS:SupplieList1001"));
            // The cached lists are kept, but their expiry is moved to a minute ago as Unix
            // seconds. This forces the helper to try the server again.
            cached.SupplierExpiration = DateTimeOffset.Now.AddMinutes(-1).ToUnixTimeSeconds();
            MemoryCacheHelper.SetObjectValue("OSS:SupplieList1001", Newtonsoft.Json.JsonConvert.SerializeObject(cached));
            Y3CloudHelper.Y3CloudOssApiUrl = cloud.ClosedUrl;
            try
            {
                // The server is now unreachable, yet the expired cache still yields both write
                // schemes. The URL is then restored in the finally block.
                Assert.Equal(2, new Y3CloudHelper().GetOssSupplierList("1001").supportWrite.Count);
            }
            finally
            {
                Y3CloudHelper.Y3CloudOssApiUrl = cloud.ServerUrl;
            }
        }

        [Fact]
        public void GetOssSupplierWriteOutput_ReturnsTheTencentCloudWriteScheme()
        {
            var scheme = Y3CloudHelper.GetOssSupplierWriteOutput("1001");

            Assert.Equal(22, scheme.id);
            Assert.Equal("record", scheme.businessList.Single().tag);
            Assert.Equal("crm-records", (string)scheme.config.bucket);
            // Tenant 1002 has no such write scheme, so null is returned.
            Assert.Null(Y3CloudHelper.GetOssSupplierWriteOutput("1002"));
        }

        [Fact]
        public void GetOssSupplieInfo_ReturnsThatSchemesData()
        {
            var scheme = Y3CloudHelper.GetOssSupplieInfo("1001", 11);

            Assert.Equal("AliyunOss", scheme.supplier);
            Assert.Equal("crm-read", (string)scheme.config.bucket);
            Assert.Null(Y3CloudHelper.GetOssSupplieInfo("1001", 99));
        }

        [Fact]
        public void GetCallRecord_ReturnsTheRecordAndFailsWhenUnreachable()
        {
            var reply = Y3CloudHelper.GetCallRecord("call-0002");

            Assert.Equal(ResponseCode.操作成功, reply.code);
            Assert.Equal(1, reply.data.total);
            Assert.Equal("records/call-0002.mp3", reply.data.list.Single().recordUrl);

            var workMobileUrl = Y3CloudHelper.WorkMobileUrl;
            // Only the host changes, to the closed port. The path stays the same, so the failure
            // comes from the connection alone.
            Y3CloudHelper.WorkMobileUrl = cloud.ClosedUrl + "/mobilecti/api-open/Open/";
            try
            {
                var failed = Y3CloudHelper.GetCallRecord("call-0002");
                Assert.Equal(ResponseCode.操作失败, failed.code);
                Assert.StartsWith("请确认计费云的配置是否正确", failed.message);
            }
            finally
            {
                Y3CloudHelper.WorkMobileUrl = workMobileUrl;
            }
        }

        [Fact]
        public void Preasrtxrec_ThenGetPreasrresult_GivesTheTaskAndItsText()
        {
            var task = Y3CloudHelper.Preasrtxrec(new CreateRecTaskReq { uniqueKey = "call-0002", url = "records/call-0002.mp3" });
            var result = Y3CloudHelper.GetPreasrresult(task.data);

            Assert.Equal(ResponseCode.操作成功, task.code);
            Assert.Equal(task.data, result.data.taskId);
            Assert.Equal(2, result.data.status);
            Assert.Equal("我想查询一下上个月的账单。", result.data.result);
            Assert.Equal(400, (int)Y3CloudHelper.Preasrtxrec(new CreateRecTaskReq { uniqueKey = "call-0002", url = "" }).code);
        }
    }
}
