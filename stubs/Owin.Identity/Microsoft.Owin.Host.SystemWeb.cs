// Stand-in for the Microsoft.Owin.Host.SystemWeb package: OwinHttpModule runs the OWIN Startup inside System.Web
// (register it under system.web/httpModules and system.webServer/modules), one IOwinContext per request over the
// HttpContext, and HttpContext(Base).GetOwinContext().
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Builds the pipeline once from the startup class (appSetting owin:AppStartup, else the assembly's
    /// OwinStartupAttribute) and runs it at AuthenticateRequest. A request that reaches the end of the pipeline
    /// goes on to System.Web's handler (Web API) and the rest of the pipeline runs at EndRequest; a request
    /// a middleware answers ends there.
    /// </summary>
    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly object buildLock = new object();
        private static Func<IOwinContext, Func<Task>, Task> pipeline;
        private const string RunKey = "owin.Host.SystemWeb.Run";

        public void Init(HttpApplication context)
        {
            EnsurePipeline();
            // Every middleware runs at AuthenticateRequest in this stub, unlike
            // Microsoft.Owin.Host.SystemWeb, which runs middleware that has no stage marker at
            // PreHandlerExecute.
            context.AuthenticateRequest += OnAuthenticateRequest;
            context.EndRequest += OnEndRequest;
        }

        public void Dispose()
        {
        }

        private static void EnsurePipeline()
        {
            lock (buildLock)
            {
                if (pipeline != null)
                {
                    return;
                }
                Type startupType = FindStartupType();
                var builder = new AppBuilder();
                object startup = Activator.CreateInstance(startupType);
                MethodInfo configuration = startupType.GetMethod("Configuration", new[] { typeof(IAppBuilder) });
                if (configuration == null)
                {
                    throw new EntryPointNotFoundException(startupType.FullName + " has no Configuration(IAppBuilder) method");
                }
                configuration.Invoke(startup, new object[] { builder });
                pipeline = builder.Build();
            }
        }

        private static Type FindStartupType()
        {
            string name = ConfigurationManager.AppSettings["owin:AppStartup"];
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (!String.IsNullOrEmpty(name))
            {
                foreach (Assembly assembly in assemblies)
                {
                    Type type = assembly.GetType(name, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                throw new TypeLoadException("owin:AppStartup names an unknown type: " + name);
            }
            foreach (Assembly assembly in assemblies)
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                var attribute = (OwinStartupAttribute)Attribute.GetCustomAttribute(assembly, typeof(OwinStartupAttribute));
                if (attribute != null)
                {
                    return attribute.StartupType;
                }
            }
            // With no appSetting and no attribute this stub throws, where the library still looks
            // for a class named Startup by convention before it fails.
            throw new EntryPointNotFoundException("No assembly names an OwinStartup class");
        }

        private class Run
        {
            public TaskCompletionSource<object> RequestEnd = new TaskCompletionSource<object>();
            public Task Pipeline;
        }

        private static void OnAuthenticateRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            HttpContextBase httpContext = new HttpContextWrapper(application.Context);
            IOwinContext owinContext = httpContext.GetOwinContext();
            var run = new Run();
            var reachedEnd = new TaskCompletionSource<bool>();
            httpContext.Items[RunKey] = run;

            // Without the request's synchronization context, awaits inside the middleware cannot wait for this
            // blocked thread.
            SynchronizationContext saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                run.Pipeline = pipeline(owinContext, () =>
                {
                    reachedEnd.TrySetResult(true);
                    return run.RequestEnd.Task;
                });
                Task.WaitAny(run.Pipeline, reachedEnd.Task);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
            if (!reachedEnd.Task.IsCompleted)
            {
                // Answered by a middleware (or failed): rethrow a failure, else end the request here.
                run.Pipeline.GetAwaiter().GetResult();
                application.CompleteRequest();
            }
        }

        private static void OnEndRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            var run = application.Context.Items[RunKey] as Run;
            if (run == null || run.Pipeline == null)
            {
                return;
            }
            application.Context.Items.Remove(RunKey);
            run.RequestEnd.TrySetResult(null);
            try
            {
                run.Pipeline.Wait();
            }
            catch (AggregateException)
            {
                // The response is sent already; a middleware's failure after the handler ran has nowhere to go.
            }
        }
    }

    internal sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> middlewares = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var handler = middleware as Func<IOwinContext, Func<Task>, Task>;
            if (handler == null)
            {
                // Only this delegate form is accepted here; the library's AppBuilder also takes
                // OwinMiddleware types and other delegate shapes, which this stub refuses with
                // NotSupportedException.
                throw new NotSupportedException("Middleware must be a Func<IOwinContext, Func<Task>, Task>");
            }
            middlewares.Add(handler);
            return this;
        }

        public Func<IOwinContext, Func<Task>, Task> Build()
        {
            var list = middlewares.ToArray();
            return (context, end) => Invoke(list, 0, context, end);
        }

        private static Task Invoke(Func<IOwinContext, Func<Task>, Task>[] list, int index, IOwinContext context, Func<Task> end)
        {
            if (index == list.Length)
            {
                return end();
            }
            return list[index](context, () => Invoke(list, index + 1, context, end));
        }
    }

    internal sealed class SystemWebOwinContext : IOwinContext
    {
        /// <summary>
        /// The environment here starts empty and holds only what Set stores; the library's context
        /// wraps the full OWIN environment, with the owin.* request and response keys.
        /// </summary>
        private readonly IDictionary<string, object> environment = new Dictionary<string, object>();

        public SystemWebOwinContext(HttpContextBase httpContext)
        {
            Request = new SystemWebOwinRequest(this, httpContext);
            Response = new SystemWebOwinResponse(httpContext.Response);
        }

        public IOwinRequest Request { get; private set; }
        public IOwinResponse Response { get; private set; }

        public T Get<T>(string key)
        {
            object value;
            return environment.TryGetValue(key, out value) ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            environment[key] = value;
            return this;
        }
    }

    internal sealed class SystemWebOwinRequest : IOwinRequest
    {
        private const string FormKey = "Microsoft.Owin.Form#collection";
        private readonly HttpContextBase httpContext;

        public SystemWebOwinRequest(IOwinContext context, HttpContextBase httpContext)
        {
            Context = context;
            this.httpContext = httpContext;
            Headers = new NameValueHeaders(httpContext.Request.Headers);
        }

        public IOwinContext Context { get; private set; }
        public string Method { get { return httpContext.Request.HttpMethod; } }

        public PathString Path
        {
            get
            {
                // "~/api/v1/auth" -> "/api/v1/auth": the path below the application's root.
                return new PathString(httpContext.Request.AppRelativeCurrentExecutionFilePath.Substring(1) + httpContext.Request.PathInfo);
            }
        }

        public bool IsSecure { get { return httpContext.Request.IsSecureConnection; } }
        public IHeaderDictionary Headers { get; private set; }

        public IPrincipal User
        {
            get { return httpContext.User; }
            set
            {
                httpContext.User = value;
                Thread.CurrentPrincipal = value;
            }
        }

        /// <summary>
        /// The url-encoded form of the body, read once and kept in the context. Read from the body itself, as OWIN
        /// does, not through HttpRequest.Form, whose request validation refuses values such as "&lt;S...".
        /// </summary>
        public Task<IFormCollection> ReadFormAsync()
        {
            var form = Context.Get<IFormCollection>(FormKey);
            if (form == null)
            {
                Stream body = httpContext.Request.InputStream;
                if (body.CanSeek)
                {
                    body.Position = 0;
                }
                using (var reader = new StreamReader(body, Encoding.UTF8, true, 4096, true))
                {
                    form = new NameValueForm(HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8));
                }
                Context.Set(FormKey, form);
            }
            return Task.FromResult(form);
        }
    }

    internal sealed class SystemWebOwinResponse : IOwinResponse
    {
        private readonly HttpResponseBase response;

        public SystemWebOwinResponse(HttpResponseBase response)
        {
            this.response = response;
            Headers = new ResponseHeaders(response);
        }

        public int StatusCode { get { return response.StatusCode; } set { response.StatusCode = value; } }
        public string ContentType { get { return response.ContentType; } set { response.ContentType = value; } }
        public IHeaderDictionary Headers { get; private set; }

        public Task WriteAsync(string text)
        {
            response.Write(text);
            return Task.FromResult(0);
        }
    }

    internal sealed class NameValueHeaders : IHeaderDictionary
    {
        private readonly NameValueCollection values;

        public NameValueHeaders(NameValueCollection values)
        {
            this.values = values;
        }

        public string this[string key]
        {
            get { return Get(key); }
            set { throw new NotSupportedException("Request headers are read-only"); }
        }

        public string Get(string key)
        {
            return values[key];
        }
    }

    /// <summary>Written headers of the response; System.Web sends them, reading back is by the written value.</summary>
    internal sealed class ResponseHeaders : IHeaderDictionary
    {
        private readonly HttpResponseBase response;
        private readonly Dictionary<string, string> written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ResponseHeaders(HttpResponseBase response)
        {
            this.response = response;
        }

        public string this[string key]
        {
            get { return Get(key); }
            set
            {
                response.AppendHeader(key, value);
                written[key] = value;
            }
        }

        public string Get(string key)
        {
            string value;
            // A header that was not set through this dictionary, such as one that System.Web or a
            // handler adds, reads as null in this stub, whereas the library reads the response's
            // actual header collection.
            return written.TryGetValue(key, out value) ? value : null;
        }
    }

    internal sealed class NameValueForm : IFormCollection
    {
        private readonly NameValueCollection values;

        public NameValueForm(NameValueCollection values)
        {
            this.values = values;
        }

        public string this[string key] { get { return values[key]; } }

        public string Get(string key)
        {
            return values[key];
        }
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        private const string OwinContextKey = "owin.Host.SystemWeb.Context";

        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            return new HttpContextWrapper(context).GetOwinContext();
        }

        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            var owinContext = context.Items[OwinContextKey] as IOwinContext;
            if (owinContext == null)
            {
                owinContext = new SystemWebOwinContext(context);
                context.Items[OwinContextKey] = owinContext;
            }
            return owinContext;
        }
    }
}
