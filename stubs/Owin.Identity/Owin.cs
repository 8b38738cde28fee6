// Stand-in for the Owin package (IAppBuilder): what the OWIN Startup and the middleware extensions call.
namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Adds a middleware: a Func&lt;Microsoft.Owin.IOwinContext, Func&lt;Task&gt;, Task&gt; run in the order added.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
