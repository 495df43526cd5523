/*
 * Records log entries in the WebLog database table through FreeSql and falls back to a daily text
 * file when the insert fails. The overloads that take no user or a numeric user id funnel into the
 * string version. WriteTxt swallows its own errors, so neither path throws to the caller.
 */
using FreeSql.DataAnnotations;
using System;
using System.IO;

namespace TelRecord
{
    public static class LogHelper
    {
        /// <summary>
        /// 写入数据库日志
        /// </summary>
        /// <param name="type"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static void Write(WebLogType type, string content)
        {
            // An empty string marks an entry with no user.
            Write(type, "", content);
        }

        /// <summary>
        /// 写入数据库日志
        /// </summary>
        /// <param name="type"></param>
        /// <param name="userId"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static void Write(WebLogType type, long userId, string content)
        {
            Write(type, userId.ToString(), content);
        }

        /// <summary>
        /// 写入数据库日志
        /// </summary>
        /// <param name="type"></param>
        /// <param name="userId"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static void Write(WebLogType type, string userId, string content)
        {
            try
            {
                WebLog webLog = new WebLog
                {
                    Type = (int)type,
                    Remarks = content,
                    UserID = userId,
                    ChangeDate = DateTime.Now
                };
                SqlContext.Fsql.Insert(webLog).ExecuteAffrows();
                
            }
            catch (Exception ex)
            {
                // On any failure, the exception text, not the original content, is what reaches
                // the text file.
                WriteTxt(ex.ToString());
            }
        }

        /// <summary>
        /// 记录日志到txt
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static void WriteTxt(string content)
        {
            try
            {
                // The Log folder is relative to the process's current directory, not to the
                // executable's location.
                if (!Directory.Exists("Log"))
                {
                    Directory.CreateDirectory("Log");
                }
                // One file per local calendar day, named from the yyyy-MM-dd pattern.
                string path = DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                path = Path.Combine("Log", path);
                FileStream fs;
                if (File.Exists(path))
                {
                    fs = new FileStream(path, FileMode.Append, FileAccess.Write);
                }
                else
                {
                    fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                }
                StreamWriter sw = new StreamWriter(fs);
                // Each line starts with a timestamp whose time part uses dashes instead of colons,
                // followed by the separator and the content.
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + "   ---   " + content);
                //清空缓冲区
                sw.Close();
                //关闭流
                fs.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// 日志表
    /// </summary>
    public class WebLog
    {
        /// <summary>
        /// Identity primary key assigned by the database on insert; the code leaves it at 0.
        /// </summary>
        [Column(IsIdentity = true, IsPrimary = true)]
        public int Id { get; set; }
        /// <summary>
        /// Holds the WebLogType value as an int: 运行时错误 is 0, 请求日志 is 1.
        /// </summary>
        public int Type { get; set; }
        public string Remarks { get; set; }
        public string UserID { get; set; }
        public DateTime ChangeDate { get; set; }
    }

    /// <summary>
    /// 日志类型
    /// </summary>
    public enum WebLogType
    {
        运行时错误,
        请求日志
    }
}
