/*
 * Wraps the process-wide MemoryCache.Default, so every caller in the application shares one set of
 * entries. Every method catches its own exceptions: reads return an empty or default value, and
 * writes or removals fail silently.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Caching;
using System.Web;

namespace TelRecord
{
    public class MemoryCacheHelper
    {
        private static ObjectCache Cache = MemoryCache.Default;

        /// <summary>
        /// 根据键获取配置控件
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetValue(string key)
        {
            try
            {
                object value = Cache.Get(key);
                if (value == null)
                {
                    // A miss and a stored empty string both return empty, so callers cannot tell
                    // them apart.
                    return "";
                }
                else
                    return value.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 根据键获取配置控件
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T GetValue<T>(string key) where T : class
        {
            try
            {
                // A hit is converted to T by a JSON round trip, so the caller gets a separate copy
                // and changing it leaves the cached object untouched.
                object value = Cache.Get(key);
                if (value == null)
                {
                    return default(T);
                }
                else
                    return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// 根据键设置配置控件
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SetValue(string key, object value,int expiration = 120)
        {
            try
            {
                // Expiration is absolute, measured from now. The default 120 means two minutes,
                // and a later Set on the same key replaces both the value and its lifetime.
                CacheItemPolicy cacheItemPolicy = new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTime.Now.AddSeconds(expiration),
                };
                Cache.Set(key, value, cacheItemPolicy);
            }
            catch
            {

            }
        }

        public static void SetObjectValue(string key, object value)
        {
            try
            {
                //控件默认不过期
                CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
                // Such entries remain until removed or evicted under memory pressure, which is why
                // the cloud helpers store their own expiry time inside the value.
                Cache.Set(key, value, cacheItemPolicy);
            }
            catch
            {

            }
        }

        /// <summary>
        /// 根据键移除配置控件
        /// </summary>
        /// <param name="key"></param>
        public static void RemoveCache(string key)
        {
            try
            {
                Cache.Remove(key);
            }
            catch
            {
                // ignored
            }
        }
    }
}
