// Stand-in for the Microsoft.AspNet.Identity.Owin package: CreatePerOwinContext (one object per request, kept in the
// OWIN context and disposed when the request ends) and IOwinContext.Get<T>() / GetUserManager<T>().
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>How CreatePerOwinContext makes and disposes the per-request object.</summary>
    public class IdentityFactoryOptions<T> where T : class, IDisposable
    {
        /// <summary>
        /// Holds only the creation callback. The real options also carry a Provider and the
        /// DataProtectionProvider that CreatePerOwinContext takes from the app.
        /// </summary>
        public Func<IdentityFactoryOptions<T>, IOwinContext, T> OnCreate { get; set; }

        public T Create(IOwinContext context)
        {
            return OnCreate(this, context);
        }

        public void Dispose(T instance)
        {
            instance.Dispose();
        }
    }

    public static class OwinContextExtensions
    {
        private const string KeyPrefix = "AspNet.Identity.Owin:";

        internal static string GetKey(Type type)
        {
            return KeyPrefix + type.AssemblyQualifiedName;
        }

        public static T Get<T>(this IOwinContext context)
        {
            return context.Get<T>(GetKey(typeof(T)));
        }

        public static IOwinContext Set<T>(this IOwinContext context, T value)
        {
            return context.Set(GetKey(typeof(T)), value);
        }

        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            return context.Get<TManager>();
        }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback)
            where T : class, IDisposable
        {
            var options = new IdentityFactoryOptions<T> { OnCreate = createCallback };
            Func<IOwinContext, Func<Task>, Task> middleware = async (context, next) =>
            {
                T instance = options.Create(context);
                try
                {
                    context.Set<T>(instance);
                    await next();
                }
                finally
                {
                    options.Dispose(instance);
                }
            };
            return app.Use(middleware);
        }
    }
}
