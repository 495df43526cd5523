/*
 * Checks the core helpers against the shared database and cache. These are settings reads with and
 * without expiry, log rows and the daily text log, the memory cache, and ApiResponse's success
 * rules and JSON form. Each test writes its own config names, log texts and cache keys, so tests
 * do not read one another's rows.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace TelRecord.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another. This keeps these tests from
    /// running alongside Y3CloudTests, which changes settings and cache entries in the same store.
    /// </summary>
    [Collection("shared state")]
    public class CoreTests
    {
        [Fact]
        public void ConfigGet_ReadsTheRowFallsBackToTheDefaultCachesAndThrowsOnAMissingRow()
        {
            TestSupport.AddConfig("CoreGet", "first", "default");
            TestSupport.AddConfig("CoreBlank", " ", "default");

            Assert.Equal("first", ConfigHelper.Get("CoreGet"));
            // A value of a single space counts as blank, so the row's default value is returned
            // instead.
            Assert.Equal("default", ConfigHelper.Get("CoreBlank"));
            TestSupport.UpdateConfig("CoreGet", "second");
            // The row now holds "second", but the earlier read is still served from the cache.
            Assert.Equal("first", ConfigHelper.Get("CoreGet"));
            // Assert.Throws matches the exact type, so a missing row must raise a plain Exception
            // and not a subclass.
            Assert.Throws<Exception>(() => ConfigHelper.Get("CoreMissing"));
        }

        [Fact]
        public void ConfigGetExpiration_CachesForTheSecondsGivenAndNoLonger()
        {
            TestSupport.AddConfig("CoreExpiring", "first");

            Assert.Equal("first", ConfigHelper.GetExpiration("CoreExpiring", 2));
            TestSupport.UpdateConfig("CoreExpiring", "second");
            Assert.Equal("first", ConfigHelper.GetExpiration("CoreExpiring", 2));
            // 2200 ms passes the 2-second lifetime with a 200 ms margin, so the next read goes
            // back to the row.
            Thread.Sleep(2200);
            Assert.Equal("second", ConfigHelper.GetExpiration("CoreExpiring", 2));
        }

        [Fact]
        public void LogWrite_AddsAWebLogRowWithItsTypeUserAndText()
        {
            LogHelper.Write(WebLogType.请求日志, 42L, "core log with user");
            LogHelper.Write(WebLogType.运行时错误, "core log without user");

            var withUser = SqlContext.Fsql.Select<WebLog>().Where(it => it.Remarks == "core log with user").First();
            var withoutUser = SqlContext.Fsql.Select<WebLog>().Where(it => it.Remarks == "core log without user").First();
            Assert.Equal((int)WebLogType.请求日志, withUser.Type);
            // The numeric user id is stored as the text "42". The overload without a user stores
            // an empty string, not null.
            Assert.Equal("42", withUser.UserID);
            Assert.Equal((int)WebLogType.运行时错误, withoutUser.Type);
            Assert.Equal("", withoutUser.UserID);
        }

        [Fact]
        public void LogWriteTxt_AppendsTheLineToTodaysFileInLog()
        {
            // The Guid makes the line unique, so text left in the same day's file by an earlier
            // run cannot satisfy the assertion.
            var line = "core text line " + Guid.NewGuid();

            LogHelper.WriteTxt(line);

            // The path is relative to the current directory: Log/ followed by the local date as
            // yyyy-MM-dd and ".log".
            Assert.Contains(line, File.ReadAllText(Path.Combine("Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
        }

        [Fact]
        public void MemoryCache_SetsGetsExpiresRemovesAndHandsOutCopies()
        {
            MemoryCacheHelper.SetValue("core:short", "value", 1);
            MemoryCacheHelper.SetObjectValue("core:object", new PubConfig { ConfigName = "cached" });

            Assert.Equal("value", MemoryCacheHelper.GetValue("core:short"));
            var copy = MemoryCacheHelper.GetValue<PubConfig>("core:object");
            copy.ConfigName = "changed";
            // GetValue<T> hands out a copy, so renaming the copy leaves the cached object's name
            // unchanged.
            Assert.Equal("cached", MemoryCacheHelper.GetValue<PubConfig>("core:object").ConfigName);
            MemoryCacheHelper.RemoveCache("core:object");
            Assert.Null(MemoryCacheHelper.GetValue<PubConfig>("core:object"));
            Thread.Sleep(1200);
            // After the 1-second expiry, the string getter returns an empty string rather than
            // null.
            Assert.Equal("", MemoryCacheHelper.GetValue("core:short"));
        }

        [Fact]
        public void ApiResponse_WhetherSucceedsFromZeroWhetherTsAboveZero()
        {
            var response = new ApiResponse<string>();

            // Whether succeeds only on 0, and -1 fails for both the int and the long overload.
            // WhetherTs succeeds only above zero, so 0 fails and a given message replaces the
            // default one.
            Assert.Equal(ResponseCode.操作成功, response.Whether(0).code);
            Assert.Equal(ResponseCode.操作失败, response.Whether(-1).code);
            Assert.Equal(ResponseCode.操作失败, response.Whether(-1L).code);
            Assert.Equal(ResponseCode.操作失败, response.WhetherTs(0).code);
            Assert.Equal("refused", response.WhetherTs(-1, "refused").message);
            // TransformStr writes the fields in the order code, message, data, with no spaces.
            Assert.Equal("{\"code\":0,\"message\":\"ok\",\"data\":\"x\"}", response.Susccess("ok", "x").TransformStr());
        }
    }
}
