/*
 * Defines the envelope that API calls return and that remote JSON replies are parsed into: a
 * ResponseCode, a message and a typed data payload. The Susccess and Fail overloads overwrite code
 * and message on the same instance and return it, so they can be chained after construction. The
 * Whether and WhetherTs overloads instead build a fresh instance from a numeric result.
 * TransformStr serializes the whole envelope with Newtonsoft.Json, and HttpResult is a separate
 * plain result holder.
 */
using System;

namespace TelRecord
{
    /// <summary>
    /// 接口响应信息
    /// </summary>
    public class ApiResponse<T> 
    {
        public ApiResponse()
        {
            // A new envelope starts as success with code 0, so a caller that never calls Fail
            // reports success.
            code = ResponseCode.操作成功;
            message = "操作成功";
            // string has no parameterless constructor, so CreateInstance would throw for it; int
            // and long are left at 0. Any other T gets an empty instance, which throws when T
            // lacks a public parameterless constructor. Newtonsoft.Json also runs this constructor
            // when parsing replies, so data holds that empty instance until the JSON's data value
            // replaces it.
            if (typeof(T) != typeof(int) && typeof(T) != typeof(long) && typeof(T) != typeof(string))
            {
                data = Activator.CreateInstance<T>();
            }
        }

        /// <summary>
        /// 返回状态code
        /// </summary>
        public ResponseCode code { get; set; }

        /// <summary>
        /// 返回提示信息
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 返回数据
        /// </summary>
        public T data { get; set; }

        /// <summary>
        /// 响应成功
        /// </summary>
        /// <returns></returns>
        public ApiResponse<T> Susccess()
        {
            code = ResponseCode.操作成功;
            message = "操作成功";
            return this;
        }

        /// <summary>
        /// 响应成功，带有提示
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ApiResponse<T> Susccess(string msg)
        {
            code = ResponseCode.操作成功;
            message = msg;
            return this;
        }

        /// <summary>
        /// 响应成功，带数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ApiResponse<T> Susccess(T data)
        {
            code = ResponseCode.操作成功;
            message = "操作成功";
            this.data = data;
            return this;
        }

        /// <summary>
        /// 响应成功，带有提示、带数据
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public ApiResponse<T> Susccess(string msg, T data)
        {
            code = ResponseCode.操作成功;
            message = msg;
            this.data = data;
            return this;
        }

        /// <summary>
        /// 响应失败
        /// </summary>
        /// <returns></returns>
        public ApiResponse<T> Fail()
        {
            // Fail keeps whatever data is already set; only code and message change.
            code = ResponseCode.操作失败;
            message = "操作失败";
            return this;
        }

        /// <summary>
        /// 响应失败
        /// </summary>
        /// <param name="responseCode"></param>
        /// <returns></returns>
        public ApiResponse<T> Fail(ResponseCode responseCode)
        {
            // The message stays the generic failure text even when a different code is passed.
            code = responseCode;
            message = "操作失败";
            return this;
        }

        /// <summary>
        /// 响应失败，返回信息
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ApiResponse<T> Fail(string msg)
        {
            code = ResponseCode.操作失败;
            message = msg;
            return this;
        }

        /// <summary>
        /// 响应失败，返回信息
        /// </summary>
        /// <param name="responseCode"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ApiResponse<T> Fail(ResponseCode responseCode, string msg)
        {
            code = responseCode;
            message = msg;
            return this;
        }

        /// <summary>
        /// 响应成功，大于等于0则成功
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public ApiResponse<T> Whether(int isSuccess)
        {
            // Returns a new envelope instead of changing this one, so data or a message already
            // set here is not carried over. Zero counts as success: Whether(0) succeeds while
            // WhetherTs(0) fails.
            if (isSuccess >= 0)
            {
                return new ApiResponse<T>().Susccess();
            }
            else
            {
                return new ApiResponse<T>().Fail();
            }
        }

        /// <summary>
        /// 响应成功，大于等于0则成功
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public ApiResponse<T> Whether(long isSuccess)
        {
            if (isSuccess >= 0)
            {
                return new ApiResponse<T>().Susccess();
            }
            else
            {
                return new ApiResponse<T>().Fail();
            }
        }

        /// <summary>
        /// 响应成功，大于0则成功，固定响应内容用
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public ApiResponse<T> WhetherTs(int isSuccess)
        {
            // Stricter than Whether: only a positive count, such as an affected-row count of 1,
            // succeeds; 0 and negatives fail.
            if (isSuccess > 0)
            {
                return new ApiResponse<T>().Susccess();
            }
            else
            {
                return new ApiResponse<T>().Fail();
            }
        }

        /// <summary>
        /// 响应成功，大于0则成功，固定响应内容用
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public ApiResponse<T> WhetherTs(long isSuccess)
        {
            if (isSuccess > 0)
            {
                return new ApiResponse<T>().Susccess();
            }
            else
            {
                return new ApiResponse<T>().Fail();
            }
        }

        /// <summary>
        /// 响应成功，大于0则成功，固定响应内容用
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public ApiResponse<T> WhetherTs(int isSuccess, string error_message)
        {
            // On failure the supplied text replaces the generic message; on success it is ignored.
            if (isSuccess > 0)
            {
                return new ApiResponse<T>().Susccess();
            }
            else
            {
                return new ApiResponse<T>().Fail(error_message);
            }
        }

        /// <summary>
        /// 响应成功，大于0则成功，固定响应内容用
        /// </summary>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public ApiResponse<T> WhetherTs(long isSuccess, string error_message)
        {
            if (isSuccess > 0)
            {
                return new ApiResponse<T>().Susccess();
            }
            else
            {
                return new ApiResponse<T>().Fail(error_message);
            }
        }

        /// <summary>
        /// 序列化成字符串返回
        /// </summary>
        public string TransformStr()
        {
            // Serializes the public properties code, message and data; under Newtonsoft's default
            // enum handling, code is written as its number, 0 or 1.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
    /// <summary>
    /// Plain holder for an HTTP outcome; ErrMessage and Result start empty rather than null.
    /// </summary>
    public class HttpResult
    {
        public bool Successful { get; set; }
        public string ErrMessage { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
    }

    /// <summary>
    /// 返回状态码
    /// </summary>
    public enum ResponseCode
    {
        /// <summary>
        /// Only 0 means success. 操作失败 takes 1 implicitly, and Fail(ResponseCode) accepts any value,
        /// so callers should check for 操作成功 rather than for 操作失败.
        /// </summary>
        操作成功 = 0,
        操作失败
    }
}
