/*
 * Serves HTTP API calls whose path ends in .kcapi by mapping the last two path segments to a
 * service class and a public method, found by reflection. Arguments come from the query string for
 * GET, or from a JSON or form-encoded body for POST. The method is invoked on a new instance and
 * its result is written as UTF-8 text or JSON. Any failure becomes a JSON HttpResult reply with
 * Code 2 and is logged.
 */
using Kingdee.BOS.Http;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace Kingdee.BOS.Schedule.Core
{
    public class ReqHandler : HttpHandlerBase
    {
        /// <summary>
        /// The request path must end with this suffix, and it is cut off the last segment to get
        /// the method name.
        /// </summary>
        internal const string _SUFFIX = ".kcapi";

        protected override void OnProcess(HttpListenerContext ctx)
        {
            ProcessRequest(ctx);
        }

        private void ProcessRequest(HttpListenerContext ctx)
        {
            try
            {
                BOS.Log.Logger.Debug(Resource.SubSystemType.SCHEDULE.ToString(), string.Format("Begin:{0}", ctx.Request.Url.AbsoluteUri));

                string className;
                string methodName;
                // A non-empty message means the path was rejected; throwing it sends the request
                // to the error reply below.
                string exMessage = GetService(ctx.Request.Url.LocalPath, out className, out methodName);
                if (!String.IsNullOrWhiteSpace(exMessage))
                    throw new Exception(exMessage);

                Type type = null;
                MethodInfo method = null;
                try
                {
                    // Type.GetType with only a namespace-qualified name looks in the calling
                    // assembly and mscorlib. An unknown class gives null, so GetMethod throws;
                    // that throw, and an ambiguous overload, are caught and logged here, leaving
                    // method null.
                    type = Type.GetType(className);
                    method = type.GetMethod(methodName);
                }
                catch (Exception t)
                {
                    BOS.Log.Logger.Error(Resource.SubSystemType.SCHEDULE.ToString(), string.Format("ClassName:{0},MethodName:{1}", className, methodName), t);
                }
                if (method == null)
                {
                    throw new Exception("method is not found");
                }


                List<object> param = new List<object>();
                ParameterInfo[] infs = method.GetParameters();

                // These headers are set before arguments are bound, so they also apply to an error
                // reply written after a later failure.
                ctx.Response.ContentType = "application/json";
                ctx.Response.AppendHeader("Access-Control-Allow-Origin", "*");
                if (ctx.Request.HttpMethod.Equals("GET", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only parameters named in the query string are added. A missing name makes
                    // the argument array shorter than the signature, so Invoke throws and the
                    // outer catch reports it.
                    foreach (ParameterInfo p in infs)
                    {
                        LoadParamByQueryString(ctx, param, p);
                    }

                    # region Query 全部当一个字符串数组传入
                    // A one-parameter method with no matching key gets the raw query instead, for
                    // example "?a=1&b=2" becomes "a=1&b=2".
                    if (infs.Length == 1 && param.Count == 0)
                    {
                        param.Add(ctx.Request.Url.Query.TrimStart('?'));
                    }
                    # endregion
                }
                else if (ctx.Request.HttpMethod.Equals("POST", StringComparison.CurrentCultureIgnoreCase))
                {
                    String reqBody = "";
                    // The body is always decoded as UTF-8, whatever charset the request declares.
                    using (StreamReader postReader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    {
                        reqBody = postReader.ReadToEnd();
                    }
                    if (!string.IsNullOrWhiteSpace(reqBody))
                    {
                        // A JSON body is passed whole as one string argument and is not parsed
                        // here.
                        if (ctx.Request.ContentType != null && ctx.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                        {
                            param.Add(reqBody);
                        }
                        else
                        {
                            // Form bodies are split on '&' and '='. A pair whose value contains
                            // '=' splits into more than two parts and is dropped. A repeated key
                            // keeps its last value. Only values are URL-decoded: "id=5&name=a%20b"
                            // gives id "5" and name "a b".
                            string[] str_arr = reqBody.Split('&');
                            Dictionary<string, string> values = new Dictionary<string, string>();
                            for (int i = 0; i < str_arr.Length; i++)
                            {
                                string[] str = str_arr[i].Split('=');
                                if (str.Length == 2)
                                    values[str[0]] = str[1];
                            }
                            foreach (ParameterInfo p in infs)
                            {
                                if (values.ContainsKey(p.Name))
                                    param.Add(ConvertToParam(p, HttpUtility.UrlDecode(values[p.Name], Encoding.UTF8)));
                            }
                        }
                    }
                }
                else
                {
                    // Any other verb throws, which produces the Code 2 error reply.
                    throw new NotImplementedException(ctx.Request.HttpMethod + " is not support!");
                }


                try
                {
                    // Passes a one-element array holding null, so the service class needs a
                    // constructor with one parameter that accepts null.
                    object obj = Activator.CreateInstance(type, new object[1]);
                    object res = method.Invoke(obj, param.ToArray());
                    byte[] buff;
                    // A null result gives an empty body, a string is written as-is, and anything
                    // else is serialized to JSON.
                    if (res == null)
                    {
                        buff = new byte[0];
                    }
                    else if (res is string)
                    {
                        buff = Encoding.UTF8.GetBytes(res.ToString());
                    }
                    else
                    {
                        string content = JsonUtil.Serialize(res, true);
                        buff = Encoding.UTF8.GetBytes(content);
                    }
                    ctx.Response.ContentLength64 = buff.Length;
                    ctx.Response.OutputStream.Write(buff, 0, buff.Length);
                    string resText = res == null ? "" : res.ToString();
                    // A result text over 500 characters is logged as its first 100 characters plus
                    // "...".
                    BOS.Log.Logger.Debug(Resource.SubSystemType.SCHEDULE.ToString(), string.Format("Pass:{0}", resText.Length > 500 ? resText.Substring(0, 100) + "..." : resText));
                }
                catch (HttpListenerException httpex)
                {
                    // Listener write failures are only logged; no error reply is attempted on the
                    // same response.
                    BOS.Log.Logger.Error(Resource.SubSystemType.SCHEDULE.ToString(), string.Format("Fail:{0}，Error Code:{1}", ctx.Request.Url, httpex.ErrorCode), httpex);
                }
                catch (TargetInvocationException ex)
                {
                    // The wrapped exception is rethrown so the error reply carries the service's
                    // own message and stack trace, not the reflection wrapper's.
                    if (ex.InnerException != null)
                    {
                        BOS.Log.Logger.Error(Resource.SubSystemType.SCHEDULE.ToString(), "Reflection Error", ex.InnerException);
                    }
                    BOS.Log.Logger.Error(Resource.SubSystemType.SCHEDULE.ToString(), "Invoke Error", ex);
                    throw ex.InnerException ?? ex;
                }
            }
            catch (Exception ex)
            {
                // The error reply joins message and stack trace into one Message string.
                HttpResult result = new HttpResult()
                {
                    Code = 2,
                    Message = ex.Message + ex.StackTrace
                };
                byte[] buff = Encoding.UTF8.GetBytes(JsonUtil.Serialize(result, true));
                ctx.Response.ContentLength64 = buff.Length;
                ctx.Response.OutputStream.Write(buff, 0, buff.Length);
                BOS.Log.Logger.Error(Resource.SubSystemType.SCHEDULE.ToString(), string.Format("Fail:{0}", ctx.Request.Url), ex);
            }
            // Logged after both the success and the error path, unless writing the error reply
            // itself throws.
            BOS.Log.Logger.Debug(Resource.SubSystemType.SCHEDULE.ToString(), string.Format("End:{0}", ctx.Request.Url.AbsoluteUri));
        }

        /// <summary>
        /// 构造服务类
        /// </summary>
        /// <returns></returns>
        private string GetService(string relPath, out string className, out string methodName)
        {
            // The out values are cleared first, so callers see empty strings when the suffix check
            // fails.
            className = "";
            methodName = "";
            if (!relPath.EndsWith(_SUFFIX))
            {
                return "Invalid api suffix.";
            }
            if (relPath.StartsWith("/"))
            {
                relPath = relPath.Substring(1);
            }
            var path = relPath.Split('/');
            methodName = path[path.Length - 1];
            // LastIndexOf removes only the trailing suffix, so "Run.kcapi" gives method "Run".
            methodName = methodName.Substring(0, methodName.LastIndexOf(_SUFFIX));
            // With a single segment the class defaults to "Common". "/Job/Run.kcapi" resolves to
            // class "Kingdee.BOS.Schedule.Core.Servcies.JobService" and method "Run", and
            // "/Run.kcapi" resolves to CommonService.
            className = path.Length > 1 ? path[path.Length - 2] : "Common";
            className = "Kingdee.BOS.Schedule.Core.Servcies." + className + "Service";
            return "";
        }

        /// <summary>
        /// 以QueryString方式请求服务方法，变量复制
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="param"></param>
        /// <param name="p"></param>
        private void LoadParamByQueryString(HttpListenerContext ctx, List<object> param, ParameterInfo p)
        {
            // The parameter name must match the query key exactly; the comparison is
            // case-sensitive.
            if (ctx.Request.QueryString.AllKeys.Contains(p.Name))
            {
                param.Add(ConvertToParam(p, ctx.Request.QueryString[p.Name]));
            }
        }

        /// <summary>
        /// 通过参数反射，自动转换输入参数对象
        /// </summary>
        /// <param name="p"></param>
        /// <param name="val"></param>
        /// <returns>对象，根据函数中的入参类型对应</returns>
        private object ConvertToParam(ParameterInfo p, string val)
        {
            // Compares by the parameter type's simple name and supports only String, Int64 and
            // Int32. Bad numbers such as "abc" make Parse throw. Any other type throws
            // NotImplementedException. Both end in the error reply.
            if (p.ParameterType.Name == "String")
            {
                return val;
            }
            else if (p.ParameterType.Name == "Int64")
            {
                return long.Parse(val);
            }
            else if (p.ParameterType.Name == "Int32")
            {
                return int.Parse(val);
            }
            throw new NotImplementedException("Not support this type:" + p.ParameterType.Name);
        }

        /// <summary>
        /// 检测Response状态机
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private bool CheckContextStatus(HttpListenerContext ctx)
        {
            var r = false;
            return r;
        }
    }
}
