// Stand-in for the Owin package (IAppBuilder): what the OWIN Startup and the middleware extensions call.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Adds a middleware: a Func&lt;Microsoft.Owin.IOwinContext, Func&lt;Task&gt;, Task&gt; run in the order added.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
