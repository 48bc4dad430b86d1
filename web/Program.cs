// The start: POST /{Class}/{Method} with the request JSON as body calls the public method
// NewMem.BLL.{Class}.{Method} and answers its JSON string as application/json.
//
// Sign-in is a stand-in, not the original system: the caller is simply read from request headers,
// and nothing (password, token, signature) is checked.
//   X-Company-Code  the caller's company
//   X-Staff-Id      a staff user of that company, found in the platform's staff list (SyncFrom.GetLoginUsers)
//   X-Member-Id     a member, loaded from the Member table; it must belong to X-Company-Code
//   X-Session-Key   the H5 session key; without X-Member-Id, the H5 member is the one in that session
//   X-Open-Id       the WeChat sign-in stand-in (the real one is WeChat's page authorisation): when the
//                   session is empty, the company's member with this OpenId, else a visitor (member Id 0)
//                   whose staff (KFId) is X-Staff-Id, is signed in and written to the session
// A method that needs what the headers don't give answers 401.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewMem.Cache;
using NewMem.DAL;
using NewMem.Model;
using NewMem.Sync;
using NewMem.utility;
using MemberInfo = NewMem.Model.MemberInfo;

namespace NewMem.Web
{
    /// <summary>
    /// 启动: 按路由反射调用业务逻辑层
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Only public classes in this namespace, from the assembly holding NewMem.BLL.Member, can
        /// be reached by route.
        /// </summary>
        private const string BllNamespace = "NewMem.BLL";
        private static readonly Assembly bllAssembly = typeof(NewMem.BLL.Member).Assembly;
        /// <summary>
        /// Main sets this before any request is served. Handle uses it only for unexpected
        /// failures.
        /// </summary>
        private static ILogger logger;

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // A --urls argument, like the one the test fixture passes, takes precedence; otherwise
            // a local default address is used.
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            logger = app.Logger;
            // Every call is a POST to /{cls}/{method}. Other verbs and path shapes are not mapped.
            app.MapPost("/{cls}/{method}", (HttpContext context, string cls, string method) => Handle(context, cls, method));
            app.Run();
        }

        /// <summary>
        /// 处理一次调用
        /// </summary>
        private static async Task<IResult> Handle(HttpContext context, string cls, string method)
        {
            // A missing class or method answers 404 before the body is read.
            Type type = FindClass(cls);
            List<MethodInfo> methods = type == null ? new List<MethodInfo>() : FindMethods(type, method);
            if (methods.Count == 0)
                return Message(404, StatusEnum.不存在, "not found: " + cls + "/" + method);

            JObject body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                    text = await reader.ReadToEndAsync();
                // A body that is malformed or is not an object (for example an array) throws a
                // JsonException here and answers 400.
                body = ParseBody(text);
            }
            catch (JsonException ex)
            {
                return Message(400, StatusEnum.参数错误, "the body is not a JSON object: " + ex.Message);
            }

            // Caller reads headers lazily, so a method whose parameters need no sign-in works
            // without any headers.
            var caller = new Caller(context.Request.Headers);
            try
            {
                // The method overload is chosen first, then a constructor, both from the same body
                // and caller. Every call runs on a new BLL instance.
                MethodInfo chosen = ChooseOverload(methods, body, caller, out object[] args);
                ConstructorInfo ctor = ChooseOverload(type.GetConstructors(), body, caller, out object[] ctorArgs);
                object result = chosen.Invoke(ctor.Invoke(ctorArgs), args);
                // A void method answers 204 with an empty body.
                if (chosen.ReturnType == typeof(void))
                    return Results.NoContent();
                // A string result is sent unchanged as the response body. A JToken is written
                // compactly, and anything else is serialized by Json.NET.
                string json = result is string s ? s
                    : result is JToken token ? token.ToString(Formatting.None)
                    : JsonConvert.SerializeObject(result);
                return Results.Content(json, "application/json", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Invoking through reflection wraps what the method throws in
                // TargetInvocationException. Unwrapping reaches the original exception, so a
                // CallException raised inside the call keeps its own status.
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                if (ex is CallException call)
                    return Message(call.Status, call.ResponseId, call.Message);
                // Any other exception is logged with class and method, and its message is returned
                // with 500.
                logger.LogError(ex, "{Class}/{Method} failed", cls, method);
                return Message(500, StatusEnum.程序出错, ex.Message);
            }
        }

        /// <summary>
        /// 公开的业务类 NewMem.BLL.{name}(不分大小写)
        /// </summary>
        private static Type FindClass(string name)
        {
            // The class name is matched without regard to case; if two names differ only in case,
            // the first found wins.
            return bllAssembly.GetExportedTypes().FirstOrDefault(t => t.Namespace == BllNamespace
                && t.IsClass && !t.IsAbstract && !t.IsNested && !t.IsGenericTypeDefinition
                && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 类的公开实例方法中名为 name 的(不分大小写),参数多的在前,一样多时可选参数少的在前
        /// </summary>
        private static List<MethodInfo> FindMethods(Type type, string name)
        {
            // Example: with overloads of three parameters, two parameters, and two parameters one
            // of them defaulted, they are tried in that order. The call most fully described by
            // the body wins.
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && !m.ContainsGenericParameters && m.DeclaringType != typeof(object)
                    && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.GetParameters().Length)
                .ThenBy(m => m.GetParameters().Count(p => p.HasDefaultValue))
                .ToList();
        }

        /// <summary>
        /// 取第一个参数都能绑定的重载;都不能时,有缺登录的报401,否则报第一个的错
        /// </summary>
        private static T ChooseOverload<T>(IEnumerable<T> overloads, JObject body, Caller caller, out object[] args) where T : MethodBase
        {
            // The first overload whose parameters all bind wins. The first failure is kept, except
            // that a 401 replaces an earlier non-401. If one overload lacks a field (400) and
            // another lacks sign-in (401), the caller sees 401. With no overloads at all, the
            // result is 404.
            CallException failure = null;
            foreach (T m in overloads)
            {
                try
                {
                    // Any CallException from binding, including a conversion error, abandons this
                    // overload. Other exceptions, such as a failing platform lookup, escape to
                    // Handle and answer 500.
                    args = m.GetParameters().Select(p => BindParameter(p, body, caller)).ToArray();
                    return m;
                }
                catch (CallException ex)
                {
                    if (failure == null || (ex.Status == 401 && failure.Status != 401))
                        failure = ex;
                }
            }
            throw failure ?? new CallException(404, StatusEnum.不存在, "no public constructor");
        }

        /// <summary>
        /// 按类型和名称绑定一个参数
        /// </summary>
        private static object BindParameter(ParameterInfo p, JObject body, Caller caller)
        {
            Type type = p.ParameterType;
            string name = p.Name;
            // Rules apply in this order: by type, then reserved string names, then a body field of
            // the same name, then a class built from the whole body, then the default value. A
            // string parameter named key therefore gets the session key even when the body has a
            // "key" field.
            if (type == typeof(UserInfo))
                return caller.User;
            if (type == typeof(MemberInfo))
                return caller.Member;
            if (type == typeof(JObject))
                return body;
            if (type == typeof(string) && (name == "comCode" || name == "companyCode"))
                return caller.CompanyCode;
            if (type == typeof(string) && (name == "key" || name == "redisKey" || name == "cookieKey"))
                return caller.SessionKey;

            // Body field names are matched without regard to case, like class and method names.
            JToken field = body.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (field != null)
                return Convert(field, type, name);
            // 类类型(如 ImMsgRecordInfo)取整个请求体,须请求体为空或含该类的属性
            if (type.IsClass && type != typeof(string) && !type.IsAbstract && !typeof(IEnumerable).IsAssignableFrom(type)
                && (!body.HasValues || body.Properties().Any(f => type.GetProperty(f.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null)))
                return Convert(body, type, name);
            // Reached only when no field names the parameter and the whole body can't stand for
            // it.
            if (p.HasDefaultValue)
                return p.DefaultValue;
            // This 400 lets ChooseOverload try the next overload.
            throw new CallException(400, StatusEnum.缺少参数, "missing parameter: " + name);
        }

        private static object Convert(JToken token, Type type, string name)
        {
            try
            {
                // Json.NET does the conversion. Any failure becomes a 400 naming the parameter,
                // which also counts as a failed overload.
                return token.ToObject(type);
            }
            catch (Exception ex)
            {
                throw new CallException(400, StatusEnum.参数错误, "bad parameter " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// 请求体,空的算 {};日期样的字符串保持原样
        /// </summary>
        private static JObject ParseBody(string text)
        {
            // An empty or blank body counts as {}, so a method without parameters needs no body.
            if (string.IsNullOrWhiteSpace(text))
                return new JObject();
            // With DateParseHandling.None, a date-like value bound to a string parameter keeps its
            // original text rather than being reformatted as a date.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static IResult Message(int status, StatusEnum responseId, string message)
        {
            // Errors use the same ResponseId and Message shape as the BLL results the tests read.
            var json = new JObject { { "ResponseId", (int)responseId }, { "Message", message } };
            return Results.Content(json.ToString(Formatting.None), "application/json", Encoding.UTF8, status);
        }
    }

    /// <summary>
    /// 调用者(登录的替身): 从请求头读出公司、店员、会员和H5会话key,用到时才查
    /// </summary>
    internal class Caller
    {
        /// <summary>
        /// A Caller lives for one request, so cached staff and member never carry over to another
        /// request.
        /// </summary>
        private readonly IHeaderDictionary headers;
        /// <summary>
        /// Once loaded, the staff and member are kept, so several parameters needing them cost one
        /// lookup.
        /// </summary>
        private UserInfo user;
        private MemberInfo member;

        public Caller(IHeaderDictionary headers)
        {
            this.headers = headers;
        }

        /// <summary>
        /// 公司编码 X-Company-Code
        /// </summary>
        public string CompanyCode => Header("X-Company-Code") ?? throw Unauthorized("no X-Company-Code");

        /// <summary>
        /// H5会话key X-Session-Key
        /// </summary>
        public string SessionKey => Header("X-Session-Key") ?? throw Unauthorized("no X-Session-Key");

        /// <summary>
        /// 登录的店员: X-Staff-Id 在平台的店员列表里
        /// </summary>
        public UserInfo User => user ??= LoadUser();

        /// <summary>
        /// 登录的会员: X-Member-Id,或H5会话里的会员,须属于 X-Company-Code
        /// </summary>
        public MemberInfo Member => member ??= LoadMember();

        private UserInfo LoadUser()
        {
            // The company header is checked first. The staff id is then compared as text with the
            // Id of each entry in the platform's list, and a null list also ends in 401.
            string companyCode = CompanyCode;
            string staffId = Header("X-Staff-Id") ?? throw Unauthorized("no X-Staff-Id");
            JArray users = SyncFrom.GetLoginUsers(companyCode);
            JObject u = users?.OfType<JObject>().FirstOrDefault(x => x.Value<string>("Id") == staffId);
            if (u == null)
                throw Unauthorized("staff " + staffId + " not found in company " + companyCode);
            return new UserInfo
            {
                Id = u.Value<int>("Id"),
                CompanyCode = companyCode,
                Real = u.Value<string>("Real"),
                BranchId = u.Value<int?>("BranchId") ?? 0,
                BranchName = u.Value<string>("BranchName"),
                IsBranch = u.Value<int?>("IsBranch") ?? 0
            };
        }

        private MemberInfo LoadMember()
        {
            string companyCode = CompanyCode;
            // X-Member-Id takes precedence over the session. A non-numeric id answers 401 without
            // a database lookup.
            string id = Header("X-Member-Id");
            if (id == null)
                return LoadSession(companyCode);
            MemberInfo m = int.TryParse(id, out int memberId)
                ? DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId.ToString())
                : null;
            if (m == null || m.CompanyCode != companyCode)
                throw Unauthorized("member " + id + " not found in company " + companyCode);
            return m;
        }

        private MemberInfo LoadSession(string companyCode)
        {
            // The session member is used first, with the OpenId sign-in as fallback. Either one
            // must belong to the header's company, so a session of another company answers 401.
            MemberInfo m = RedisForH5User.GetH5UserFromRedis(SessionKey) ?? SignInWithOpenId(companyCode);
            if (m == null || m.CompanyCode != companyCode)
                throw Unauthorized("no H5 member of company " + companyCode);
            return m;
        }

        /// <summary>
        /// 微信网页授权登录的替身: X-Open-Id 不做校验;公司里有该OpenId的会员即登录,否则为访客,
        /// X-Staff-Id 的店员(带访客来的链接)为其客服;写入H5会话
        /// </summary>
        private MemberInfo SignInWithOpenId(string companyCode)
        {
            string openId = Header("X-Open-Id");
            // Without an OpenId, null goes back and LoadSession answers 401.
            if (openId == null)
                return null;
            var condition = new SearchCondition();
            condition.AddCondition("CompanyCode", companyCode, OperateType.Equal);
            condition.AddCondition("OpenId", openId, OperateType.Equal);
            // A company member with this OpenId signs in as itself. Otherwise an unsaved visitor
            // with Id 0 is built.
            MemberInfo m = DALFactory<NewMem.DAL.Member>.Instance.FindByCondition(condition.ConditionStr)
                ?? new MemberInfo { Id = 0, CompanyCode = companyCode, OpenId = openId };
            // Only a visitor gets KF fields, and only when a staff header is present. Reading User
            // then loads that staff, and a staff not in the list fails the whole sign-in with 401.
            if (m.Id == 0 && Header("X-Staff-Id") != null)
            {
                m.KFId = User.Id;
                m.KFName = User.Real;
            }
            // Stored under the session key, so later calls with that key find the member without
            // X-Open-Id.
            RedisForH5User.SetH5UserFromRedis(SessionKey, m);
            return m;
        }

        private string Header(string name)
        {
            // A missing header and a blank one both become null, and surrounding spaces are
            // trimmed.
            string value = headers[name];
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static CallException Unauthorized(string message)
        {
            // Every sign-in failure shares status 401 and ResponseId 错误, and only the message
            // differs.
            return new CallException(401, StatusEnum.错误, "not signed in: " + message);
        }
    }

    /// <summary>
    /// 调用不成立(404/400/401),带HTTP状态和ResponseId
    /// </summary>
    internal class CallException : Exception
    {
        /// <summary>
        /// Handle turns Status into the HTTP status and ResponseId into the JSON field of that
        /// name.
        /// </summary>
        public int Status { get; }
        public StatusEnum ResponseId { get; }

        public CallException(int status, StatusEnum responseId, string message) : base(message)
        {
            Status = status;
            ResponseId = responseId;
        }
    }
}
