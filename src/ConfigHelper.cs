/*
 * Reads named settings from the PubConfig table through the FreeSql context and keeps them in the
 * process memory cache, so repeated lookups skip the database. Both methods share one cache key
 * per setting, so whichever call fills the entry first decides how long it lives for both.
 */
using System;

namespace TelRecord
{
    public class ConfigHelper
    {
        public static string Get(string key)
        {
            string value = "";
            string cacheKey = $"DRAVILOR.Crm_Config_{key}";
            value = MemoryCacheHelper.GetValue(cacheKey);
            // A blank cached value counts as a miss, so a setting whose stored value is blank is
            // queried again on every call.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            else
            {
                var config = SqlContext.Fsql.Select<PubConfig>().Where(it => it.ConfigName == key).First();
                if (config != null)
                {
                    // A blank ConfigValue falls back to DefaultValue, which is cached and returned
                    // as it is.
                    value = string.IsNullOrWhiteSpace(config.ConfigValue) ? config.DefaultValue : config.ConfigValue;
                    //配置到缓存中一天的时间没去数据库中进行更新
                    MemoryCacheHelper.SetValue(cacheKey, value, 86400);
                }
                else
                {
                    // Reached whenever First finds no row with this ConfigName, not only when the
                    // connection fails, so an unknown key throws instead of returning empty.
                    throw new Exception("数据库连接失败");
                }
                return value;
            }
        }
        public static string GetExpiration(string key, int expiration)
        {
            string value = "";
            string cacheKey = $"DRAVILOR.Crm_Config_{key}";
            value = MemoryCacheHelper.GetValue(cacheKey);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            else
            {
                var config = SqlContext.Fsql.Select<PubConfig>().Where(it => it.ConfigName == key).First();
                if (config != null)
                {
                    value = string.IsNullOrWhiteSpace(config.ConfigValue) ? config.DefaultValue : config.ConfigValue;
                    //配置到缓存中expiration个秒没去数据库中进行更新
                    MemoryCacheHelper.SetValue(cacheKey, value, expiration);
                }
                else
                {
                    throw new Exception("数据库连接失败");
                }
                return value;
            }
        }
    }

    /// <summary>
    /// 配置表
    /// </summary>
    public class PubConfig
    {
        public string ConfigName { get; set; }
        public string ConfigValue { get; set; }
        public string DefaultValue { get; set; }
    }
}
